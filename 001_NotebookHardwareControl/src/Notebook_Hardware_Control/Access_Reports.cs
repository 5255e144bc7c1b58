using System;
using System.Drawing;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// The hardware report: reads the detailed system and disk information (HardwareInfo with
    /// details) and lists every value it found, group by group.
    /// </summary>
    public class Access_Reports : Form
    {
        private TextBox reportTextBox;
        private Button closeButton;

        public Access_Reports()
        {
            this.reportTextBox = new TextBox();
            this.closeButton = new Button();
            this.SuspendLayout();
            this.reportTextBox.Multiline = true;
            this.reportTextBox.ReadOnly = true;
            this.reportTextBox.ScrollBars = ScrollBars.Both;
            this.reportTextBox.WordWrap = false;
            this.reportTextBox.Font = new Font(FontFamily.GenericMonospace, 9f);
            this.reportTextBox.Location = new Point(12, 12);
            this.reportTextBox.Size = new Size(536, 400);
            this.reportTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.closeButton.Text = "Close";
            this.closeButton.Location = new Point(473, 420);
            this.closeButton.Size = new Size(75, 23);
            this.closeButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.closeButton.DialogResult = DialogResult.OK;
            this.Controls.Add(this.reportTextBox);
            this.Controls.Add(this.closeButton);
            this.AcceptButton = this.closeButton;
            this.CancelButton = this.closeButton;
            this.ActiveControl = this.closeButton;
            this.ClientSize = new Size(560, 455);
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Reports";
            this.ResumeLayout(false);
            HardwareInfo.LoadSystemInfo(true);
            HardwareInfo.LoadDiskDrives(true);
            this.reportTextBox.Text = BuildReport();
        }

        private static string BuildReport()
        {
            StringBuilder report = new StringBuilder();
            foreach (Type group in typeof(HardwareInfo).GetNestedTypes())
            {
                if (!group.IsAbstract || !group.IsSealed)
                {
                    continue;
                }
                report.AppendLine("[" + group.Name + "]");
                AppendFields(report, group, null, BindingFlags.Public | BindingFlags.Static);
                report.AppendLine();
            }
            if (HardwareInfo.MemoryModules != null)
            {
                for (int i = 0; i < HardwareInfo.MemoryModules.Length; i++)
                {
                    report.AppendLine("[Memory module " + i + "]");
                    AppendFields(report, typeof(HardwareInfo.MemoryModuleInfo), HardwareInfo.MemoryModules[i], BindingFlags.Public | BindingFlags.Instance);
                    report.AppendLine();
                }
            }
            for (int i = 0; i < HardwareInfo.DiskCount; i++)
            {
                report.AppendLine("[Disk " + i + "]");
                AppendFields(report, typeof(HardwareInfo.DiskInfo), HardwareInfo.Disks[i], BindingFlags.Public | BindingFlags.Instance);
                report.AppendLine();
            }
            return report.ToString();
        }

        private static void AppendFields(StringBuilder report, Type type, object value, BindingFlags flags)
        {
            foreach (FieldInfo field in type.GetFields(flags))
            {
                report.AppendLine("  " + field.Name.PadRight(28) + field.GetValue(value));
            }
        }
    }
}
