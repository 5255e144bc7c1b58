/*
 * Refreshes the main form's sensor readouts and tray icon tooltips from CPU, thermal, disk,
 * graphics-clock, memory and power-policy sources. RefreshSensors, called from OnRefreshTick,
 * keeps the last value seen for each sensor in form fields and rebuilds a tooltip line only when
 * its value changed. It then pushes one combined text to each enabled tray icon mode, and updates
 * the charge icon text when the AC state or a policy value changes. UpdateMemoryDisplay drives the
 * in-window labels through UpdateTemperatureDisplay, CopyVoltageToTray and UpdateCpuDisplay.
 * GetLevelColor maps a value within a min–max range to one of a fixed set of colors used by all of
 * these labels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    public partial class MainForm : System.Windows.Forms.Form
    {

        #region Methods
        /// <summary>
        /// Each tooltip line is cached in a field and rebuilt only when its source value differs
        /// from the value stored on an earlier pass, so calls with unchanged readings build no
        /// strings. The power-policy part at the end runs even when no sensor tray icon is shown.
        /// </summary>
        private void RefreshSensors()
        {
            // Sensor lines are refreshed only while at least one of the four sensor tray icons is
            // enabled; otherwise the cached lines and values keep what they last held.
            if (TrayIconOptions.showCpuClockIcon || TrayIconOptions.showCpuLoadIcon || TrayIconOptions.showCpuTempIcon || TrayIconOptions.showHdTempIcon)
            {
                // CpuControl.ReadState is skipped while ConfirmDialogs is set, or while channel 0
                // of SensorGraphOverlay has an icon and the overlay is running; the comparisons
                // below then use the values CpuControl already holds.
                if (!ConfirmDialogs && !(SensorGraphOverlay.Channels[0].HasIcon && SensorGraphOverlay.IsRunning))
                {
                    CpuControl.ReadState();
                }

                if (ڹ != CpuControl.MultiplierClock)
                {
                    ڹ = CpuControl.MultiplierClock;
                    // Both clocks are shown only when they differ, e.g. current 800 and multiplier
                    // 2000 give "CPU Clock: 800MHz [2000MHz]", while equal values of 2000 give
                    // "CPU Clock: 2000MHz".
                    if (CpuControl.CurrentClock != CpuControl.MultiplierClock)
                    {
                        ڳ = "CPU Clock: " + CpuControl.CurrentClock.ToString() + "MHz [" + CpuControl.MultiplierClock.ToString() + "MHz]";
                    }
                    else
                    {
                        ڳ = "CPU Clock: " + CpuControl.CurrentClock.ToString() + "MHz";
                    }
                    trayTextChanged = true;
                }

                if (ں != CpuLoad)
                {
                    ں = CpuLoad;
                    ڴ = "CPU Load: " + CpuLoad + "%";
                    trayTextChanged = true;
                }

                // When CpuControl.Family is 0 the voltage line is blanked without setting
                // trayTextChanged, so the blank only reaches the tooltip when another line
                // triggers a rebuild.
                if ((int)CpuControl.Family == 0)
                {
                    ڵ = "";
                }
                else if (ڻ != CpuControl.CurrentVoltage)
                {
                    ڻ = CpuControl.CurrentVoltage;
                    ڵ = "CPU Voltage: " + CpuMonitor.Driver.convertNumberVoltage(CpuControl.CurrentVoltage) + " (" + CpuControl.CurrentMultiplier + "x)";
                    trayTextChanged = true;
                }

                // Without an initialized ThermalController the temperature line is empty, and
                // FormatLine then drops it from the tooltip.
                if (!ThermalController.IsInitialized)
                {
                    cpuTempLine = "";
                }
                else if (ڼ != ThermalController.GetCurrentCoreTemperature())
                {
                    ڼ = ThermalController.GetCurrentCoreTemperature();
                    cpuTempLine = "CPU Temp: " + TrayIconOptions.FormatTemperature(ThermalController.GetCurrentCoreTemperature());
                    trayTextChanged = true;
                }

                if (DiskPowerControl.SmartSupported)
                {
                    // Only the first entry of DiskPowerControl.Drives is read, so Drives needs at
                    // least one entry whenever SmartSupported is set.
                    int hdTemp = DiskPowerControl.Drives[0].Temperature;
                    if (ڽ != hdTemp)
                    {
                        ڽ = hdTemp;
                        ڷ = "HD Temp: " + TrayIconOptions.FormatTemperature(hdTemp);
                        trayTextChanged = true;
                    }
                }
                else
                {
                    ڷ = "";
                }

                if (!GraphicsAdapter.ShowClockTray)
                {
                    ڸ = "";
                }
                else if (ھ != ClockControl.Clocks.EngineClock || ڿ != ClockControl.Clocks.MemoryClock)
                {
                    ھ = ClockControl.Clocks.EngineClock;
                    ڿ = ClockControl.Clocks.MemoryClock;
                    // Each clock is split into a whole part and a two-digit remainder, e.g.
                    // EngineClock 45000 and MemoryClock 90005 give "ATI Clock: 450.00 / 900.05
                    // MHz"; {0:D2} pads a remainder of 5 to "05".
                    ڸ = "ATI Clock: " + ClockControl.Clocks.EngineClock / 100u + "." + string.Format("{0:D2}", ClockControl.Clocks.EngineClock % 100u)
                        + " / " + ClockControl.Clocks.MemoryClock / 100u + "." + string.Format("{0:D2}", ClockControl.Clocks.MemoryClock % 100u) + " MHz";
                    trayTextChanged = true;
                }
            }

            // trayTextChanged collects changes from all sensors above, so the tooltips are rebuilt at most once
            // per pass and only after something changed.
            if (trayTextChanged)
            {
                trayTextChanged = false;
                // Example: "CPU Clock: 800MHz" + "\nCPU Load: 12%" + "" gives two lines. Because
                // the extra part also starts with "\n", the "-->" marker ends up on a line of its
                // own above the temperature and clock lines.
                string text = FormatLine(ڳ, false) + FormatLine(ڴ, true) + FormatLine(ڵ, true);
                string extra = FormatLine(cpuTempLine, true) + FormatLine(ڷ, true) + FormatLine(ڸ, true);
                // The extra part is empty only when the temperature, disk and graphics-clock lines
                // are all empty, and in that case no marker is added.
                if (extra != "")
                {
                    text = text + "\n-->" + extra;
                }

                // Every enabled icon mode gets the same combined text through AlertService.set_ၢ,
                // and each icon's drawing call runs before its text is passed on.
                if (TrayIconOptions.showCpuClockIcon)
                {
                    UpdatePercentIcon();
                    AlertService.set_ၢ(AlertService.TrayIconMode.CpuClock, text);
                }
                if (TrayIconOptions.showCpuLoadIcon)
                {
                    DrawLoadIcon();
                    AlertService.set_ၢ(AlertService.TrayIconMode.CpuLoad, text);
                }
                if (TrayIconOptions.showCpuTempIcon)
                {
                    // The CPU temperature icon is redrawn only with an initialized
                    // ThermalController, and the disk icon only with SMART support, but both still
                    // receive the new text.
                    if (ThermalController.IsInitialized)
                    {
                        UpdateTrayIcons(true);
                    }
                    AlertService.set_ၢ(AlertService.TrayIconMode.CpuTemperature, text);
                }
                if (TrayIconOptions.showHdTempIcon)
                {
                    if (DiskPowerControl.SmartSupported)
                    {
                        UpdateTrayIcons(false);
                    }
                    AlertService.set_ၢ(AlertService.TrayIconMode.HdTemperature, text);
                }
            }

            // This is the inverse of the condition in UpdateCpuDisplay. When PowerPolicy failed,
            // Family is 0 and the OS version is below 3, the charge icon text is never touched.
            if (!PowerPolicy.Succeeded && (int)CpuControl.Family == 0 && (int)OsDetector.CurrentOsVersion < 3)
            {
                return;
            }
            // Nothing is rebuilt when the AC state and both policy values match the ones stored on
            // the last update.
            if (ۀ == BatteryMonitor.OnAcPower && ہ == PowerPolicy.AcPolicyValue && ۂ == PowerPolicy.DcPolicyValue)
            {
                return;
            }

            // The new values are stored before the try, so if setting the text throws, the empty
            // catch swallows the exception and the same values are not tried again until one of
            // them changes.
            ۀ = BatteryMonitor.OnAcPower;
            ہ = PowerPolicy.AcPolicyValue;
            ۂ = PowerPolicy.DcPolicyValue;
            try
            {
                // The arrow marks the AC line when BatteryMonitor.OnAcPower is set, and the DC
                // line otherwise.
                if (BatteryMonitor.OnAcPower)
                {
                    ChargeTrayIcon.Text = "AC: " + GetPowerModeText(PowerPolicy.AcPolicyValue) + "  <-- \nDC: " + GetPowerModeText(PowerPolicy.DcPolicyValue);
                }
                else
                {
                    ChargeTrayIcon.Text = "AC: " + GetPowerModeText(PowerPolicy.AcPolicyValue) + "\nDC: " + GetPowerModeText(PowerPolicy.DcPolicyValue) + "  <-- ";
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Empty text returns "" whatever newLine is, so blanked sensors leave no empty rows;
        /// non-empty text gets a leading newline only when newLine is true.
        /// </summary>
        private string FormatLine(string text, bool newLine)
        {
            if (text == "")
            {
                return "";
            }
            if (newLine)
            {
                return "\n" + text;
            }
            return text;
        }

        /// <summary>
        /// Each stored graphics clock becomes ؽ, or 253 if it already equals ؽ, so the stored value
        /// changes unless ؽ is 253 itself. The next RefreshSensors then compares the live clocks
        /// against these values.
        /// </summary>
        private void ResetAtiClocks()
        {
            if (ھ != ؽ)
            {
                ھ = ؽ;
            }
            else
            {
                ھ = 253u;
            }
            if (ڿ != ؽ)
            {
                ڿ = ؽ;
            }
            else
            {
                ڿ = 253u;
            }
        }

        /// <summary>
        /// Temperature and voltage are refreshed only when their source is available, while the CPU
        /// labels are always refreshed. With HasClockInfo set, the memory labels are left as they
        /// are, the clock labels are updated only for an Ati adapter, and uptime is set on both
        /// paths.
        /// </summary>
        private void UpdateMemoryDisplay()
        {
            if (ThermalController.IsInitialized)
            {
                UpdateTemperatureDisplay();
            }
            if ((int)CpuControl.Family != 0)
            {
                CopyVoltageToTray();
            }
            UpdateCpuDisplay();

            if (GraphicsAdapter.HasClockInfo)
            {
                if (GraphicsAdapter.Vendor == GraphicsAdapter.VendorKind.Ati)
                {
                    UpdateClockLabels();
                }
                ݦ.Text = AlertHelper.UptimeText();
                return;
            }

            AlertHelper.UpdateMemoryStatus();
            // Integer percentage, e.g. 2 GiB available of 8 GiB total gives 2*100/8 = 25; the
            // result is truncated, not rounded.
            ulong physicalPercent = AlertHelper.MemoryStatus.AvailablePhysical * 100ul / AlertHelper.MemoryStatus.TotalPhysical;
            gpuClockLabel.Text = HardwareInfo.FormatSize(AlertHelper.MemoryStatus.AvailablePhysical) + " (" + physicalPercent + "%)";

            ulong virtualPercent = AlertHelper.MemoryStatus.AvailableVirtual * 100ul / AlertHelper.MemoryStatus.TotalVirtual;
            ۼ.Text = HardwareInfo.FormatSize(AlertHelper.MemoryStatus.AvailableVirtual) + " (" + virtualPercent + "%)";

            toolTip.SetToolTip(ۺ, "Free physical memory: " + gpuClockLabel.Text + "\nTotal physical memory: " + HardwareInfo.FormatSize(AlertHelper.MemoryStatus.TotalPhysical));
            toolTip.SetToolTip(virtualMemoryTip, "Free virtual memory: " + ۼ.Text
                + "\nTotal virtual memory: " + HardwareInfo.FormatSize(AlertHelper.MemoryStatus.TotalVirtual)
                + "\nFree paging file memory: " + HardwareInfo.FormatSize(AlertHelper.MemoryStatus.AvailablePageFile)
                + "\nTotal paging file memory: " + HardwareInfo.FormatSize(AlertHelper.MemoryStatus.TotalPageFile));
            ݦ.Text = AlertHelper.UptimeText();
        }

        private void UpdateTemperatureDisplay()
        {
            // Temperatures are colored on a 40–60 scale, e.g. 55 gives 13*15/20 = 9, and anything
            // at or below 40 gives level 0.
            temperatureLabel.ForeColor = GetLevelColor((uint)ThermalController.GetCurrentCoreTemperature(), 40u, 60u);
            temperatureLabel.Text = TrayIconOptions.FormatTemperature(ThermalController.GetCurrentCoreTemperature());

            string tip = null;
            // One tooltip line is built per core, labelled with the zone that CoreZoneIndices maps
            // that core to; the null start keeps a newline from coming before the first line.
            for (int i = 0; i < ThermalController.CoreTemperatures.Length; i++)
            {
                if (tip != null)
                {
                    tip += "\n";
                }
                tip = tip + ThermalController.Zones[ThermalController.CoreZoneIndices[i]].Label + ": " + TrayIconOptions.FormatTemperature(ThermalController.CoreTemperatures[i]);
            }

            // With no core temperatures the loop leaves tip null, and the icon is hidden instead
            // of being given an empty tooltip.
            if (ThermalController.CoreTemperatures.Length > 0)
            {
                toolTip.SetToolTip(sensorIcon, tip);
                sensorIcon.Visible = true;
            }
            else
            {
                sensorIcon.Visible = false;
            }
        }

        private void OnRefreshTick(object sender, EventArgs e)
        {
            RefreshSensors();
        }

        /// <summary>
        /// The load is read from ٷ only while IsLocked is set; otherwise 0 is returned.
        /// </summary>
        public byte GetCpuLoad()
        {
            if (IsLocked)
            {
                return ٷ.getCpuLoad();
            }
            return 0;
        }

        private void UpdateCpuDisplay()
        {
            // Load uses a fixed 0–100 scale, e.g. 50% gives 13*50/100 = 6. StatusLabel2 copies
            // both the color and the text.
            cpuLoadLabel.ForeColor = GetLevelColor(CpuLoad, 0u, 100u);
            cpuLoadLabel.Text = CpuLoad.ToString() + "%";
            StatusLabel2.ForeColor = cpuLoadLabel.ForeColor;
            StatusLabel2.Text = cpuLoadLabel.Text;

            // The clock is colored between BaseFrequency and MaxFrequency, and values below
            // BaseFrequency are clamped to level 0. The three related labels share this color.
            clockLabel.ForeColor = GetLevelColor(CpuControl.CurrentClock, CpuControl.BaseFrequency, CpuControl.MaxFrequency);
            clockLabel.Text = CpuControl.CurrentClock.ToString() + "MHz";
            clockMaxLabel.ForeColor = clockLabel.ForeColor;
            clockSummaryLabel.ForeColor = clockLabel.ForeColor;
            clockSummaryMirror.ForeColor = clockLabel.ForeColor;

            if (CpuControl.CurrentClock == CpuControl.MultiplierClock)
            {
                clockMaxLabel.Text = clockLabel.Text;
                clockSummaryLabel.Text = clockLabel.Text;
            }
            else
            {
                clockMaxLabel.Text = CpuControl.MultiplierClock + "MHz";
                clockSummaryLabel.Text = clockLabel.Text + " [" + clockMaxLabel.Text + "]";
            }
            clockSummaryMirror.Text = clockSummaryLabel.Text;

            // When this condition fails, BatteryPowerLabel keeps its previous text, and that older
            // text is still copied to powerModeMirrorLabel below.
            if (PowerPolicy.Succeeded || (int)CpuControl.Family != 0 || (int)OsDetector.CurrentOsVersion >= 3)
            {
                if (BatteryMonitor.OnAcPower)
                {
                    BatteryPowerLabel.Text = GetPowerModeText(PowerPolicy.AcPolicyValue);
                }
                else
                {
                    BatteryPowerLabel.Text = GetPowerModeText(PowerPolicy.DcPolicyValue);
                }
            }
            powerModeMirrorLabel.Text = BatteryPowerLabel.Text;
        }

        /// <summary>
        /// Policy values 0 to 3 map to fixed names; any other value gives "", which blanks the
        /// labels and tooltip lines that use it.
        /// </summary>
        private string GetPowerModeText(byte mode)
        {
            switch (mode)
            {
                case 0:
                    return "Max. Performance";
                case 1:
                    return "Battery optimized";
                case 2:
                    return "Max. Battery";
                case 3:
                    return "Dynamic switching";
                default:
                    return "";
            }
        }

        /// <summary>
        /// The footer gets whatever VoltageLabel holds, so it shows the values from the last
        /// UpdateVoltageDisplay call; this method reads no sensor itself.
        /// </summary>
        private void CopyVoltageToTray()
        {
            FooterVoltageLabel.ForeColor = VoltageLabel.ForeColor;
            FooterVoltageLabel.Text = VoltageLabel.Text;
        }

        public void UpdateVoltageDisplay()
        {
            // Voltage is colored on a scale from 0 to MaxVoltage, and the multiplier between
            // MinMultiplier and MaxMultiplier. Each main label's color and text are then copied to
            // its tray counterpart.
            VoltageLabel.ForeColor = GetLevelColor(CpuControl.CurrentVoltage, 0u, CpuControl.MaxVoltage);
            VoltageLabel.Text = CpuMonitor.Driver.convertNumberVoltage(CpuControl.CurrentVoltage);
            TrayVoltageLabel.ForeColor = VoltageLabel.ForeColor;
            TrayVoltageLabel.Text = VoltageLabel.Text;
            MultiplierLabel.ForeColor = GetLevelColor(CpuControl.CurrentMultiplier, CpuControl.MinMultiplier, CpuControl.MaxMultiplier);
            MultiplierLabel.Text = CpuControl.CurrentMultiplier.ToString() + "x";
            TrayMultiplierLabel.ForeColor = MultiplierLabel.ForeColor;
            TrayMultiplierLabel.Text = MultiplierLabel.Text;
        }

        public void SetOpacityPercent(float percent)
        {
            // The percentage is turned into the 0–1 fraction that Opacity takes, e.g. 75 becomes
            // 0.75.
            percent /= 100f;
            Opacity = percent;
        }

        /// <summary>
        /// The value's position in the range is scaled to a level from 0 to 13, and each level
        /// picks a color. Values below min are first raised to min.
        /// </summary>
        public Color GetLevelColor(uint value, uint min, uint max)
        {
            if (value < min)
            {
                value = min;
            }
            uint range = max - min;
            byte level = 0;
            // When min equals max the range is 0 and the level stays 0, which also avoids dividing
            // by zero.
            if (range != 0u)
            {
                // Example: value 50 with min 40 and max 60 gives 13*10/20 = 6. A value above max
                // gives a level above 13, e.g. 70 gives 19.
                level = (byte)(13u * (value - min) / range);
            }

            // Levels 12 and up, including those from values past max, all take the default color.
            switch (level)
            {
                case 0:
                    return Color.FromArgb(255, Color.FromArgb(0x3399FF));
                case 1:
                    return Color.FromArgb(255, Color.FromArgb(0x3366FF));
                case 2:
                    return Color.FromArgb(255, Color.FromArgb(0x3333FF));
                case 3:
                    return Color.FromArgb(255, Color.FromArgb(0x3333FF));
                case 4:
                    return Color.FromArgb(255, Color.FromArgb(0x6633FF));
                case 5:
                    return Color.FromArgb(255, Color.FromArgb(0x9933FF));
                case 6:
                    return Color.FromArgb(255, Color.FromArgb(0xCC33FF));
                case 7:
                    return Color.FromArgb(255, Color.FromArgb(0xFF33FF));
                case 8:
                    return Color.FromArgb(255, Color.FromArgb(0xFF33CC));
                case 9:
                    return Color.FromArgb(255, Color.FromArgb(0xFF3399));
                case 10:
                    return Color.FromArgb(255, Color.FromArgb(0xFF3399));
                case 11:
                    return Color.FromArgb(255, Color.FromArgb(0xFF3366));
                default:
                    return Color.FromArgb(255, Color.FromArgb(0xFF3333));
            }
        }

        /// <summary>
        /// previousTabIndex still holds the previous tab index here, so this block runs only when tab 2 is being
        /// left. Only enabled rows whose voltage box is ForestGreen are handled: applied when
        /// CpuControl.StateEnabled has that core, otherwise its checkbox is cleared.
        /// </summary>
        private void OnTabChanged(object sender, EventArgs e)
        {
            if (previousTabIndex == 2)
            {
                StickyTextComboBox[] voltages =
                {
                    Core0Voltage, Core1Voltage, Core2Voltage, Core3Voltage,
                    Core4Voltage, Core5Voltage, Core6Voltage, Core7Voltage
                };
                CheckBox[] enabled =
                {
                    Core0Enabled, Core1Enabled, Core2Enabled, Core3Enabled,
                    Core4Enabled, Core5Enabled, Core6Enabled, Core7Enabled
                };
                // Eight fixed rows, so CpuControl.StateEnabled, CpuControl.StateLevels and CpuControl.StateValues need at least eight
                // entries.
                for (int row = 0; row < voltages.Length; row++)
                {
                    if (voltages[row].Enabled && voltages[row].ForeColor == Color.ForestGreen)
                    {
                        if (CpuControl.StateEnabled[row])
                        {
                            ApplyRow(row);
                        }
                        else
                        {
                            enabled[row].CheckState = CheckState.Unchecked;
                        }
                    }
                }
            }
            // The index is stored after the check, so the next change event sees the tab that is
            // now being left.
            previousTabIndex = MainTabs.SelectedIndex;
        }

        /// <summary>
        /// This passes the row's StateLevels and StateValues entries to ApplyRowValues, then calls
        /// SetRowDisabledColor. In OnTabChanged it is reached only for rows whose StateEnabled
        /// entry is set.
        /// </summary>
        private void ApplyRow(int row)
        {
            ApplyRowValues(row, CpuControl.StateLevels[row], CpuControl.StateValues[row]);
            SetRowDisabledColor(row);
        }
        #endregion
    }
}
