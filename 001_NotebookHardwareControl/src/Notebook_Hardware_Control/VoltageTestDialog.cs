using System;
using System.Drawing;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// Progress dialog of the CPU voltage test: the multiplier, voltage and load under test and the
    /// time left, which the main window updates while cpucheck runs.
    /// </summary>
    public class VoltageTestDialog : Form
    {
        public Label CpuMultiplierValueLabel;
        public Label CpuVoltageValueLabel;
        public Label CpuLoadValueLabel;
        public Label TimeOutValueLabel;
        private Label testModeLabel;
        private Label cpuMultiplierLabel;
        private Label cpuVoltageLabel;
        private Label cpuLoadLabel;
        private Label timeOutLabel;

        public VoltageTestDialog()
        {
            this.testModeLabel = new Label();
            this.cpuMultiplierLabel = new Label();
            this.CpuMultiplierValueLabel = new Label();
            this.cpuVoltageLabel = new Label();
            this.CpuVoltageValueLabel = new Label();
            this.cpuLoadLabel = new Label();
            this.CpuLoadValueLabel = new Label();
            this.timeOutLabel = new Label();
            this.TimeOutValueLabel = new Label();
            this.SuspendLayout();
            this.testModeLabel.Location = new Point(12, 12);
            this.testModeLabel.Size = new Size(296, 17);
            this.testModeLabel.Font = new Font(this.Font, FontStyle.Bold);
            this.AddRow(this.cpuMultiplierLabel, this.CpuMultiplierValueLabel, "CPU multiplier:", 40);
            this.AddRow(this.cpuVoltageLabel, this.CpuVoltageValueLabel, "CPU voltage:", 64);
            this.AddRow(this.cpuLoadLabel, this.CpuLoadValueLabel, "CPU load:", 88);
            this.AddRow(this.timeOutLabel, this.TimeOutValueLabel, "Time out:", 112);
            this.Controls.Add(this.testModeLabel);
            this.ClientSize = new Size(320, 142);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "CPU voltage test";
            this.ResumeLayout(false);
        }

        private void AddRow(Label caption, Label value, string text, int top)
        {
            caption.Location = new Point(12, top);
            caption.Size = new Size(100, 17);
            caption.Text = text;
            value.Location = new Point(118, top);
            value.Size = new Size(190, 17);
            this.Controls.Add(caption);
            this.Controls.Add(value);
        }

        /// <summary>
        /// Names the test that runs: the long stability test or the short voltage test.
        /// </summary>
        public void ApplyTestMode(bool longTest)
        {
            if (longTest)
            {
                this.testModeLabel.Text = "Long CPU test (15 min)";
            }
            else
            {
                this.testModeLabel.Text = "CPU voltage test";
            }
        }
    }
}
