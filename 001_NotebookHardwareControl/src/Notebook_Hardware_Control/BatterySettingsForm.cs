using System;
using System.Drawing;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// The battery settings dialog: what the taskbar battery gauge and the battery tray icon show.
    /// Its statics hold the choices (loaded from the "Battery" settings by the main window's
    /// LoadSettings3) and the battery state the main window computes for the icons.
    /// </summary>
    public class BatterySettingsForm : Form
    {
        public static byte pendingByteValue;
        public static byte auxByteValue;
        public static bool extraFlagOne;
        public static bool extraFlagTwo;
        public static bool extraFlagThree;
        public static bool tbChargeChecked;
        public static bool tbLifeTimeChecked;
        public static bool tbIconOnAcChecked;
        public static bool stLifeTimeChecked;
        public static bool stIconOnAcChecked;
        public static bool hideSystemBatteryChecked;
        public static bool useAlternativeFunctionChecked;
        /// <summary>
        /// True while the dialog is open; the main window then reloads its boxes after a settings reload.
        /// </summary>
        public static bool isInitializing;

        private GroupBox taskbarGroup;
        private CheckBox tbChargeCheck;
        private CheckBox tbLifeTimeCheck;
        private CheckBox tbIconOnAcCheck;
        private GroupBox systemTrayGroup;
        private CheckBox stLifeTimeCheck;
        private CheckBox stIconOnAcCheck;
        private CheckBox hideSystemBatteryCheck;
        private CheckBox useAlternativeFunctionCheck;
        private Button closeButton;

        public BatterySettingsForm()
        {
            isInitializing = true;
            this.taskbarGroup = new GroupBox();
            this.tbChargeCheck = new CheckBox();
            this.tbLifeTimeCheck = new CheckBox();
            this.tbIconOnAcCheck = new CheckBox();
            this.systemTrayGroup = new GroupBox();
            this.stLifeTimeCheck = new CheckBox();
            this.stIconOnAcCheck = new CheckBox();
            this.hideSystemBatteryCheck = new CheckBox();
            this.useAlternativeFunctionCheck = new CheckBox();
            this.closeButton = new Button();
            this.SuspendLayout();
            this.taskbarGroup.Text = "Taskbar battery icon";
            this.taskbarGroup.Location = new Point(12, 12);
            this.taskbarGroup.Size = new Size(296, 96);
            AddCheck(this.taskbarGroup, this.tbChargeCheck, "Show the charge", 20);
            AddCheck(this.taskbarGroup, this.tbLifeTimeCheck, "Show the remaining time", 44);
            AddCheck(this.taskbarGroup, this.tbIconOnAcCheck, "Show the icon on AC power", 68);
            this.systemTrayGroup.Text = "System tray battery icon";
            this.systemTrayGroup.Location = new Point(12, 114);
            this.systemTrayGroup.Size = new Size(296, 72);
            AddCheck(this.systemTrayGroup, this.stLifeTimeCheck, "Show the remaining time", 20);
            AddCheck(this.systemTrayGroup, this.stIconOnAcCheck, "Show the icon on AC power", 44);
            AddCheck(this, this.hideSystemBatteryCheck, "Hide the Windows battery icon", 194);
            AddCheck(this, this.useAlternativeFunctionCheck, "Use the alternative battery function", 218);
            this.hideSystemBatteryCheck.Left = 20;
            this.useAlternativeFunctionCheck.Left = 20;
            this.closeButton.Text = "Close";
            this.closeButton.Location = new Point(233, 248);
            this.closeButton.Size = new Size(75, 23);
            this.closeButton.DialogResult = DialogResult.OK;
            this.Controls.Add(this.taskbarGroup);
            this.Controls.Add(this.systemTrayGroup);
            this.Controls.Add(this.closeButton);
            this.AcceptButton = this.closeButton;
            this.CancelButton = this.closeButton;
            this.ClientSize = new Size(320, 283);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Battery settings";
            this.ResumeLayout(false);
            // The Windows battery icon can be hidden only before Vista (as LoadSettings3 reads it).
            this.hideSystemBatteryCheck.Enabled = !OsDetector.IsAtLeast(OsDetector.WindowsVersion.WindowsVista);
            LoadSettingsIntoControls();
        }

        private static void AddCheck(Control parent, CheckBox check, string text, int top)
        {
            check.Text = text;
            check.Location = new Point(12, top);
            check.Size = new Size(272, 20);
            parent.Controls.Add(check);
        }

        /// <summary>
        /// Sets the boxes from the current choices; their changes are saved only after that.
        /// </summary>
        public void LoadSettingsIntoControls()
        {
            SetHandlers(false);
            this.tbChargeCheck.Checked = tbChargeChecked;
            this.tbLifeTimeCheck.Checked = tbLifeTimeChecked;
            this.tbIconOnAcCheck.Checked = tbIconOnAcChecked;
            this.stLifeTimeCheck.Checked = stLifeTimeChecked;
            this.stIconOnAcCheck.Checked = stIconOnAcChecked;
            this.hideSystemBatteryCheck.Checked = hideSystemBatteryChecked;
            this.useAlternativeFunctionCheck.Checked = useAlternativeFunctionChecked;
            SetHandlers(true);
        }

        private void SetHandlers(bool attach)
        {
            CheckBox[] boxes = { this.tbChargeCheck, this.tbLifeTimeCheck, this.tbIconOnAcCheck, this.stLifeTimeCheck, this.stIconOnAcCheck, this.hideSystemBatteryCheck, this.useAlternativeFunctionCheck };
            foreach (CheckBox box in boxes)
            {
                if (attach)
                {
                    box.CheckedChanged += OnCheckedChanged;
                }
                else
                {
                    box.CheckedChanged -= OnCheckedChanged;
                }
            }
        }

        /// <summary>
        /// Stores a changed box in its static and in the "Battery" settings. The taskbar icon shows
        /// either the charge or the remaining time, so checking one clears the other.
        /// </summary>
        private void OnCheckedChanged(object sender, EventArgs e)
        {
            if (sender == this.tbChargeCheck)
            {
                tbChargeChecked = this.tbChargeCheck.Checked;
                SettingsStore.SetBool("Battery", "ShowChargeTB", tbChargeChecked);
                if (tbChargeChecked)
                {
                    this.tbLifeTimeCheck.Checked = false;
                }
            }
            else if (sender == this.tbLifeTimeCheck)
            {
                tbLifeTimeChecked = this.tbLifeTimeCheck.Checked;
                SettingsStore.SetBool("Battery", "ShowLifeTimeTB", tbLifeTimeChecked);
                if (tbLifeTimeChecked)
                {
                    this.tbChargeCheck.Checked = false;
                }
            }
            else if (sender == this.tbIconOnAcCheck)
            {
                tbIconOnAcChecked = this.tbIconOnAcCheck.Checked;
                SettingsStore.SetBool("Battery", "ShowIconOnACTB", tbIconOnAcChecked);
            }
            else if (sender == this.stLifeTimeCheck)
            {
                stLifeTimeChecked = this.stLifeTimeCheck.Checked;
                SettingsStore.SetBool("Battery", "ShowLifeTimeST", stLifeTimeChecked);
            }
            else if (sender == this.stIconOnAcCheck)
            {
                stIconOnAcChecked = this.stIconOnAcCheck.Checked;
                SettingsStore.SetBool("Battery", "ShowIconOnACST", stIconOnAcChecked);
            }
            else if (sender == this.hideSystemBatteryCheck)
            {
                hideSystemBatteryChecked = this.hideSystemBatteryCheck.Checked;
                SettingsStore.SetBool("Battery", "HideSystemBatteryIcon", hideSystemBatteryChecked);
            }
            else if (sender == this.useAlternativeFunctionCheck)
            {
                useAlternativeFunctionChecked = this.useAlternativeFunctionCheck.Checked;
                SettingsStore.SetBool("Battery", "UseAlternativeFunction", useAlternativeFunctionChecked);
            }
        }
    }
}
