/*
 * An options dialog that shows the static settings held on SensorGraphOverlay and writes each user
 * change back to them. The constructor builds the controls, then LoadSettings copies the current
 * state into them and only afterwards attaches the change handlers. Each handler updates one
 * SensorGraphOverlay field, persists it through a save method on the shared MainForm instance, and
 * calls RequestGraphReset. Two pairs of static lookups convert combo box indices to a refresh
 * interval in milliseconds and to an alpha value, and back again. A 10 ms timer polls the static
 * CloseRequested flag, so code outside the form can close it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Interop;

using Literals;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// MonitorOptions
    /// </summary>
    public class MonitorOptions : Form
    {
        /// <summary>
        /// Cached once when the form is constructed. Every Save* call goes through this reference,
        /// so MainForm.Instance must already be set before a MonitorOptions is created.
        /// </summary>
        private MainForm settings = MainForm.Instance;

        /// <summary>
        /// Static, so it is shared by every instance of the dialog. CloseTimer_Tick polls it.
        /// Nothing in this class sets it back to false, so while it stays true, a newly opened
        /// dialog closes on its first tick.
        /// </summary>
        public static bool CloseRequested;

        private const string LogDirectoryTip = "The logging data will be safed in the directory: ";

        private const string LogRetentionInfo = "INFO: Logging data older than 10 days will be removed automatically!\n ";

        private const string OpenLogDirectoryTip = "Open logging data directory: ";

        /// <summary>
        /// Owns the tooltip and the close timer, which are both created with this container.
        /// Dispose releases them through it.
        /// </summary>
        private IContainer components = (IContainer)null;

        private CheckBox cpuLoadCheckBox;

        private CheckBox cpuClockCheckBox;

        private CheckBox cpuVoltageCheckBox;

        private CheckBox batteryChargeCheckBox;

        private CheckBox batteryChargeRateCheckBox;

        private CheckBox cpuTemperatureCheckBox;

        private CheckBox hdTemperatureCheckBox;

        public PictureBox CpuPictureBox;

        private PictureBox batteryPictureBox;

        private PictureBox temperaturePictureBox;

        public Label EnableMonitoringLabel;

        public PictureBox OptionsPictureBox;

        private CheckBox hdLoggingCheckBox;

        private CheckBox priorityCheckBox;

        private PictureBox hdPictureBox;

        public Label MonitoringOptionsLabel;

        /// <summary>
        /// Item positions here must line up with the case numbers in ApplyMonitoringInterval and
        /// GetIntervalIndex. InitializeComponent adds 22 items, indices 0 to 21.
        /// </summary>
        public StickyTextComboBox IntervalComboBox;

        private Label intervalLabel;

        private ToolTip toolTip;

        private CheckBox alwaysOnTopCheckBox;

        private CheckBox autostartCheckBox;

        private CheckBox dontShowGraphCheckBox;

        private Label transparencyLabel;

        /// <summary>
        /// Holds ten items, indices 0 to 9, which must match the cases in ApplyTransparency and
        /// GetTransparencyIndex.
        /// </summary>
        public StickyTextComboBox TransparencyComboBox;

        private Label backgroundColorLabel;

        private CheckBox backgroundColorCheckBox;

        private ColorDialog backgroundColorDialog;

        private PictureBox backgroundPictureBox;

        private Button logButton;

        /// <summary>
        /// A Windows Forms timer, so Tick runs on the UI thread and Close can be called directly
        /// from it.
        /// </summary>
        private Timer closeTimer;

        /// <summary>
        /// The order matters: controls exist only after InitializeComponent, and LoadSettings
        /// writes into them.
        /// </summary>
        public MonitorOptions()
        {
            this.InitializeComponent();
            // The icon is read from the resources of MainForm.ResourceType, under a resource name
            // produced by StringUnpacker.
            this.Icon = new Icon(MainForm.ResourceType, string.Intern(StringUnpacker.Unpack("", 101593386)));
            this.LoadSettings();
            // The path is plain concatenation with "log\\". MainForm.AppDirectory must therefore
            // end with a separator, or the text names a sibling of that directory instead of a
            // subfolder.
            this.toolTip.SetToolTip((Control)this.hdLoggingCheckBox, "The logging data will be safed in the directory: " + MainForm.AppDirectory + "log\\\n\nINFO: Logging data older than 10 days will be removed automatically!\n ");
            // Replaces the placeholder tooltip "Open " that InitializeComponent assigns to the
            // same button.
            this.toolTip.SetToolTip((Control)this.logButton, "Open logging data directory: " + MainForm.AppDirectory + "log\\");
        }

        /// <summary>
        /// Channel indices 0 to 6 map in turn to clock, load, voltage, battery charge, battery
        /// charge rate, CPU temperature and HD temperature. All states are set before any
        /// CheckedChanged or SelectedIndexChanged handler is attached, so loading never triggers a
        /// save or a graph reset.
        /// </summary>
        private void LoadSettings()
        {
            if (SensorGraphOverlay.Channels[0].Enabled)
            {
                if (SensorGraphOverlay.Channels[0].HasIcon)
                {
                    this.cpuClockCheckBox.CheckState = CheckState.Checked;
                }
                else
                {
                    this.cpuClockCheckBox.CheckState = CheckState.Unchecked;
                }
            }
            else
            {
                // A disabled channel's box keeps its designer default of unchecked. It is only
                // greyed out, and EnsureOneChannelEnabled still counts it among the unchecked
                // boxes.
                this.cpuClockCheckBox.Enabled = false;
            }

            if (SensorGraphOverlay.Channels[1].Enabled)
            {
                if (SensorGraphOverlay.Channels[1].HasIcon)
                {
                    this.cpuLoadCheckBox.CheckState = CheckState.Checked;
                }
                else
                {
                    this.cpuLoadCheckBox.CheckState = CheckState.Unchecked;
                }
            }
            else
            {
                this.cpuLoadCheckBox.Enabled = false;
            }

            if (SensorGraphOverlay.Channels[2].Enabled)
            {
                if (SensorGraphOverlay.Channels[2].HasIcon)
                {
                    this.cpuVoltageCheckBox.CheckState = CheckState.Checked;
                }
                else
                {
                    this.cpuVoltageCheckBox.CheckState = CheckState.Unchecked;
                }
            }
            else
            {
                this.cpuVoltageCheckBox.Enabled = false;
            }

            if (SensorGraphOverlay.Channels[3].Enabled)
            {
                if (SensorGraphOverlay.Channels[3].HasIcon)
                {
                    this.batteryChargeCheckBox.CheckState = CheckState.Checked;
                }
                else
                {
                    this.batteryChargeCheckBox.CheckState = CheckState.Unchecked;
                }
            }
            else
            {
                this.batteryChargeCheckBox.Enabled = false;
            }

            if (SensorGraphOverlay.Channels[4].Enabled)
            {
                if (SensorGraphOverlay.Channels[4].HasIcon)
                {
                    this.batteryChargeRateCheckBox.CheckState = CheckState.Checked;
                }
                else
                {
                    this.batteryChargeRateCheckBox.CheckState = CheckState.Unchecked;
                }
            }
            else
            {
                this.batteryChargeRateCheckBox.Enabled = false;
            }

            if (SensorGraphOverlay.Channels[5].Enabled)
            {
                if (SensorGraphOverlay.Channels[5].HasIcon)
                {
                    this.cpuTemperatureCheckBox.CheckState = CheckState.Checked;
                }
                else
                {
                    this.cpuTemperatureCheckBox.CheckState = CheckState.Unchecked;
                }
            }
            else
            {
                this.cpuTemperatureCheckBox.Enabled = false;
            }

            if (SensorGraphOverlay.Channels[6].Enabled)
            {
                if (SensorGraphOverlay.Channels[6].HasIcon)
                {
                    this.hdTemperatureCheckBox.CheckState = CheckState.Checked;
                }
                else
                {
                    this.hdTemperatureCheckBox.CheckState = CheckState.Unchecked;
                }
            }
            else
            {
                this.hdTemperatureCheckBox.Enabled = false;
            }

            if (SensorGraphOverlay.LowPriority)
            {
                this.priorityCheckBox.CheckState = CheckState.Checked;
            }
            else
            {
                this.priorityCheckBox.CheckState = CheckState.Unchecked;
            }

            // Seeding the dialog's colour means the picker opens on the current colour. The label
            // then acts as the visible swatch.
            this.backgroundColorDialog.Color = SensorGraphOverlay.BackgroundColor;
            this.backgroundColorLabel.BackColor = this.backgroundColorDialog.Color;

            if (SensorGraphOverlay.TransparentBackground)
            {
                this.backgroundColorCheckBox.CheckState = CheckState.Checked;
            }
            else
            {
                this.backgroundColorCheckBox.CheckState = CheckState.Unchecked;
            }

            // An interval value not found in the table maps to index 0 and shows as "1 sec".
            // RefreshIntervalMs itself is not changed here, because the SelectedIndexChanged
            // handler is not yet attached.
            this.IntervalComboBox.SelectedIndex = (this.GetIntervalIndex());
            // Likewise, an alpha value not in the table shows as "0%" without rewriting ColorAlpha
            // or the channel colours.
            this.TransparencyComboBox.SelectedIndex = (MonitorOptions.GetTransparencyIndex());

            if (SensorGraphOverlay.KeepOnTop)
            {
                this.alwaysOnTopCheckBox.CheckState = CheckState.Checked;
            }
            else
            {
                this.alwaysOnTopCheckBox.CheckState = CheckState.Unchecked;
            }

            if (SensorGraphOverlay.ShowTaskbarIcon)
            {
                this.autostartCheckBox.CheckState = CheckState.Checked;
            }
            else
            {
                this.autostartCheckBox.CheckState = CheckState.Unchecked;
            }

            if (SensorGraphOverlay.ShowClock)
            {
                this.dontShowGraphCheckBox.CheckState = CheckState.Checked;
            }
            else
            {
                this.dontShowGraphCheckBox.CheckState = CheckState.Unchecked;
            }

            if (SensorGraphOverlay.ShowLog)
            {
                this.hdLoggingCheckBox.CheckState = CheckState.Checked;
            }
            else
            {
                this.hdLoggingCheckBox.CheckState = CheckState.Unchecked;
            }

            // The handlers are subscribed last, so the state assignments above do not fire them.
            this.cpuVoltageCheckBox.CheckedChanged += new EventHandler(this.CpuVoltageCheckBox_CheckedChanged);
            this.cpuClockCheckBox.CheckedChanged += new EventHandler(this.CpuClockCheckBox_CheckedChanged);
            this.cpuLoadCheckBox.CheckedChanged += new EventHandler(this.CpuLoadCheckBox_CheckedChanged);
            this.batteryChargeRateCheckBox.CheckedChanged += new EventHandler(this.BatteryChargeRateCheckBox_CheckedChanged);
            this.batteryChargeCheckBox.CheckedChanged += new EventHandler(this.BatteryChargeCheckBox_CheckedChanged);
            this.cpuTemperatureCheckBox.CheckedChanged += new EventHandler(this.CpuTemperatureCheckBox_CheckedChanged);
            this.hdTemperatureCheckBox.CheckedChanged += new EventHandler(this.HdTemperatureCheckBox_CheckedChanged);
            this.priorityCheckBox.CheckedChanged += new EventHandler(this.PriorityCheckBox_CheckedChanged);
            this.IntervalComboBox.SelectedIndexChanged += new EventHandler(this.IntervalComboBox_SelectedIndexChanged);
            this.alwaysOnTopCheckBox.CheckedChanged += new EventHandler(this.AlwaysOnTopCheckBox_CheckedChanged);
            this.TransparencyComboBox.SelectedIndexChanged += new EventHandler(this.TransparencyComboBox_SelectedIndexChanged);
            this.backgroundColorCheckBox.CheckedChanged += new EventHandler(this.BackgroundColorCheckBox_CheckedChanged);
            this.backgroundColorLabel.Click += new EventHandler(this.BackgroundColorLabel_Click);
            this.autostartCheckBox.CheckedChanged += new EventHandler(this.AutostartCheckBox_CheckedChanged);
            this.dontShowGraphCheckBox.CheckedChanged += new EventHandler(this.DontShowGraphCheckBox_CheckedChanged);
            this.hdLoggingCheckBox.CheckedChanged += new EventHandler(this.HdLoggingCheckBox_CheckedChanged);
        }

        /// <summary>
        /// Every channel handler follows the same steps: set HasIcon from the box, persist with
        /// SaveEnabledFlags, reset the graph, then apply the rule that at least one box stays
        /// checked. That rule runs after the save, so clearing the last box first saves an all-off
        /// state, which the forced CPU Load check then overwrites.
        /// </summary>
        private void CpuClockCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.cpuClockCheckBox.CheckState == CheckState.Checked)
            {
                SensorGraphOverlay.Channels[0].HasIcon = true;
            }
            else
            {
                SensorGraphOverlay.Channels[0].HasIcon = false;
            }

            this.settings.SaveEnabledFlags();
            RequestGraphReset();
            this.EnsureOneChannelEnabled();
        }

        /// <summary>
        /// Channel index 1. This is the box that EnsureOneChannelEnabled falls back to. If another
        /// handler clears the last checked box, this handler runs re-entrantly inside that one,
        /// sets Channels[1].HasIcon to true and saves again.
        /// </summary>
        private void CpuLoadCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.cpuLoadCheckBox.CheckState == CheckState.Checked)
            {
                SensorGraphOverlay.Channels[1].HasIcon = true;
            }
            else
            {
                SensorGraphOverlay.Channels[1].HasIcon = false;
            }

            this.settings.SaveEnabledFlags();
            RequestGraphReset();
            this.EnsureOneChannelEnabled();
        }

        private void CpuVoltageCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.cpuVoltageCheckBox.CheckState == CheckState.Checked)
            {
                SensorGraphOverlay.Channels[2].HasIcon = true;
            }
            else
            {
                SensorGraphOverlay.Channels[2].HasIcon = false;
            }

            this.settings.SaveEnabledFlags();
            RequestGraphReset();
            this.EnsureOneChannelEnabled();
        }

        private void BatteryChargeCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.batteryChargeCheckBox.CheckState == CheckState.Checked)
            {
                SensorGraphOverlay.Channels[3].HasIcon = true;
            }
            else
            {
                SensorGraphOverlay.Channels[3].HasIcon = false;
            }

            this.settings.SaveEnabledFlags();
            RequestGraphReset();
            this.EnsureOneChannelEnabled();
        }

        private void BatteryChargeRateCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.batteryChargeRateCheckBox.CheckState == CheckState.Checked)
            {
                SensorGraphOverlay.Channels[4].HasIcon = true;
            }
            else
            {
                SensorGraphOverlay.Channels[4].HasIcon = false;
            }

            this.settings.SaveEnabledFlags();
            RequestGraphReset();
            this.EnsureOneChannelEnabled();
        }

        private void CpuTemperatureCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.cpuTemperatureCheckBox.CheckState == CheckState.Checked)
            {
                SensorGraphOverlay.Channels[5].HasIcon = true;
            }
            else
            {
                SensorGraphOverlay.Channels[5].HasIcon = false;
            }

            this.settings.SaveEnabledFlags();
            RequestGraphReset();
            this.EnsureOneChannelEnabled();
        }

        private void HdTemperatureCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.hdTemperatureCheckBox.CheckState == CheckState.Checked)
            {
                SensorGraphOverlay.Channels[6].HasIcon = true;
            }
            else
            {
                SensorGraphOverlay.Channels[6].HasIcon = false;
            }

            this.settings.SaveEnabledFlags();
            RequestGraphReset();
            this.EnsureOneChannelEnabled();
        }

        /// <summary>
        /// The condition checks all seven channel boxes. Only when every one is unchecked does it
        /// force CPU Load back on. For example, with only CPU Clock checked, unchecking it leaves
        /// all seven unchecked, so CPU Load becomes checked and its own handler persists that.
        /// </summary>
        private void EnsureOneChannelEnabled()
        {
            if (this.cpuClockCheckBox.CheckState == CheckState.Unchecked && this.cpuLoadCheckBox.CheckState == CheckState.Unchecked && (this.cpuVoltageCheckBox.CheckState == CheckState.Unchecked && this.batteryChargeCheckBox.CheckState == CheckState.Unchecked) && (this.batteryChargeRateCheckBox.CheckState == CheckState.Unchecked && this.cpuTemperatureCheckBox.CheckState == CheckState.Unchecked && this.hdTemperatureCheckBox.CheckState == CheckState.Unchecked))
            {
                this.cpuLoadCheckBox.CheckState = CheckState.Checked;
            }
        }

        /// <summary>
        /// Apply must run before RequestGraphReset, because the reset copies RefreshIntervalMs into
        /// ElapsedTicks. The saved value is the index, not the millisecond figure.
        /// </summary>
        private void IntervalComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            MonitorOptions.ApplyMonitoringInterval(this.IntervalComboBox.SelectedIndex);
            this.settings.SaveInterval(this.IntervalComboBox.SelectedIndex);
            RequestGraphReset();
        }

        /// <summary>
        /// Public and static, so an interval can be applied from a stored index without opening the
        /// dialog. Each case is the combo item's time in milliseconds: index 12, "5 minutes", is 5
        /// × 60 × 1000 = 300000, and index 21, "1 day", is 24 × 3600 × 1000 = 86400000. An index
        /// outside 0 to 21, including -1 for no selection, leaves RefreshIntervalMs unchanged.
        /// </summary>
        public static void ApplyMonitoringInterval(int selectedIndex)
        {
            switch (selectedIndex)
            {
                case 0:
                    SensorGraphOverlay.RefreshIntervalMs = 1000;
                    break;
                case 1:
                    SensorGraphOverlay.RefreshIntervalMs = 2000;
                    break;
                case 2:
                    SensorGraphOverlay.RefreshIntervalMs = 3000;
                    break;
                case 3:
                    SensorGraphOverlay.RefreshIntervalMs = 4000;
                    break;
                case 4:
                    SensorGraphOverlay.RefreshIntervalMs = 5000;
                    break;
                case 5:
                    SensorGraphOverlay.RefreshIntervalMs = 10000;
                    break;
                case 6:
                    SensorGraphOverlay.RefreshIntervalMs = 15000;
                    break;
                case 7:
                    SensorGraphOverlay.RefreshIntervalMs = 20000;
                    break;
                case 8:
                    SensorGraphOverlay.RefreshIntervalMs = 25000;
                    break;
                case 9:
                    SensorGraphOverlay.RefreshIntervalMs = 30000;
                    break;
                case 10:
                    SensorGraphOverlay.RefreshIntervalMs = 45000;
                    break;
                case 11:
                    SensorGraphOverlay.RefreshIntervalMs = 60000;
                    break;
                case 12:
                    SensorGraphOverlay.RefreshIntervalMs = 300000;
                    break;
                case 13:
                    SensorGraphOverlay.RefreshIntervalMs = 600000;
                    break;
                case 14:
                    SensorGraphOverlay.RefreshIntervalMs = 900000;
                    break;
                case 15:
                    SensorGraphOverlay.RefreshIntervalMs = 1200000;
                    break;
                case 16:
                    SensorGraphOverlay.RefreshIntervalMs = 1500000;
                    break;
                case 17:
                    SensorGraphOverlay.RefreshIntervalMs = 1800000;
                    break;
                case 18:
                    SensorGraphOverlay.RefreshIntervalMs = 3600000;
                    break;
                case 19:
                    SensorGraphOverlay.RefreshIntervalMs = 21600000;
                    break;
                case 20:
                    SensorGraphOverlay.RefreshIntervalMs = 43200000;
                    break;
                case 21:
                    SensorGraphOverlay.RefreshIntervalMs = 86400000;
                    break;
            }
        }

        /// <summary>
        /// This is the inverse of ApplyMonitoringInterval. Any millisecond value not listed returns
        /// 0 rather than failing, so the combo box always receives a valid index.
        /// </summary>
        private int GetIntervalIndex()
        {
            switch (SensorGraphOverlay.RefreshIntervalMs)
            {
                case 1000:
                    return 0;
                case 2000:
                    return 1;
                case 3000:
                    return 2;
                case 4000:
                    return 3;
                case 5000:
                    return 4;
                case 10000:
                    return 5;
                case 15000:
                    return 6;
                case 20000:
                    return 7;
                case 25000:
                    return 8;
                case 30000:
                    return 9;
                case 45000:
                    return 10;
                case 60000:
                    return 11;
                case 300000:
                    return 12;
                case 600000:
                    return 13;
                case 900000:
                    return 14;
                case 1200000:
                    return 15;
                case 1500000:
                    return 16;
                case 1800000:
                    return 17;
                case 3600000:
                    return 18;
                case 21600000:
                    return 19;
                case 43200000:
                    return 20;
                case 86400000:
                    return 21;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// A checked box sets LowPriority to true. The value is persisted with the other graph
        /// flags through SaveGraphOptions.
        /// </summary>
        private void PriorityCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.priorityCheckBox.CheckState == CheckState.Checked)
            {
                SensorGraphOverlay.LowPriority = true;
            }
            else
            {
                SensorGraphOverlay.LowPriority = false;
            }

            this.settings.SaveGraphOptions();
            RequestGraphReset();
        }

        private void AlwaysOnTopCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.alwaysOnTopCheckBox.CheckState == CheckState.Checked)
            {
                SensorGraphOverlay.KeepOnTop = true;
            }
            else
            {
                SensorGraphOverlay.KeepOnTop = false;
            }

            this.settings.SaveGraphOptions();
            RequestGraphReset();
        }

        /// <summary>
        /// The alpha and channel colours are updated before saving the index and resetting, so the
        /// rebuilt graph uses the new alpha.
        /// </summary>
        private void TransparencyComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            MonitorOptions.ApplyTransparency(this.TransparencyComboBox.SelectedIndex);
            this.settings.SaveTransparency(this.TransparencyComboBox.SelectedIndex);
            RequestGraphReset();
        }

        /// <summary>
        /// Each step removes a tenth of full opacity, truncated: alpha is 255 × (1 − index / 10).
        /// Index 3 gives 178.5, stored as 178, and index 9 gives 25.5, stored as 25. Unlike the
        /// interval lookup, an unknown index falls back to fully opaque 255.
        /// </summary>
        public static void ApplyTransparency(int selectedIndex)
        {
            switch (selectedIndex)
            {
                case 0:
                    SensorGraphOverlay.ColorAlpha = 255;
                    break;
                case 1:
                    SensorGraphOverlay.ColorAlpha = 229;
                    break;
                case 2:
                    SensorGraphOverlay.ColorAlpha = 204;
                    break;
                case 3:
                    SensorGraphOverlay.ColorAlpha = 178;
                    break;
                case 4:
                    SensorGraphOverlay.ColorAlpha = 153;
                    break;
                case 5:
                    SensorGraphOverlay.ColorAlpha = 127;
                    break;
                case 6:
                    SensorGraphOverlay.ColorAlpha = 102;
                    break;
                case 7:
                    SensorGraphOverlay.ColorAlpha = 76;
                    break;
                case 8:
                    SensorGraphOverlay.ColorAlpha = 51;
                    break;
                case 9:
                    SensorGraphOverlay.ColorAlpha = 25;
                    break;
                default:
                    SensorGraphOverlay.ColorAlpha = 255;
                    break;
            }

            // Each channel keeps its red, green and blue values and only its alpha is replaced.
            // Repeated calls therefore do not drift, but Channels must already be populated.
            for (int index = 0; index < SensorGraphOverlay.Channels.Length; ++index)
                SensorGraphOverlay.Channels[index].Color = Color.FromArgb(SensorGraphOverlay.ColorAlpha, (int)SensorGraphOverlay.Channels[index].Color.R, (int)SensorGraphOverlay.Channels[index].Color.G, (int)SensorGraphOverlay.Channels[index].Color.B);
        }

        /// <summary>
        /// This is the inverse of ApplyTransparency, using the same truncated values. An unmatched
        /// alpha returns 0, which is the "0%" item.
        /// </summary>
        public static int GetTransparencyIndex()
        {
            switch (SensorGraphOverlay.ColorAlpha)
            {
                case 255:
                    return 0;
                case 229:
                    return 1;
                case 204:
                    return 2;
                case 178:
                    return 3;
                case 153:
                    return 4;
                case 127:
                    return 5;
                case 102:
                    return 6;
                case 76:
                    return 7;
                case 51:
                    return 8;
                case 25:
                    return 9;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// A checked box sets TransparentBackground to true. The chosen background colour is kept,
        /// so unchecking brings it back.
        /// </summary>
        private void BackgroundColorCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.backgroundColorCheckBox.CheckState == CheckState.Checked)
            {
                SensorGraphOverlay.TransparentBackground = true;
            }
            else
            {
                SensorGraphOverlay.TransparentBackground = false;
            }

            this.settings.SaveGraphOptions();
            RequestGraphReset();
        }

        /// <summary>
        /// The result of ShowDialog is ignored. On Cancel the dialog keeps its previous Color, so
        /// the same colour is reapplied, saved and the graph is reset anyway.
        /// </summary>
        private void BackgroundColorLabel_Click(object sender, EventArgs e)
        {
            this.backgroundColorDialog.ShowDialog();
            this.backgroundColorLabel.BackColor = this.backgroundColorDialog.Color;
            SensorGraphOverlay.BackgroundColor = this.backgroundColorDialog.Color;
            this.settings.SaveBackColor();
            RequestGraphReset();
        }

        /// <summary>
        /// This box writes SensorGraphOverlay.ShowTaskbarIcon. LoadSettings reads the same field to
        /// set its initial state.
        /// </summary>
        private void AutostartCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.autostartCheckBox.CheckState == CheckState.Checked)
            {
                SensorGraphOverlay.ShowTaskbarIcon = true;
            }
            else
            {
                SensorGraphOverlay.ShowTaskbarIcon = false;
            }

            this.settings.SaveGraphOptions();
            RequestGraphReset();
        }

        /// <summary>
        /// This box writes SensorGraphOverlay.ShowClock, the same field LoadSettings reads for it.
        /// </summary>
        private void DontShowGraphCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.dontShowGraphCheckBox.CheckState == CheckState.Checked)
            {
                SensorGraphOverlay.ShowClock = true;
            }
            else
            {
                SensorGraphOverlay.ShowClock = false;
            }

            this.settings.SaveGraphOptions();
            RequestGraphReset();
        }

        /// <summary>
        /// After the change is persisted, the main window is sent a message only when both ShowLog
        /// and ShowDesktopLayer are false.
        /// </summary>
        private void HdLoggingCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            if (this.hdLoggingCheckBox.CheckState == CheckState.Checked)
            {
                SensorGraphOverlay.ShowLog = true;
            }
            else
            {
                SensorGraphOverlay.ShowLog = false;
            }

            this.settings.SaveGraphOptions();
            RequestGraphReset();

            if (!SensorGraphOverlay.ShowLog && !SensorGraphOverlay.ShowDesktopLayer)
            {
                // PostMessage only queues the message for MainForm.WindowHandle and returns
                // without waiting for it to be handled. The wParam and lParam values are fixed
                // constants.
                NativeMethods.PostMessage(MainForm.WindowHandle, WindowMessages.MessageId, 4294901760u, 655361u);
            }
        }

        /// <summary>
        /// The directory is created first so that Explorer always has an existing folder to open.
        /// Wired in InitializeComponent rather than in LoadSettings.
        /// </summary>
        private void LogButton_Click(object sender, EventArgs e)
        {
            if (!Directory.Exists(MainForm.AppDirectory + "log\\"))
                Directory.CreateDirectory(MainForm.AppDirectory + "log\\");
            Process.Start("explorer.exe", MainForm.AppDirectory + "log\\");
        }

        /// <summary>
        /// Sets the reset flag and loads ElapsedTicks with the full current interval, so the
        /// counter reads as though a whole period has already passed. Because it reads
        /// RefreshIntervalMs, any change to the interval must be applied before this is called.
        /// </summary>
        private void RequestGraphReset()
        {
            SensorGraphOverlay.RequestReset = true;
            SensorGraphOverlay.ElapsedTicks = SensorGraphOverlay.RefreshIntervalMs;
        }

        /// <summary>
        /// Polling starts only once the form is loaded, so a flag raised before the form is shown
        /// is acted on at the first tick after loading.
        /// </summary>
        private void MonitorOptions_Load(object sender, EventArgs e)
        {
            this.closeTimer.Enabled = true;
        }

        /// <summary>
        /// The timer is stopped before Close, so no further tick can call Close on a form that is
        /// already closing.
        /// </summary>
        private void CloseTimer_Tick(object sender, EventArgs e)
        {
            if (!MonitorOptions.CloseRequested)
                return;
            this.closeTimer.Enabled = false;
            this.Close();
        }

        /// <summary>
        /// Disposing the container also releases the tooltip and timer registered with it, before
        /// the base Form disposes its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
                this.components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds every control with fixed pixel positions. The background picture box is added to
        /// Controls last, which places it at the back of the z-order behind all the other controls.
        /// The form is a fixed, non-maximisable dialog that stays on top, and its title comes from
        /// StringUnpacker. The only event handlers wired here are the log button's Click, the close
        /// timer's Tick and the form's Load; LoadSettings attaches the rest.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = (IContainer)new System.ComponentModel.Container();

            ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(MonitorOptions));

            this.cpuLoadCheckBox = new CheckBox();
            this.cpuClockCheckBox = new CheckBox();
            this.cpuVoltageCheckBox = new CheckBox();
            this.batteryChargeCheckBox = new CheckBox();
            this.batteryChargeRateCheckBox = new CheckBox();
            this.cpuTemperatureCheckBox = new CheckBox();
            this.hdTemperatureCheckBox = new CheckBox();
            this.CpuPictureBox = new PictureBox();
            this.batteryPictureBox = new PictureBox();
            this.temperaturePictureBox = new PictureBox();
            this.EnableMonitoringLabel = new Label();
            this.OptionsPictureBox = new PictureBox();
            this.hdLoggingCheckBox = new CheckBox();
            this.priorityCheckBox = new CheckBox();
            this.hdPictureBox = new PictureBox();
            this.MonitoringOptionsLabel = new Label();
            this.IntervalComboBox = new StickyTextComboBox();
            this.intervalLabel = new Label();
            this.toolTip = new ToolTip(this.components);
            this.logButton = new Button();
            this.alwaysOnTopCheckBox = new CheckBox();
            this.autostartCheckBox = new CheckBox();
            this.dontShowGraphCheckBox = new CheckBox();
            this.transparencyLabel = new Label();
            this.TransparencyComboBox = new StickyTextComboBox();
            this.backgroundColorLabel = new Label();
            this.backgroundColorCheckBox = new CheckBox();
            this.backgroundColorDialog = new ColorDialog();
            this.backgroundPictureBox = new PictureBox();
            this.closeTimer = new Timer(this.components);

            ((ISupportInitialize)this.CpuPictureBox).BeginInit();
            ((ISupportInitialize)this.batteryPictureBox).BeginInit();
            ((ISupportInitialize)this.temperaturePictureBox).BeginInit();
            ((ISupportInitialize)this.OptionsPictureBox).BeginInit();
            ((ISupportInitialize)this.hdPictureBox).BeginInit();
            ((ISupportInitialize)this.backgroundPictureBox).BeginInit();
            this.SuspendLayout();
            this.cpuLoadCheckBox.AutoSize = true;
            this.cpuLoadCheckBox.BackColor = Color.White;
            this.cpuLoadCheckBox.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.cpuLoadCheckBox.ForeColor = Color.FromArgb(128, 128, 255);
            this.cpuLoadCheckBox.Location = new Point(52, 120);
            this.cpuLoadCheckBox.Name = "checkBox_cpu_load";
            this.cpuLoadCheckBox.Size = new Size(86, 17);
            this.cpuLoadCheckBox.TabIndex = 0;
            this.cpuLoadCheckBox.Text = "CPU Load";
            this.cpuLoadCheckBox.UseVisualStyleBackColor = false;
            this.cpuClockCheckBox.AutoSize = true;
            this.cpuClockCheckBox.BackColor = Color.White;
            this.cpuClockCheckBox.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.cpuClockCheckBox.ForeColor = Color.FromArgb(128, 128, 255);
            this.cpuClockCheckBox.Location = new Point(52, 97);
            this.cpuClockCheckBox.Name = "checkBox_cpu_clock";
            this.cpuClockCheckBox.Size = new Size(90, 17);
            this.cpuClockCheckBox.TabIndex = 1;
            this.cpuClockCheckBox.Text = "CPU Clock";
            this.cpuClockCheckBox.UseVisualStyleBackColor = false;
            this.cpuVoltageCheckBox.AutoSize = true;
            this.cpuVoltageCheckBox.BackColor = Color.White;
            this.cpuVoltageCheckBox.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.cpuVoltageCheckBox.ForeColor = Color.FromArgb(128, 128, 255);
            this.cpuVoltageCheckBox.Location = new Point(52, 143);
            this.cpuVoltageCheckBox.Name = "checkBox_cpu_voltage";
            this.cpuVoltageCheckBox.Size = new Size(104, 17);
            this.cpuVoltageCheckBox.TabIndex = 2;
            this.cpuVoltageCheckBox.Text = "CPU Voltage";
            this.cpuVoltageCheckBox.UseVisualStyleBackColor = false;
            this.batteryChargeCheckBox.AutoSize = true;
            this.batteryChargeCheckBox.BackColor = Color.White;
            this.batteryChargeCheckBox.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.batteryChargeCheckBox.ForeColor = Color.FromArgb(128, 128, 255);
            this.batteryChargeCheckBox.Location = new Point(52, 175);
            this.batteryChargeCheckBox.Name = "checkBox_battery_charge";
            this.batteryChargeCheckBox.Size = new Size(124, 17);
            this.batteryChargeCheckBox.TabIndex = 3;
            this.batteryChargeCheckBox.Text = "Battery Charge";
            this.batteryChargeCheckBox.UseVisualStyleBackColor = false;
            this.batteryChargeRateCheckBox.AutoSize = true;
            this.batteryChargeRateCheckBox.BackColor = Color.White;
            this.batteryChargeRateCheckBox.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.batteryChargeRateCheckBox.ForeColor = Color.FromArgb(128, 128, 255);
            this.batteryChargeRateCheckBox.Location = new Point(52, 198);
            this.batteryChargeRateCheckBox.Name = "checkBox_battery_charge_rate";
            this.batteryChargeRateCheckBox.Size = new Size(157, 17);
            this.batteryChargeRateCheckBox.TabIndex = 4;
            this.batteryChargeRateCheckBox.Text = "Battery Charge Rate";
            this.batteryChargeRateCheckBox.UseVisualStyleBackColor = false;
            this.cpuTemperatureCheckBox.AutoSize = true;
            this.cpuTemperatureCheckBox.BackColor = Color.White;
            this.cpuTemperatureCheckBox.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.cpuTemperatureCheckBox.ForeColor = Color.FromArgb(128, 128, 255);
            this.cpuTemperatureCheckBox.Location = new Point(265, 97);
            this.cpuTemperatureCheckBox.Name = "checkBox_cpu_temperature";
            this.cpuTemperatureCheckBox.Size = new Size(140, 17);
            this.cpuTemperatureCheckBox.TabIndex = 5;
            this.cpuTemperatureCheckBox.Text = "CPU Temperature";
            this.cpuTemperatureCheckBox.UseVisualStyleBackColor = false;
            this.hdTemperatureCheckBox.AutoSize = true;
            this.hdTemperatureCheckBox.BackColor = Color.White;
            this.hdTemperatureCheckBox.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.hdTemperatureCheckBox.ForeColor = Color.FromArgb(128, 128, 255);
            this.hdTemperatureCheckBox.Location = new Point(265, 120);
            this.hdTemperatureCheckBox.Name = "checkBox_hd_temperature";
            this.hdTemperatureCheckBox.Size = new Size(133, 17);
            this.hdTemperatureCheckBox.TabIndex = 6;
            this.hdTemperatureCheckBox.Text = "HD Temperature";
            this.hdTemperatureCheckBox.UseVisualStyleBackColor = false;
            this.CpuPictureBox.BackColor = Color.White;
            this.CpuPictureBox.Image = (Image)componentResourceManager.GetObject("pictureBox_cpu.Image");
            this.CpuPictureBox.Location = new Point(13, 99);
            this.CpuPictureBox.Name = "pictureBox_cpu";
            this.CpuPictureBox.Size = new Size(24, 27);
            this.CpuPictureBox.TabIndex = 155;
            this.CpuPictureBox.TabStop = false;
            this.batteryPictureBox.BackColor = Color.White;
            this.batteryPictureBox.Image = (Image)componentResourceManager.GetObject("pictureBox_battery.Image");
            this.batteryPictureBox.Location = new Point(13, 177);
            this.batteryPictureBox.Name = "pictureBox_battery";
            this.batteryPictureBox.Size = new Size(24, 27);
            this.batteryPictureBox.TabIndex = 163;
            this.batteryPictureBox.TabStop = false;
            this.temperaturePictureBox.BackColor = Color.White;
            this.temperaturePictureBox.Image = (Image)componentResourceManager.GetObject("pictureBox_temperature.Image");
            this.temperaturePictureBox.Location = new Point(234, 99);
            this.temperaturePictureBox.Name = "pictureBox_temperature";
            this.temperaturePictureBox.Size = new Size(20, 33);
            this.temperaturePictureBox.TabIndex = 164;
            this.temperaturePictureBox.TabStop = false;
            this.EnableMonitoringLabel.AutoSize = true;
            this.EnableMonitoringLabel.BackColor = Color.White;
            this.EnableMonitoringLabel.Font = new Font("Verdana", 9f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.EnableMonitoringLabel.ForeColor = Color.FromArgb(128, 128, 255);
            this.EnableMonitoringLabel.Location = new Point(9, 69);
            this.EnableMonitoringLabel.Name = "InfoText1";
            this.EnableMonitoringLabel.Size = new Size(154, 14);
            this.EnableMonitoringLabel.TabIndex = 211;
            this.EnableMonitoringLabel.Text = "Enable monitoring for:";
            this.OptionsPictureBox.BackColor = Color.White;
            this.OptionsPictureBox.Cursor = Cursors.Default;
            this.OptionsPictureBox.Image = (Image)componentResourceManager.GetObject("pictureBox_options.Image");
            this.OptionsPictureBox.Location = new Point(13, 271);
            this.OptionsPictureBox.Name = "pictureBox_options";
            this.OptionsPictureBox.Size = new Size(24, 27);
            this.OptionsPictureBox.TabIndex = 228;
            this.OptionsPictureBox.TabStop = false;
            this.hdLoggingCheckBox.AutoSize = true;
            this.hdLoggingCheckBox.BackColor = Color.White;
            this.hdLoggingCheckBox.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.hdLoggingCheckBox.ForeColor = Color.FromArgb(128, 128, 255);
            this.hdLoggingCheckBox.Location = new Point(52, 429);
            this.hdLoggingCheckBox.Name = "checkBox_hd_logging";
            this.hdLoggingCheckBox.Size = new Size(267, 17);
            this.hdLoggingCheckBox.TabIndex = 229;
            this.hdLoggingCheckBox.Text = "Enable data logging on the Hard Disk";
            this.hdLoggingCheckBox.UseVisualStyleBackColor = false;
            this.priorityCheckBox.AutoSize = true;
            this.priorityCheckBox.BackColor = Color.White;
            this.priorityCheckBox.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.priorityCheckBox.ForeColor = Color.FromArgb(128, 128, 255);
            this.priorityCheckBox.Location = new Point(52, 293);
            this.priorityCheckBox.Name = "checkBox_priority";
            this.priorityCheckBox.Size = new Size(245, 17);
            this.priorityCheckBox.TabIndex = 230;
            this.priorityCheckBox.Text = "Set normal priority on monitoring";
            this.priorityCheckBox.UseVisualStyleBackColor = false;
            this.hdPictureBox.BackColor = Color.White;
            this.hdPictureBox.Image = (Image)componentResourceManager.GetObject("pictureBox_HD.Image");
            this.hdPictureBox.Location = new Point(12, 429);
            this.hdPictureBox.Name = "pictureBox_HD";
            this.hdPictureBox.Size = new Size(24, 27);
            this.hdPictureBox.TabIndex = 231;
            this.hdPictureBox.TabStop = false;
            this.MonitoringOptionsLabel.AutoSize = true;
            this.MonitoringOptionsLabel.BackColor = Color.White;
            this.MonitoringOptionsLabel.Font = new Font("Verdana", 9f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.MonitoringOptionsLabel.ForeColor = Color.FromArgb(128, 128, 255);
            this.MonitoringOptionsLabel.Location = new Point(9, 243);
            this.MonitoringOptionsLabel.Name = "InfoText2";
            this.MonitoringOptionsLabel.Size = new Size(129, 14);
            this.MonitoringOptionsLabel.TabIndex = 232;
            this.MonitoringOptionsLabel.Text = "Monitoring options";
            this.IntervalComboBox.BackColor = Color.White;
            this.IntervalComboBox.Font = new Font("Verdana", 6.75f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.IntervalComboBox.ForeColor = Color.MediumTurquoise;
            this.IntervalComboBox.FormattingEnabled = true;
            this.IntervalComboBox.Items.AddRange(new object[22]
            {
                "1 sec",
                "2 sec",
                "3 sec",
                "4 sec",
                "5 sec",
                "10 sec",
                "15 sec",
                "20 sec",
                "25 sec",
                "30 sec",
                "45 sec",
                "1 minute",
                "5 minutes",
                "10 minutes",
                "15 minutes",
                "20 minutes",
                "25 minutes",
                "30 minutes",
                "1 hour",
                "6 hours",
                "12 hours",
                "1 day"
            });
            this.IntervalComboBox.Location = new Point(190, 268);
            this.IntervalComboBox.Name = "comboBox_interval";
            this.IntervalComboBox.Size = new Size(90, 20);
            this.IntervalComboBox.TabIndex = 238;
            this.intervalLabel.AutoSize = true;
            this.intervalLabel.BackColor = Color.White;
            this.intervalLabel.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.intervalLabel.ForeColor = Color.FromArgb(128, 128, 255);
            this.intervalLabel.Location = new Point(50, 271);
            this.intervalLabel.Name = "InfoText3";
            this.intervalLabel.Size = new Size(135, 13);
            this.intervalLabel.TabIndex = 239;
            this.intervalLabel.Text = "Monitoring interval:";
            this.toolTip.AutoPopDelay = 15000;
            this.toolTip.InitialDelay = 500;
            this.toolTip.ReshowDelay = 100;
            this.toolTip.ShowAlways = true;
            this.logButton.Location = new Point(328, 425);
            this.logButton.Name = "button_log";
            this.logButton.Size = new Size(32, 22);
            this.logButton.TabIndex = 250;
            this.logButton.Text = ". . .";
            this.toolTip.SetToolTip((Control)this.logButton, "Open ");
            this.logButton.UseVisualStyleBackColor = true;
            this.logButton.Click += new EventHandler(this.LogButton_Click);
            this.alwaysOnTopCheckBox.AutoSize = true;
            this.alwaysOnTopCheckBox.BackColor = Color.White;
            this.alwaysOnTopCheckBox.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.alwaysOnTopCheckBox.ForeColor = Color.FromArgb(128, 128, 255);
            this.alwaysOnTopCheckBox.Location = new Point(52, 369);
            this.alwaysOnTopCheckBox.Name = "checkBox_always_on_top";
            this.alwaysOnTopCheckBox.Size = new Size(271, 17);
            this.alwaysOnTopCheckBox.TabIndex = 240;
            this.alwaysOnTopCheckBox.Text = "Show monitoring graph always on top";
            this.alwaysOnTopCheckBox.UseVisualStyleBackColor = false;
            this.autostartCheckBox.AutoSize = true;
            this.autostartCheckBox.BackColor = Color.White;
            this.autostartCheckBox.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.autostartCheckBox.ForeColor = Color.FromArgb(128, 128, 255);
            this.autostartCheckBox.Location = new Point(52, 346);
            this.autostartCheckBox.Name = "checkBox_autostart";
            this.autostartCheckBox.Size = new Size(226, 17);
            this.autostartCheckBox.TabIndex = 241;
            this.autostartCheckBox.Text = "Start monitoring automatically";
            this.autostartCheckBox.UseVisualStyleBackColor = false;
            this.dontShowGraphCheckBox.AutoSize = true;
            this.dontShowGraphCheckBox.BackColor = Color.White;
            this.dontShowGraphCheckBox.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.dontShowGraphCheckBox.ForeColor = Color.FromArgb(128, 128, 255);
            this.dontShowGraphCheckBox.Location = new Point(52, 392);
            this.dontShowGraphCheckBox.Name = "checkBox_dont_show_graph";
            this.dontShowGraphCheckBox.Size = new Size(374, 17);
            this.dontShowGraphCheckBox.TabIndex = 242;
            this.dontShowGraphCheckBox.Text = "Don't show graph automatically on monitoring launch";
            this.dontShowGraphCheckBox.UseVisualStyleBackColor = false;
            this.transparencyLabel.AutoSize = true;
            this.transparencyLabel.BackColor = Color.White;
            this.transparencyLabel.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.transparencyLabel.ForeColor = Color.FromArgb(128, 128, 255);
            this.transparencyLabel.Location = new Point(50, 321);
            this.transparencyLabel.Name = "InfoText4";
            this.transparencyLabel.Size = new Size(101, 13);
            this.transparencyLabel.TabIndex = 245;
            this.transparencyLabel.Text = "Transparency:";
            this.TransparencyComboBox.Font = new Font("Verdana", 6.75f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.TransparencyComboBox.ForeColor = Color.FromArgb(128, 128, 255);
            this.TransparencyComboBox.FormattingEnabled = true;
            this.TransparencyComboBox.Items.AddRange(new object[10]
            {
                "0%",
                "10%",
                "20%",
                "30%",
                "40%",
                "50%",
                "60%",
                "70%",
                "80%",
                "90%"
            });
            this.TransparencyComboBox.Location = new Point(157, 318);
            this.TransparencyComboBox.Name = "comboBox_transparency";
            this.TransparencyComboBox.Size = new Size(48, 20);
            this.TransparencyComboBox.TabIndex = 246;
            this.backgroundColorLabel.BackColor = Color.White;
            this.backgroundColorLabel.BorderStyle = BorderStyle.FixedSingle;
            this.backgroundColorLabel.Cursor = Cursors.Hand;
            this.backgroundColorLabel.ForeColor = Color.Black;
            this.backgroundColorLabel.Location = new Point(387, 320);
            this.backgroundColorLabel.Name = "label_BackgroundColor";
            this.backgroundColorLabel.Size = new Size(20, 16);
            this.backgroundColorLabel.TabIndex = 247;
            this.backgroundColorCheckBox.AutoSize = true;
            this.backgroundColorCheckBox.BackColor = Color.White;
            this.backgroundColorCheckBox.Font = new Font("Verdana", 8.25f, FontStyle.Bold, GraphicsUnit.Point, (byte)0);
            this.backgroundColorCheckBox.ForeColor = Color.FromArgb(128, 128, 255);
            this.backgroundColorCheckBox.Location = new Point(240, 320);
            this.backgroundColorCheckBox.Name = "checkBox_BackgroundColor";
            this.backgroundColorCheckBox.Size = new Size(144, 17);
            this.backgroundColorCheckBox.TabIndex = 249;
            this.backgroundColorCheckBox.Text = "Background color:";
            this.backgroundColorCheckBox.UseVisualStyleBackColor = false;
            this.backgroundColorDialog.AnyColor = true;
            this.backgroundColorDialog.Color = Color.White;
            this.backgroundColorDialog.FullOpen = true;
            this.backgroundPictureBox.BackColor = Color.White;
            this.backgroundPictureBox.BackgroundImage = (Image)componentResourceManager.GetObject("pictureBox_monitoring_options.BackgroundImage");
            this.backgroundPictureBox.BackgroundImageLayout = ImageLayout.Stretch;
            this.backgroundPictureBox.Location = new Point(0, 0);
            this.backgroundPictureBox.Name = "pictureBox_monitoring_options";
            this.backgroundPictureBox.Size = new Size(480, 500);
            this.backgroundPictureBox.TabIndex = 243;
            this.backgroundPictureBox.TabStop = false;
            this.closeTimer.Interval = 10;
            this.closeTimer.Tick += new EventHandler(this.CloseTimer_Tick);
            this.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.BackgroundImageLayout = ImageLayout.Stretch;
            this.ClientSize = new Size(474, 498);
            this.Controls.Add((Control)this.logButton);
            this.Controls.Add((Control)this.backgroundColorCheckBox);
            this.Controls.Add((Control)this.backgroundColorLabel);
            this.Controls.Add((Control)this.TransparencyComboBox);
            this.Controls.Add((Control)this.transparencyLabel);
            this.Controls.Add((Control)this.dontShowGraphCheckBox);
            this.Controls.Add((Control)this.autostartCheckBox);
            this.Controls.Add((Control)this.alwaysOnTopCheckBox);
            this.Controls.Add((Control)this.IntervalComboBox);
            this.Controls.Add((Control)this.intervalLabel);
            this.Controls.Add((Control)this.MonitoringOptionsLabel);
            this.Controls.Add((Control)this.hdPictureBox);
            this.Controls.Add((Control)this.priorityCheckBox);
            this.Controls.Add((Control)this.hdLoggingCheckBox);
            this.Controls.Add((Control)this.OptionsPictureBox);
            this.Controls.Add((Control)this.EnableMonitoringLabel);
            this.Controls.Add((Control)this.temperaturePictureBox);
            this.Controls.Add((Control)this.batteryPictureBox);
            this.Controls.Add((Control)this.CpuPictureBox);
            this.Controls.Add((Control)this.hdTemperatureCheckBox);
            this.Controls.Add((Control)this.cpuTemperatureCheckBox);
            this.Controls.Add((Control)this.batteryChargeRateCheckBox);
            this.Controls.Add((Control)this.batteryChargeCheckBox);
            this.Controls.Add((Control)this.cpuVoltageCheckBox);
            this.Controls.Add((Control)this.cpuClockCheckBox);
            this.Controls.Add((Control)this.cpuLoadCheckBox);
            this.Controls.Add((Control)this.backgroundPictureBox);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.Name = "MonitorOptions";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = string.Intern(StringUnpacker.Unpack("", 1884530236));
            this.TopMost = true;
            this.Load += new EventHandler(this.MonitorOptions_Load);
            ((ISupportInitialize)this.CpuPictureBox).EndInit();
            ((ISupportInitialize)this.batteryPictureBox).EndInit();
            ((ISupportInitialize)this.temperaturePictureBox).EndInit();
            ((ISupportInitialize)this.OptionsPictureBox).EndInit();
            ((ISupportInitialize)this.hdPictureBox).EndInit();
            ((ISupportInitialize)this.backgroundPictureBox).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
