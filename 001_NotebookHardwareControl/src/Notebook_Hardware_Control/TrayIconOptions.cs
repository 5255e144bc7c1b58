using System;
using System.Drawing;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// The tray icon options dialog: which values get a tray icon, whether the on-screen logos are
    /// hidden, and the temperature unit. Its statics hold the choices and format temperatures in the
    /// chosen unit.
    /// </summary>
    public class TrayIconOptions : Form
    {
        public static bool showCpuClockIcon;
        public static bool showCpuSpeedIcon;
        public static bool showCpuLoadIcon;
        public static bool showCpuTempIcon;
        public static bool showHdTempIcon;
        public static bool hideLogos;
        public static bool useFahrenheit;
        /// <summary>
        /// True while the dialog is open.
        /// </summary>
        public static bool isFormActive;

        private GroupBox iconGroup;
        private CheckBox cpuClockCheck;
        private CheckBox cpuSpeedCheck;
        private CheckBox cpuLoadCheck;
        private CheckBox cpuTempCheck;
        private CheckBox hdTempCheck;
        private CheckBox hideLogosCheck;
        private GroupBox unitGroup;
        private RadioButton celsiusRadio;
        private RadioButton fahrenheitRadio;
        private Button closeButton;

        public TrayIconOptions()
        {
            isFormActive = true;
            this.iconGroup = new GroupBox();
            this.cpuClockCheck = new CheckBox();
            this.cpuSpeedCheck = new CheckBox();
            this.cpuLoadCheck = new CheckBox();
            this.cpuTempCheck = new CheckBox();
            this.hdTempCheck = new CheckBox();
            this.hideLogosCheck = new CheckBox();
            this.unitGroup = new GroupBox();
            this.celsiusRadio = new RadioButton();
            this.fahrenheitRadio = new RadioButton();
            this.closeButton = new Button();
            this.SuspendLayout();
            this.iconGroup.Text = "Tray icons";
            this.iconGroup.Location = new Point(12, 12);
            this.iconGroup.Size = new Size(276, 144);
            AddBox(this.iconGroup, this.cpuClockCheck, "CPU clock", 20);
            AddBox(this.iconGroup, this.cpuSpeedCheck, "CPU speed", 44);
            AddBox(this.iconGroup, this.cpuLoadCheck, "CPU load", 68);
            AddBox(this.iconGroup, this.cpuTempCheck, "CPU temperature", 92);
            AddBox(this.iconGroup, this.hdTempCheck, "Hard disk temperature", 116);
            this.unitGroup.Text = "Temperature unit";
            this.unitGroup.Location = new Point(12, 162);
            this.unitGroup.Size = new Size(276, 48);
            AddBox(this.unitGroup, this.celsiusRadio, "°C", 20);
            AddBox(this.unitGroup, this.fahrenheitRadio, "°F", 20);
            this.celsiusRadio.Width = 100;
            this.fahrenheitRadio.Left = 120;
            this.fahrenheitRadio.Width = 100;
            AddBox(this, this.hideLogosCheck, "Hide the on-screen logos", 218);
            this.hideLogosCheck.Left = 20;
            this.closeButton.Text = "Close";
            this.closeButton.Location = new Point(213, 248);
            this.closeButton.Size = new Size(75, 23);
            this.closeButton.DialogResult = DialogResult.OK;
            this.Controls.Add(this.iconGroup);
            this.Controls.Add(this.unitGroup);
            this.Controls.Add(this.closeButton);
            this.AcceptButton = this.closeButton;
            this.CancelButton = this.closeButton;
            this.ClientSize = new Size(300, 283);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Tray icon options";
            this.ResumeLayout(false);
            ApplySettings();
        }

        private static void AddBox(Control parent, ButtonBase box, string text, int top)
        {
            box.Text = text;
            box.Location = new Point(12, top);
            box.Size = new Size(252, 20);
            parent.Controls.Add(box);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            isFormActive = false;
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Reads the choices from the settings ("Taskbar", the CPU speed icon from
        /// "ProcessorPolicy", "UserInterface") and sets the boxes; their changes are saved only after that.
        /// </summary>
        public void ApplySettings()
        {
            SetHandlers(false);
            showCpuClockIcon = SettingsStore.GetBool("Taskbar", "ShowCPUclockIcon", true);
            showCpuSpeedIcon = SettingsStore.GetBool("ProcessorPolicy", "ShowCPUspeedIcon", true);
            showCpuLoadIcon = SettingsStore.GetBool("Taskbar", "ShowCPUloadIcon", false);
            showCpuTempIcon = SettingsStore.GetBool("Taskbar", "ShowCPUtempIcon", false);
            showHdTempIcon = SettingsStore.GetBool("Taskbar", "ShowHDtempIcon", false);
            hideLogos = SettingsStore.GetBool("UserInterface", "HideLogos", false);
            useFahrenheit = SettingsStore.GetBool("UserInterface", "Fahrenheit", false);
            this.cpuClockCheck.Checked = showCpuClockIcon;
            this.cpuSpeedCheck.Checked = showCpuSpeedIcon;
            this.cpuLoadCheck.Checked = showCpuLoadIcon;
            this.cpuTempCheck.Checked = showCpuTempIcon;
            this.hdTempCheck.Checked = showHdTempIcon;
            this.hideLogosCheck.Checked = hideLogos;
            this.fahrenheitRadio.Checked = useFahrenheit;
            this.celsiusRadio.Checked = !useFahrenheit;
            SetHandlers(true);
        }

        private void SetHandlers(bool attach)
        {
            CheckBox[] boxes = { this.cpuClockCheck, this.cpuSpeedCheck, this.cpuLoadCheck, this.cpuTempCheck, this.hdTempCheck, this.hideLogosCheck };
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
            if (attach)
            {
                this.fahrenheitRadio.CheckedChanged += OnCheckedChanged;
            }
            else
            {
                this.fahrenheitRadio.CheckedChanged -= OnCheckedChanged;
            }
        }

        /// <summary>
        /// Stores a changed choice in its static and in the settings.
        /// </summary>
        private void OnCheckedChanged(object sender, EventArgs e)
        {
            if (sender == this.cpuClockCheck)
            {
                showCpuClockIcon = this.cpuClockCheck.Checked;
                SettingsStore.SetBool("Taskbar", "ShowCPUclockIcon", showCpuClockIcon);
            }
            else if (sender == this.cpuSpeedCheck)
            {
                showCpuSpeedIcon = this.cpuSpeedCheck.Checked;
                SettingsStore.SetBool("ProcessorPolicy", "ShowCPUspeedIcon", showCpuSpeedIcon);
            }
            else if (sender == this.cpuLoadCheck)
            {
                showCpuLoadIcon = this.cpuLoadCheck.Checked;
                SettingsStore.SetBool("Taskbar", "ShowCPUloadIcon", showCpuLoadIcon);
            }
            else if (sender == this.cpuTempCheck)
            {
                showCpuTempIcon = this.cpuTempCheck.Checked;
                SettingsStore.SetBool("Taskbar", "ShowCPUtempIcon", showCpuTempIcon);
            }
            else if (sender == this.hdTempCheck)
            {
                showHdTempIcon = this.hdTempCheck.Checked;
                SettingsStore.SetBool("Taskbar", "ShowHDtempIcon", showHdTempIcon);
            }
            else if (sender == this.hideLogosCheck)
            {
                hideLogos = this.hideLogosCheck.Checked;
                SettingsStore.SetBool("UserInterface", "HideLogos", hideLogos);
            }
            else if (sender == this.fahrenheitRadio)
            {
                useFahrenheit = this.fahrenheitRadio.Checked;
                SettingsStore.SetBool("UserInterface", "Fahrenheit", useFahrenheit);
            }
        }

        /// <summary>
        /// A Celsius value in the chosen unit.
        /// </summary>
        public static int ToDisplayUnit(byte celsius)
        {
            if (useFahrenheit)
            {
                return (int)Math.Round(celsius * 1.8) + 32;
            }
            return celsius;
        }

        /// <summary>
        /// A value in the chosen unit back in Celsius.
        /// </summary>
        public static int FromDisplayUnit(int value)
        {
            if (useFahrenheit)
            {
                return (int)Math.Round((value - 32) / 1.8);
            }
            return value;
        }

        /// <summary>
        /// A Celsius value as text in the chosen unit, e.g. "45°C" or "113°F".
        /// </summary>
        public static string FormatTemperature(int celsius)
        {
            if (useFahrenheit)
            {
                return ((int)Math.Round(celsius * 1.8) + 32).ToString() + "°F";
            }
            return celsius.ToString() + "°C";
        }
    }
}
