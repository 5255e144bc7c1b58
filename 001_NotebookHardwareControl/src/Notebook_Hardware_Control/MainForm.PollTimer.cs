/*
 * Periodic refresh for the main form, plus helpers for its license panel. RunPollLoop has an
 * event-handler signature and is meant to be called repeatedly: it polls the CPU monitor on each
 * call and does its heavier work only on every fourth call. The counters ڂ and ځ then spread
 * sensor, profile, battery, GPU, tray and disk-power work over longer cycles. Any exception in
 * that work shows an error and shuts the application down. The remaining methods fill the license
 * panel for the public or commercial license, build a derived byte table, map an index onto one of
 * several static flags and return a shared array.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The handler keeps ڄ set while it runs and clears it on every normal exit, so a call that
        /// arrives during a run returns at once. The counter ڀ cuts the full work to one call in
        /// four. Example: ڀ goes 1, 2, 3 and returns each time, then 4 resets it to 0 and the body
        /// runs.
        /// </summary>
        private void RunPollLoop(object sender, EventArgs e)
        {
            if (this.ڄ)
            {
                return;
            }

            // Set before any work so that a call that arrives while this one is still running is
            // dropped by the check above.
            this.ڄ = true;

            // Polling happens on every call, before the four-call gate, so the CPU monitor is
            // sampled more often than the rest.
            if (HardwareMonitor.PollPending)
            {
                this.CpuMonitor.Poll();
            }

            ڀ++;

            if (ڀ < 4)
            {
                // ڄ must be cleared on this early return, or every later call would stop at the
                // guard.
                this.ڄ = false;
                return;
            }

            ڀ = 0;

            try
            {
                if (PerfStateHelper.ServiceEnabled)
                {
                    PerfStateHelper.SetPerformanceLimit();
                }

                // A hardware update is needed when ConfirmDialogs is set, or when the first graph
                // channel is enabled and the overlay is running.
                if (ConfirmDialogs || (SensorGraphOverlay.Channels[0].Enabled && SensorGraphOverlay.IsRunning))
                {
                    HardwareMonitor.Update();
                }

                if (!CpuPowerController.ShouldSwitch)
                {
                    CpuLoad = this.GetCpuLoad();
                }

                if (ProfileLoader.IsReady)
                {
                    ProfileLoader.TickDevices();
                    this.UpdateStatus(false);
                    if (DebuggerWindow.KeepRunning)
                    {
                        this.DebuggerDialog.RefreshAll();
                    }
                }

                if (ThermalController.IsInitialized)
                {
                    ThermalController.RefreshTemperatures();
                    CpuTemperatureMonitor.MonitorCpuTemperature(ThermalController.GetCurrentCoreTemperature(), this);
                }

                if (ConfirmDialogs)
                {
                    this.UpdateMemoryDisplay();
                }

                this.RefreshSensors();
                this.AddSample();

                // Profile switching driven by the foreground probe. On AC power ReservedByteA is
                // compared with ReservedByteD; on battery ReservedByteB is compared instead. A
                // switch happens only when the values differ, which avoids reapplying the same
                // profile on every pass.
                if (ProfileEditorForm.ReservedFlagC)
                {
                    bool probeResult = ForegroundProcessMonitor.Update();
                    if (probeResult)
                    {
                        if (BatteryMonitor.OnAcPower)
                        {
                            if (ProfileEditorForm.ReservedByteA != ProfileEditorForm.ReservedByteD)
                            {
                                ProfileEditorForm.ReservedByteA = ProfileEditorForm.ReservedByteD;
                                // Setting ReservedFlagD here also stops the counter-based switch
                                // below from running in this same pass, because that block
                                // requires ReservedFlagD to be false.
                                ProfileEditorForm.ReservedFlagD = true;
                                this.ApplySelectedProfile();
                                this.ShowFirstProfile();
                                this.LoadAllSettings(true);
                                this.ReapplyWorkingSet();
                            }
                        }
                        else if (ProfileEditorForm.ReservedByteB != ProfileEditorForm.ReservedByteD)
                        {
                            ProfileEditorForm.ReservedByteB = ProfileEditorForm.ReservedByteD;
                            ProfileEditorForm.ReservedFlagD = true;
                            this.ApplySelectedProfile();
                            this.ShowSecondProfile();
                            this.LoadAllSettings(true);
                            this.ReapplyWorkingSet();
                        }
                    }
                    else if (ProfileEditorForm.ReservedFlagD)
                    {
                        this.RefreshSelections2();
                    }
                }

                // Counter-based switching runs only while no probe-driven switch is marked. It
                // fires once AlertHelper.ReadCounter reaches ReservedInt divided by ن, and selects
                // ReservedByteC for the AC or battery slot in the same way as above.
                if (ProfileEditorForm.ReservedFlagA && !ProfileEditorForm.ReservedFlagD)
                {
                    int counter = AlertHelper.ReadCounter();
                    if (counter >= ProfileEditorForm.ReservedInt / ن)
                    {
                        if (BatteryMonitor.OnAcPower)
                        {
                            if (ProfileEditorForm.ReservedByteA != ProfileEditorForm.ReservedByteC)
                            {
                                ProfileEditorForm.ReservedByteA = ProfileEditorForm.ReservedByteC;
                                ProfileEditorForm.ReservedFlagB = true;
                                this.ApplySelectedProfile();
                                this.ShowFirstProfile();
                                this.LoadAllSettings(true);
                                this.ReapplyWorkingSet();
                            }
                        }
                        else if (ProfileEditorForm.ReservedByteB != ProfileEditorForm.ReservedByteC)
                        {
                            ProfileEditorForm.ReservedByteB = ProfileEditorForm.ReservedByteC;
                            ProfileEditorForm.ReservedFlagB = true;
                            this.ApplySelectedProfile();
                            this.ShowSecondProfile();
                            this.LoadAllSettings(true);
                            this.ReapplyWorkingSet();
                        }
                    }
                    else if (ProfileEditorForm.ReservedFlagB)
                    {
                        this.RefreshSelections();
                    }
                }

                if (IsSelected)
                {
                    this.serialLink.CloseProcessExplorer();
                }

                // ڂ counts full passes; the heavy branch runs when it passes 5, so once every six
                // full passes, about one call in 24.
                ڂ++;

                if (ڂ > 5)
                {
                    ڂ = 0;

                    // When device refresh reports success, the settings are reloaded and the pass
                    // ends early. ڄ is cleared, and this pass skips the ځ counting below.
                    if (this.Configuration.TryRefreshDevices())
                    {
                        this.LoadAllSettings(true);
                        this.ڄ = false;
                        return;
                    }

                    // IsCollecting brackets UpdatePowerStatus, so it is set only for the duration
                    // of that call.
                    BatteryMonitor.IsCollecting = true;
                    this.Configuration.UpdatePowerStatus();
                    BatteryMonitor.IsCollecting = false;

                    // With no battery, both the flag check and the field check are skipped. A
                    // change in status flags triggers the fuller _Update_Monitoring. Otherwise a
                    // difference in time remaining, discharge rate, AC state or percent, compared
                    // with the stored fields, only redraws the tray icon.
                    if (BatteryMonitor.BatteryCount > 0)
                    {
                        if (ڃ != BatteryMonitor.CurrentStatus.Flags)
                        {
                            ڃ = BatteryMonitor.CurrentStatus.Flags;
                            this._Update_Monitoring();
                        }
                        else if (highlightColor != BatteryMonitor.CurrentStatus.TimeRemaining
                            || errorCode != BatteryMonitor.CurrentStatus.DischargeRate
                            || autoRefresh != BatteryMonitor.OnAcPower
                            || highLevel != BatteryMonitor.CurrentStatus.Percent)
                        {
                            this.UpdateTrayIcon();
                        }
                    }

                    if (PowerPolicy.Succeeded)
                    {
                        this.UpdateThrottleState(false);
                    }

                    // Because of the else-if, stress mode is switched off only when brightness
                    // control is unavailable.
                    if (ProfileLoader.BrightnessControl.IsAvailable)
                    {
                        ProfileLoader.BrightnessControl.ApplyPowerState(false);
                    }
                    else if (CpuDriver.IsSupported)
                    {
                        CpuDriver.SetStressMode(false);
                    }

                    this.UpdateTrayIcon(false);

                    // On ATI adapters ClockControl is initialized on every heavy pass before its
                    // PowerPlay state is read. On NVIDIA adapters levels are synced only if the
                    // last read succeeded.
                    if (GraphicsAdapter.Vendor == GraphicsAdapter.VendorKind.Ati)
                    {
                        ClockControl.Initialize();
                        if (!ClockControl.PowerPlayEnabled && AtiClockControl.Targets.OverrideActive)
                        {
                            AtiClockControl.ApplyFanPolicy(false);
                        }
                        this.RefreshModeState();
                    }
                    else if (GraphicsAdapter.Vendor == GraphicsAdapter.VendorKind.Nvidia)
                    {
                        if (PowerModeController.lastReadSucceeded)
                        {
                            PowerModeController.SyncLevels();
                            this.UpdatePowerMizerModeLabel();
                        }
                    }

                    this.RefreshIfChanged();
                }
                else
                {
                    // Light pass on the five calls out of six that skip the heavy branch; the tray
                    // icon is still updated each time.
                    if (ConfirmDialogs)
                    {
                        this.RefreshPowerState();
                        this.RefreshIfChanged();
                    }

                    this.UpdateTrayIcon(false);
                }

                // ځ counts full passes that reach this point. Multiples of 50 (50 and 100) reapply
                // tray visibility, shown only when mode is 2. At exactly 100 the disk power and
                // monitoring state are applied; at 101 the working set is reapplied and ځ restarts
                // from 0. The cycle is therefore 101 passes.
                ځ++;

                if (ځ % 50 == 0)
                {
                    if (mode == 2)
                    {
                        this.SetTrayVisibility(true);
                    }
                    else
                    {
                        this.SetTrayVisibility(false);
                    }
                }

                if (ځ > 99)
                {
                    if (ځ == 100)
                    {
                        // Disk power timers are set only when power management is available and
                        // enabled, and either the machine is on AC power or disk monitoring is
                        // off. Each drive index is passed with the current AC state.
                        if (DiskPowerControl.IsAvailable && DiskPowerControl.PowerManagementEnabled
                            && (BatteryMonitor.OnAcPower || !DiskPowerControl.IsMonitoring))
                        {
                            for (int drive = 0; drive < DiskPowerControl.Drives.Length; drive++)
                            {
                                this.DiskPower.SetPowerTimer(drive, BatteryMonitor.OnAcPower);
                            }
                        }

                        if (DiskPowerControl.SmartSupported)
                        {
                            this.UpdateMonitoringState();
                        }
                    }
                    else
                    {
                        this.ReapplyWorkingSet();
                        ځ = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in the pass shows the message and shuts down. If Shutdown itself
                // throws, the process is killed instead.
                this.ShowError(" ErrorRefreshTimer" + ex.Message);
                try
                {
                    this.Shutdown();
                }
                catch
                {
                    KillProcess();
                }
            }

            // Reached after both normal completion and a handled exception, so the guard is
            // released either way.
            this.ڄ = false;
        }

        /// <summary>
        /// Fills the panel for the public license. Both tooltips take the exit label's current
        /// text, and the details text lists what the commercial version adds.
        /// </summary>
        private void ShowPublicLicense()
        {
            this.ݺ.Image = new System.Drawing.Bitmap(ResourceType, string.Intern ("&Red ▶"));
            this.toolTip.SetToolTip (this.exitLabel, this.exitLabel.Text);
            this.toolTip.SetToolTip (this.ݿ, this.exitLabel.Text);
            this.headerLabel.Text = string.Intern ("Details");
            this.detailsLabel.Text = "- Multiple Profiles (allows more and easier configurations)\n" + "- Run as Service (GARVETRA available on all user accounts)\n" + "- For commercial use*\n" + "- Support the development of GARVETRA";
            this.licenseLabel.ForeColor = System.Drawing.Color.Coral;
            this.licenseLabel.Text = "Support the development of GARVETRA by purchasing the commercial version for any commercial use.";
        }

        /// <summary>
        /// Fills the panel for a registered copy. The exit label becomes "Ok" before the tooltips
        /// copy its text. The header takes the accent label's color. Details list the saved name,
        /// the company ("N/A" when empty) and the computer count from StatusCode.
        /// </summary>
        private void ShowCommercialLicense()
        {
            this.ݺ.Image = new System.Drawing.Bitmap (ResourceType, string.Intern ("&Check ✔"));
            this.exitLabel.Text = string.Intern ("Ok");
            this.toolTip.SetToolTip (this.exitLabel, this.exitLabel.Text);
            this.toolTip.SetToolTip (this.ݿ, this.exitLabel.Text);
            this.headerLabel.Text = string.Intern ("Commercial version");
            this.headerLabel.ForeColor = this.accentLabel.ForeColor;
            this.detailsLabel.Text = "Name:  " + RegistrationForm.SavedName + "\n";
            if (RegistrationForm.SavedCompany.Length == 0)
            {
                this.detailsLabel.Text += "Company:  N/A\n";
            }
            else
            {
                this.detailsLabel.Text = this.detailsLabel.Text + "Company:  " + RegistrationForm.SavedCompany + "\n";
            }

            this.detailsLabel.Text += "Number of computers:  " + RegistrationForm.StatusCode;
            // An empty saved company is what selects the public-use wording, matching the "N/A"
            // case above.
            if (RegistrationForm.SavedCompany.Length == 0)
            {
                this.detailsLabel.Text += "\nLicense:  for public use only";
            }
            else
            {
                this.detailsLabel.Text += "\nLicense:  for commercial use";
            }

            this.licenseLabel.Visible = true;
            this.licenseLabel.Text = string.Intern ("License of GARVETRA Commercial Version: ") + RegistrationForm.SavedSerial;
        }

        /// <summary>
        /// Allocates get_څ with the given length and puts the seed in slot 0, so length must be at
        /// least 1 or that store throws. Each later byte comes from the previous one. Example with
        /// seed 3 and length 4: 3^4=7 then 7+7/3=9; 9^8=1 then 1+1/9=1; 1^12=13 then 13+13/1=26.
        /// </summary>
        private static void BuildKeyTable(byte seed, int length)
        {
            get_څ = new byte[length];
            get_څ[0] = seed;
            for (int index = 1; index < get_څ.Length; index++)
            {
                // The XOR is computed as an int and the cast keeps only its low 8 bits.
                get_څ[index] = (byte)(get_څ[index - 1] ^ index * length);
                // Byte compound assignment is unchecked by default, so the sum wraps modulo 256.
                get_څ[index] += (byte)(get_څ[index] / get_څ[index - 1]);
            }
        }

        private static bool GetFlag(int index)
        {
            // Only the low four bits of index are used, so 17 behaves like 1 and -1 behaves like
            // 15. Values 0 and 3 have no case and return false.
            switch (index & 15)
            {
                case 1:
                    return hasInvalidArgs;
                case 2:
                    return SensorGraphOverlay.ShowLog;
                case 4:
                    return TrayIconOptions.isFormActive;
                case 5:
                    return HardwareMonitor.StatusFlagC;
                case 6:
                    return PowerPolicy.Succeeded;
                case 7:
                    return HardwareMonitor.StatusFlagB;
                case 8:
                    return CpuPowerController.ShouldSwitch;
                case 9:
                    return ProfileEditorForm.ReservedFlagA;
                case 10:
                    return enabledFlag;
                case 11:
                    return firstRun;
                case 12:
                    return checkFlag;
                case 13:
                    return TrayIconOptions.showCpuClockIcon;
                case 14:
                    return CpuPowerController.ChangePending;
                case 15:
                    return HardwareMonitor.StatusFlagA;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the ڌ array reference itself, so callers share and can modify the same array.
        /// </summary>
        private static byte[] GetBuffer()
        {
            return ڌ;
        }
    }
}
