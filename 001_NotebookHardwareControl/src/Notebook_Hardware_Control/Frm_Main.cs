/*
 * Part of the main form that shows battery power and CPU-load readings and manages the monitoring
 * overlay's saved settings. AddSample writes CpuLoad into the history ring buffer at sampleIndex
 * and, when ConfirmDialogs is set, redraws the graph through _Create_Monitoring_Curves. That
 * method clones the bitmap that InitializeGraph loads, so InitializeGraph must run before the
 * first sample is drawn. LoadOptions copies the "Monitoring" settings into MonitorOptions and the
 * static SensorGraphOverlay state, and rewrites malformed entries through the Save methods.
 * StartMonitoring and StopMonitoring create or discard the overlay instance and keep the
 * isMonitoring flag, which the click handlers read, in step with the button images.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    public partial class MainForm : Form
    {
        #region commons
        private void AlarmsToolTipUpdate()
        {
            // Rebuilds the power label only when the reading differs from lastPowerState. The
            // suffix carries an explicit sign: -12.5 gives "  -12.5W", 8 gives "  +8W", and
            // exactly 0 leaves PlaceholderC null, so the label shows PlaceholderB alone.
            if (lastPowerState != BatteryMonitor.CurrentStatus.Voltage)
            {
                if (BatteryMonitor.CurrentStatus.Voltage <= 0f)
                {
                    if (BatteryMonitor.CurrentStatus.Voltage < 0f)
                    {
                        Placeholders.PlaceholderC = "  " + BatteryMonitor.CurrentStatus.Voltage.ToString() + "W";
                    }
                    else
                    {
                        // Concatenating a null string adds nothing, so a zero reading removes the
                        // wattage part entirely.
                        Placeholders.PlaceholderC = null;
                    }
                }
                else
                {
                    Placeholders.PlaceholderC = "  +" + BatteryMonitor.CurrentStatus.Voltage.ToString() + "W";
                }
                PowerLabel.Text = Placeholders.PlaceholderB + Placeholders.PlaceholderC;
                ݡ.Text = PowerLabel.Text;
            }
        }

        private void ShowBatteryDetails(object sender, EventArgs e)
        {
            MessageBox.Show(batteryDetails, this.Text + " - Battery details", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        private void RefreshReadings(object sender, EventArgs e)
        {
            // Power status is refreshed first so the tray icon and battery list below are built
            // from current readings.
            Configuration.UpdatePowerStatus();
            _Update_Monitoring();
        }

        public void _Update_Monitoring()
        {
            UpdateTrayIcon();
            // Opens every battery index from 0 to BatteryCount - 1 before the list is rebuilt; a
            // count of zero skips straight to RefreshBatteryList.
            for (int i = 0; i < BatteryMonitor.BatteryCount; i++)
            {
                Configuration.OpenDevice(i);
            }
            RefreshBatteryList();
        }

        private void OnRefreshClick(object sender, EventArgs e)
        {
            // RefreshReadings ignores its sender and event arguments, so nulls are passed.
            RefreshReadings(null, null);
        }

        public void SetTrayVisibility(bool remove_monitoring)
        {
            // On Windows Vista and later this method never changes any icon.
            if (OsDetector.IsAtLeast(OsDetector.WindowsVersion.WindowsVista))
            {
                return;
            }

            // The mode field is set here and kept after the method returns. It is 3 unless
            // system-battery hiding is checked and the machine is on battery, in which case
            // AlertHelper decides. Only mode 1 goes on to refresh icons.
            if (!BatterySettingsForm.hideSystemBatteryChecked || BatteryMonitor.OnAcPower)
            {
                mode = 3;
            }
            else
            {
                mode = AlertHelper.GetTrayMode(remove_monitoring);
            }

            if (mode != 1)
            {
                return;
            }

            // Hiding and reshowing a visible NotifyIcon makes the notification area add it again.
            if (BatteryTrayIcon.Visible)
            {
                BatteryTrayIcon.Visible = false;
                BatteryTrayIcon.Visible = true;
                return;
            }

            // Reached only when BatteryTrayIcon is hidden. The true call, which cycles the first
            // visible icon, runs only if the false call found no icon to cycle.
            if (!SetIconsVisible(false))
            {
                SetIconsVisible(true);
            }
        }

        /// <summary>
        /// Checks the six tray icons in a fixed order and cycles the first one whose Visible equals
        /// remove_icon: it is flipped and then set back, so its final state is unchanged. Returns
        /// true if an icon was cycled, false if none matched.
        /// </summary>
        private bool SetIconsVisible(bool remove_icon)
        {
            if (BatteryTrayIcon.Visible == remove_icon)
            {
                BatteryTrayIcon.Visible = !remove_icon;
                BatteryTrayIcon.Visible = remove_icon;
                return true;
            }
            if (SecondStatusIcon.Visible == remove_icon)
            {
                SecondStatusIcon.Visible = !remove_icon;
                SecondStatusIcon.Visible = remove_icon;
                return true;
            }
            if (ThirdStatusIcon.Visible == remove_icon)
            {
                ThirdStatusIcon.Visible = !remove_icon;
                ThirdStatusIcon.Visible = remove_icon;
                return true;
            }
            if (FirstStatusIcon.Visible == remove_icon)
            {
                FirstStatusIcon.Visible = !remove_icon;
                FirstStatusIcon.Visible = remove_icon;
                return true;
            }
            if (ChargeTrayIcon.Visible == remove_icon)
            {
                ChargeTrayIcon.Visible = !remove_icon;
                ChargeTrayIcon.Visible = remove_icon;
                return true;
            }
            if (DischargeTrayIcon.Visible == remove_icon)
            {
                DischargeTrayIcon.Visible = !remove_icon;
                DischargeTrayIcon.Visible = remove_icon;
                return true;
            }
            return false;
        }

        public void InitializeGraph(Bitmap a)
        {
            // Loads the graph background from an embedded resource. Every redraw clones this
            // template, and the parameter is not used.
            graphTemplate = new Bitmap(ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 499511908)));
            ۦ = new Pen(Color.FromArgb(100, 241, 170, 44), 2);
            ۥ = new Pen(Color.FromArgb(90, 241, 170, 44), 4);
            ۦ.EndCap = System.Drawing.Drawing2D.LineCap.Round;
            ۥ.EndCap = System.Drawing.Drawing2D.LineCap.Flat;
        }

        public Bitmap _Create_Monitoring_Curves()
        {
            // The temporary array is sized by ه, but only elements 0 to 19 are filled and read
            // below.
            uint[] monitoringArray = new uint[ه];

            //copy content
            int index = sampleIndex;
            // The slot at sampleIndex, which AddSample writes next, goes into element 19, and each
            // following slot fills one element lower, wrapping back to slot 0 at ه. Lower elements
            // therefore hold later samples, and element 0 holds the slot just before sampleIndex.
            for (int i = 19; i >= 0; i--)
            {
                monitoringArray[i] = history[index];
                index++;
                if (index >= ه)
                {
                    index = 0;
                }
            }

            // Releases the previous frame before replacing it, so only one rendered bitmap is held
            // at a time.
            if (graphBitmap != null)
            {
                graphBitmap.Dispose();
            }
            graphBitmap = (Bitmap)graphTemplate.Clone();
            graphics = Graphics.FromImage(graphBitmap);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // Draws 19 segments, each joining element i to element i + 1, starting at x = 130 and
            // stepping left by و for each element.
            for (int i = 0; i < 19; i++)
            {
                float halign = 130f - i * و;
                // The divisions are uint divisions done before the conversion to float, so
                // fractions are dropped: a value of 51 gives pos_a 25 and l_y 5.
                float pos_a = monitoringArray[i] / 2u;
                float pos_b = monitoringArray[i + 1] / 2u;
                float l_y = monitoringArray[i] / 10u;
                float t = monitoringArray[i + 1] / 10u;
                // i / 2 is also integer division, so the adjustment grows only every second point.
                // Worked case: i = 3 and value 50 give 1 * (10 - 5) / 10 = 0.5, so y = 70 - 25 -
                // 0.5 = 44.5 and x = 130 - 3 * و + 5.
                float end_adjust = i / 2 * (10f - l_y) / 10f;
                float h_adjust = (i + 1) / 2 * (10f - t) / 10f;

                float line1x = halign + l_y;
                float line2x = halign - و + t;
                float line1y = 70f - pos_a - end_adjust;
                float line2y = 70f - pos_b - h_adjust;

                // The same segment is drawn twice with the two pens, one over the other.
                graphics.DrawLine(ۦ, line1x, line1y, line2x, line2y);
                graphics.DrawLine(ۥ, line1x, line1y, line2x, line2y);
            }
            graphics.Dispose();
            return graphBitmap;
        }

        private void AddSample()
        {
            //store new data
            history[sampleIndex] = CpuLoad;
            // sampleIndex always points at the slot to overwrite next, which is the oldest stored
            // value once the buffer has wrapped.
            sampleIndex += 1;//raise one step in array

            if (sampleIndex >= history.Length)	//maximum array size reached
            {
                sampleIndex = 0;
            }

            // The sample is stored whether or not the graph is redrawn.
            if (ConfirmDialogs)
            {
                GraphBox.BackgroundImage = _Create_Monitoring_Curves();
                GraphBox.Refresh();
            }
        }

        /*===============Read/Write===============*/
        private void LoadOptions()
        {
            byte b = SettingsStore.GetByte("Monitoring", "Interval", 0, 0, 21);
            MonitorOptions.ApplyMonitoringInterval(b);

            b = SettingsStore.GetByte("Monitoring", "Transparency", 5, 0, 9);
            MonitorOptions.ApplyTransparency(b);

            string s_data = SettingsStore.GetString("Monitoring", "BackColor", "");
            // An entry shorter than three characters is replaced with a non-hex string, so the
            // parse below fails and the current color is written back.
            if (s_data.Length < 3)
            {
                s_data = "xxx";
            }

            bool flag = false;
            try
            {
                // The stored form is "0x" followed by hex digits. For example, "0xFF000000"
                // becomes "FF000000", which parses to -16777216, the ARGB value of opaque black.
                var int_result = int.Parse(s_data.Remove(0, 2), System.Globalization.NumberStyles.HexNumber);
                SensorGraphOverlay.BackgroundColor = Color.FromArgb(int_result);
            }
            catch
            {
                flag = true;
            }
            if (flag)
            {
                SaveBackColor();
            }

            // Both positions default to -1 when the entries are missing.
            SensorGraphOverlay.lastTop = SettingsStore.GetInt("Monitoring", "TopPos", -1);
            SensorGraphOverlay.lastLeft = SettingsStore.GetInt("Monitoring", "LeftPos", -1);

            s_data = SettingsStore.GetString("Monitoring", "Options", "");
            // A wrong-length Options string is overwritten with all zeros in the settings, but the
            // overlay flags in memory are left as they are.
            if (s_data.Length != 6)
            {
                SettingsStore.SetString("Monitoring", "Options", "000000");
            }
            else
            {
                bool flag2 = false;
                // Each character position maps to one flag, in the order used by SaveGraphOptions.
                // A character equal to the unpacked literal sets the flag, "0" clears it, and any
                // other character clears it and causes the whole string to be saved again.
                for (int int1 = 0; int1 < 6; int1++)
                {
                    string ThisString = s_data.Substring(int1, 1);
                    bool value = false;
                    if (ThisString == string.Intern(Literals.StringUnpacker.Unpack("", 429053586)))
                    {
                        value = true;
                    }
                    else if (ThisString != "0")
                    {
                        flag2 = true;
                    }

                    switch (int1)
                    {
                        case 0:
                            SensorGraphOverlay.LowPriority = value;
                            break;
                        case 1:
                            SensorGraphOverlay.TransparentBackground = value;
                            break;
                        case 2:
                            SensorGraphOverlay.KeepOnTop = value;
                            break;
                        case 3:
                            SensorGraphOverlay.ShowTaskbarIcon = value;
                            break;
                        case 4:
                            SensorGraphOverlay.ShowClock = value;
                            break;
                        case 5:
                            SensorGraphOverlay.ShowLog = value;
                            break;
                    }
                }
                if (flag2)
                {
                    SaveGraphOptions();
                }
            }

            // The channels must exist before the Enable string can be checked against their count.
            SensorGraphOverlay.InitializeChannels();
            s_data = SettingsStore.GetString("Monitoring", "Enable", "");

            // A length mismatch, including a missing entry, rebuilds the string from each
            // channel's Enabled state, gives icons to exactly the enabled channels, saves the
            // result and ends the method.
            if (s_data.Length != SensorGraphOverlay.Channels.Length)
            {
                s_data = null;
                // s_data starts as null, and appending to null yields just the appended text.
                for (int int1 = 0; int1 < SensorGraphOverlay.Channels.Length; int1++)
                {
                    if (SensorGraphOverlay.Channels[int1].Enabled)
                    {
                        s_data += string.Intern(Literals.StringUnpacker.Unpack("", 789292173));
                        SensorGraphOverlay.Channels[int1].HasIcon = true;
                    }
                    else
                    {
                        s_data += "0";
                        SensorGraphOverlay.Channels[int1].HasIcon = false;
                    }
                }
                SettingsStore.SetString("Monitoring", "Enable", s_data);
                return;
            }

            bool changed = false;
            // For each character, a match with the literal grants an icon only if the channel is
            // enabled and otherwise marks a change. "0" removes the icon. Any other character
            // falls back to the Enabled state and marks a change.
            for (int int1 = 0; int1 < SensorGraphOverlay.Channels.Length; int1++)
            {
                string ThisString = s_data.Substring(int1, 1);
                if (ThisString == string.Intern(Literals.StringUnpacker.Unpack("", 576020344)))
                {
                    if (SensorGraphOverlay.Channels[int1].Enabled)
                    {
                        SensorGraphOverlay.Channels[int1].HasIcon = true;
                    }
                    else
                    {
                        changed = true;
                        SensorGraphOverlay.Channels[int1].HasIcon = false;
                    }
                }
                else if (ThisString == "0")
                {
                    SensorGraphOverlay.Channels[int1].HasIcon = false;
                }
                else
                {
                    SensorGraphOverlay.Channels[int1].HasIcon = SensorGraphOverlay.Channels[int1].Enabled;
                    changed = true;
                }
            }
            // Saving writes the corrected HasIcon states, so a repaired string is read cleanly
            // next time.
            if (changed)
            {
                SaveEnabledFlags();
            }
        }
        public void SaveEnabledFlags()
        {
            // Writes one "1" or "0" per channel from HasIcon. The string has the channel count's
            // length, which LoadOptions later checks.
            string s_new_values = null;
            for (int int1 = 0; int1 < SensorGraphOverlay.Channels.Length; int1++)
            {
                if (SensorGraphOverlay.Channels[int1].HasIcon == false)
                {
                    s_new_values += "0";
                    continue;
                }
                else
                {
                    s_new_values += "1";
                }
            }


            SettingsStore.SetString("Monitoring", "Enable", s_new_values);
        }
        public void SaveInterval(int i)
        {
            SettingsStore.SetInt("Monitoring", "Interval", i);
        }
        public void SaveTransparency(int i)
        {
            SettingsStore.SetInt("Monitoring", "Transparency", i);
        }
        public void SaveGraphOptions()
        {
            // Position order must match the switch in LoadOptions, or the flags would be restored
            // into the wrong properties.
            string s_data = null;
            for (int int1 = 0; int1 < 6; int1++)
            {
                bool flag = false;
                switch (int1)
                {
                    case 0:
                        {
                            flag = SensorGraphOverlay.LowPriority;
                            break;
                        }
                    case 1:
                        {
                            flag = SensorGraphOverlay.TransparentBackground;
                            break;
                        }
                    case 2:
                        {
                            flag = SensorGraphOverlay.KeepOnTop;
                            break;
                        }
                    case 3:
                        {
                            flag = SensorGraphOverlay.ShowTaskbarIcon;
                            break;
                        }
                    case 4:
                        {
                            flag = SensorGraphOverlay.ShowClock;
                            break;
                        }
                    case 5:
                        {
                            flag = SensorGraphOverlay.ShowLog;
                            break;
                        }
                }
                if (flag == false)
                {
                    s_data = s_data + "0";
                    continue;
                }
                else
                {
                    s_data = s_data + "1";
                }
            }
            SettingsStore.SetString("Monitoring", "Options", s_data);
        }
        public void SaveBackColor()
        {
            // The X2 format of a negative int gives its two's-complement hex, so opaque colors
            // come out as eight digits that LoadOptions can parse back.
            SettingsStore.SetString("Monitoring", "BackColor", "0x" + string.Format("{0:X2}", SensorGraphOverlay.BackgroundColor.ToArgb()));
        }
        public void SavePosition()
        {
            SettingsStore.SetInt("Monitoring", "TopPos", SensorGraphOverlay.lastTop);
            SettingsStore.SetInt("Monitoring", "LeftPos", SensorGraphOverlay.lastLeft);
        }


        private void StartMonitoring()
        {
            ToggleButton.BackgroundImage = new Bitmap(ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 1274676063)));
            toolTip.SetToolTip(ToggleButton, "Stop GARVETRA monitoring");
            // The secondary toggle image follows ShowClock, with the argument inverted from the
            // flag.
            if (SensorGraphOverlay.ShowClock)
            {
                UpdateGraphToggleImage(false);
            }
            else
            {
                UpdateGraphToggleImage(true);
            }
            // An existing overlay is reused, so repeated starts do not create a second one.
            if (sensorGraph == null)
            {
                sensorGraph = new SensorGraphOverlay();
            }
            isMonitoring = true;
        }
        private void StopMonitoring()
        {
            // The overlay is stopped before the reference is dropped, so a new start creates a
            // fresh instance.
            if (sensorGraph != null)
            {
                sensorGraph.StopMonitoring();
                sensorGraph = null;
            }
            ToggleButton.BackgroundImage = new Bitmap(ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 1915698160)));
            toolTip.SetToolTip(ToggleButton, "Start GARVETRA monitoring");
            SecondaryToggleButton.BackgroundImage = new Bitmap(ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 1169381202)));
            toolTip.SetToolTip(SecondaryToggleButton, (string)null);
            isMonitoring = false;
        }

        public void ShowOptionsDialog()
        {
            // The flag blocks a second options dialog while one is open. It is cleared only after
            // that dialog closes.
            if (isDialogOpen)
            {
                return;
            }
            isDialogOpen = true;

            // The modal dialog runs on its own thread, so ShowDialog blocks that thread rather
            // than the caller.
            Thread t = new Thread(new ThreadStart(RunOptionsDialog));
            t.Start();
        }

        private void RunOptionsDialog()
        {
            MonitorOptions sensor_window = new MonitorOptions();

            sensor_window.ShowDialog();
            sensor_window.Dispose();
            sensor_window = null;
            isDialogOpen = false;
        }
        #endregion

        #region events
        private void OnToggleClick(object sender, System.EventArgs e)
        {
            // Clicks do nothing while monitoring is off. While it is on, the outcome depends on
            // the overlay flags: with no desktop layer the image is updated with true, with a
            // desktop layer and log the image is updated with false, and with a desktop layer but
            // no log monitoring stops.
            if (isMonitoring)
            {
                if (SensorGraphOverlay.ShowDesktopLayer)
                {
                    if (SensorGraphOverlay.ShowLog)
                    {
                        UpdateGraphToggleImage(false);
                    }
                    else
                    {
                        StopMonitoring();
                        return;
                    }
                }
                else
                {
                    UpdateGraphToggleImage(true);
                    return;
                }
            }
        }

        private void OnOptionsClick(object sender, System.EventArgs e)
        {
            ShowOptionsDialog();
        }

        private void OnMonitorClick(object sender, System.EventArgs e)
        {
            // Toggles monitoring, choosing the action from the isMonitoring flag that
            // StartMonitoring and StopMonitoring keep.
            if (isMonitoring)
            {
                StopMonitoring();
                return;
            }
            StartMonitoring();
        }
        #endregion
    }
}
