using System;
using System.Drawing;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// Sets the engine and memory clock of the ATI clock override 1 or 2 (values in 10 kHz units,
    /// shown in MHz), within the card's limits; OK stores them in AtiClockControl.Targets and in
    /// the "ATI" settings (Clock0nXCLK, Clock0nMCLK).
    /// </summary>
    public class ClockDialog : Form
    {
        private int clockNumber;
        private Label engineLabel;
        private NumericUpDown engineClock;
        private Label memoryLabel;
        private NumericUpDown memoryClock;
        private Button defaultButton;
        private Button okButton;
        private Button cancelButton;

        public ClockDialog(int clockNumber)
        {
            this.clockNumber = clockNumber;
            this.engineLabel = new Label();
            this.engineClock = new NumericUpDown();
            this.memoryLabel = new Label();
            this.memoryClock = new NumericUpDown();
            this.defaultButton = new Button();
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            SetupRow(this.engineLabel, this.engineClock, "Engine clock (MHz):", 12, AtiClockControl.State.MinXClk, AtiClockControl.State.MaxXClk);
            SetupRow(this.memoryLabel, this.memoryClock, "Memory clock (MHz):", 40, AtiClockControl.State.MinMClk, AtiClockControl.State.MaxMClk);
            this.defaultButton.Text = "Default";
            this.defaultButton.Location = new Point(12, 76);
            this.defaultButton.Size = new Size(75, 23);
            this.defaultButton.Click += OnDefaultClick;
            this.okButton.Text = "OK";
            this.okButton.Location = new Point(134, 76);
            this.okButton.Size = new Size(75, 23);
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Click += OnOkClick;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.Location = new Point(215, 76);
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.Controls.Add(this.defaultButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.cancelButton);
            this.AcceptButton = this.okButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(302, 111);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Clock " + clockNumber.ToString("D2");
            this.ResumeLayout(false);
            if (clockNumber == 1)
            {
                SetValues(AtiClockControl.Targets.Clock01XClk, AtiClockControl.Targets.Clock01MClk);
            }
            else
            {
                SetValues(AtiClockControl.Targets.Clock02XClk, AtiClockControl.Targets.Clock02MClk);
            }
        }

        private void SetupRow(Label label, NumericUpDown clock, string text, int top, uint minimum, uint maximum)
        {
            label.Text = text;
            label.Location = new Point(12, top + 3);
            label.Size = new Size(150, 17);
            clock.DecimalPlaces = 2;
            clock.Minimum = minimum / 100m;
            clock.Maximum = maximum / 100m;
            clock.Location = new Point(170, top);
            clock.Size = new Size(120, 20);
            this.Controls.Add(label);
            this.Controls.Add(clock);
        }

        private void SetValues(uint engine, uint memory)
        {
            this.engineClock.Value = engine / 100m;
            this.memoryClock.Value = memory / 100m;
        }

        private void OnDefaultClick(object sender, EventArgs e)
        {
            SetValues(AtiClockControl.State.DefaultXClk, AtiClockControl.State.DefaultMClk);
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            uint engine = (uint)(this.engineClock.Value * 100m);
            uint memory = (uint)(this.memoryClock.Value * 100m);
            if (this.clockNumber == 1)
            {
                AtiClockControl.Targets.Clock01XClk = engine;
                AtiClockControl.Targets.Clock01MClk = memory;
                SettingsStore.SetUInt("ATI", "Clock01XCLK", engine);
                SettingsStore.SetUInt("ATI", "Clock01MCLK", memory);
            }
            else
            {
                AtiClockControl.Targets.Clock02XClk = engine;
                AtiClockControl.Targets.Clock02MClk = memory;
                SettingsStore.SetUInt("ATI", "Clock02XCLK", engine);
                SettingsStore.SetUInt("ATI", "Clock02MCLK", memory);
            }
        }
    }
}
