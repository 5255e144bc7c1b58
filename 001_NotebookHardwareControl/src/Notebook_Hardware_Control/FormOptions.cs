/*
 * Loads the notebook's hardware, thermal and ACPI profile settings into the static state of
 * HardwareAccess, ThermalController and ProfileLoader, then matches the options page's controls to
 * that state. SetupControls reads the stored flags and either tears the hardware layer down or
 * brings it up through ToggleEventHooks. It then clamps and reads the temperature thresholds,
 * refreshes the enabled controls and hooks the event handlers. Each checkbox handler flips a flag,
 * reruns bring-up or teardown, saves the choice and calls RefreshAcpiState again.
 * ApplyAcpiConfiguration pushes the stored per-device values into the loaded profile before
 * polling starts, and exits the application if either step throws.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace Notebook_Hardware_Control
{
    public partial class MainForm : Form
    {
        private void SetupControls()
        {
            if (Initialized)
            {
                // On a repeat call, ProcessDevices(false) runs before any flag is read again from
                // settings.
                ProfileLoader.ProcessDevices(false);
            }
            bool wasDisabled = HardwareAccess.CompatibilityMode;
            HardwareAccess.CompatibilityMode = SettingsStore.GetBool(string.Intern(Literals.StringUnpacker.Unpack("", 1916901517)), "Disabled", false);
            if (HardwareAccess.CompatibilityMode)
            {
                this.ToggleEventHooks(false);
            }
            else
            {
                bool wasLoadRequested = ProfileLoader.IsLoadRequested;
                ProfileLoader.IsLoadRequested = SettingsStore.GetBool(string.Intern(Literals.StringUnpacker.Unpack("", 2103668475)), string.Intern(Literals.StringUnpacker.Unpack("", 1060526617)), true);
                // A full bring-up is needed only on the first run or when either flag has changed.
                // Otherwise the hardware stays as it is and only the stored configuration is
                // applied again. For example, Initialized true with both flags unchanged goes to
                // ApplyAcpiConfiguration.
                if (Initialized == false || wasDisabled != HardwareAccess.CompatibilityMode || wasLoadRequested != ProfileLoader.IsLoadRequested)
                {
                    this.ToggleEventHooks(true);
                }
                else
                {
                    this.ApplyAcpiConfiguration();
                }
            }

            // The index is clamped to 0..Length-1, so four cores give 0..3. The read is skipped
            // when the array is null or empty, because Length-1 would then be -1, and the current
            // index is kept.
            if (ThermalController.CoreTemperatures != null && ThermalController.CoreTemperatures.Length != 0)
            {
                ThermalController.CurrentCoreIndex = SettingsStore.GetInt("CPUTemperatureStates", "CPUTempIndex", ThermalController.CurrentCoreIndex, 0, ThermalController.CoreTemperatures.Length - 1);
            }
            // Reads the warning threshold with default 80 and bounds 0 to 105; the shutdown
            // threshold below uses default 95 and bounds 0 to 110.
            ThermalController.ReservedFlagA = SettingsStore.GetByte("CPUTemperature", "CPUTempClockDown", 80, 0, 105);
            ThermalController.ReservedFlagB = SettingsStore.GetByte("CPUTemperature", "CPUTempShutDown", 95, 0, 110);
            // Enables or disables the dependent controls before the checkboxes are set.
            this.RefreshAcpiState();

            if (HardwareAccess.CompatibilityMode == false)
            {
                clockDownCheckBox.CheckState = CheckState.Unchecked;
            }
            else
            {
                clockDownCheckBox.CheckState = CheckState.Checked;
            }
            if (ProfileLoader.IsLoadRequested == false)
            {
                acpiCheckBox.CheckState = CheckState.Unchecked;
            }
            else
            {
                acpiCheckBox.CheckState = CheckState.Checked;
            }

            // The labels start with the thresholds just read; clicking one opens the matching
            // prompt.
            ClockDownTempLabel.Text = TrayIconOptions.FormatTemperature(ThermalController.ReservedFlagA);
            ShutdownTempLabel.Text = TrayIconOptions.FormatTemperature(ThermalController.ReservedFlagB);

            clockDownCheckBox.CheckedChanged += this.OnClockDownCheckChanged;
            acpiCheckBox.CheckedChanged += this.OnAcpiCheckChanged;
            debuggerIcon.Click += this.OnDebuggerIconClick;
            debuggerLabel.Click += this.OnDebuggerLabelClick;
            ClockDownTempLabel.Click += this.OnClockDownTempClick;
            ShutdownTempLabel.Click += this.OnShutdownTempClick;
            configIcon.Click += this.OnConfigIconClick;
            configLabel.Click += this.OnConfigLabelClick;
        }

        /// <summary>
        /// With false, the state of all three components is reset. With true, device enumeration
        /// must succeed before the core zones are set up. A profile is loaded only when one is
        /// requested, and it is applied only if TryLoad succeeds. Every failed or skipped path ends
        /// in ProfileLoader.Reset, so a profile that was only partly loaded is never left in place.
        /// </summary>
        private void ToggleEventHooks(bool a)
        {
            if (a == false)
            {
                HardwareAccess.ResetState();
                ThermalController.ResetState();
                ProfileLoader.Reset();
                return;
            }
            else
            {
                if (HardwareAccess.EnumerateDevices())
                {
                    ThermalController.InitializeCoreZones();
                    if (ProfileLoader.IsLoadRequested)
                    {
                        if (ProfileLoader.TryLoad())
                        {
                            this.ApplyAcpiConfiguration();
                        }
                        else
                        {
                            ProfileLoader.Reset();
                        }
                    }
                    else
                    {
                        ProfileLoader.Reset();
                    }
                }
                else
                {
                    HardwareAccess.ResetState();
                    ThermalController.ResetState();
                    ProfileLoader.Reset();
                }
            }
        }

        /// <summary>
        /// Controls are enabled in three tiers: thermal controls follow
        /// ThermalController.IsInitialized, ACPI options follow HardwareAccess.DriverReady, and
        /// debugger entries follow ProfileLoader.IsReady.
        /// </summary>
        private void RefreshAcpiState()
        {
            bool b = ThermalController.IsInitialized;
            configIcon.Enabled = b;
            configLabel.Enabled = b;
            controlIcon.Enabled = b;
            clockDownCaption.Enabled = b;
            ClockDownTempLabel.Enabled = b;
            shutdownCaption.Enabled = b;
            ShutdownTempLabel.Enabled = b;
            bool c = HardwareAccess.DriverReady;
            controlLabel.Enabled = c;
            acpiCheckBox.Enabled = c;
            throttleLabel.Enabled = c;
            bool d = ProfileLoader.IsReady;
            debuggerLabel.Enabled = d;
            debuggerIcon.Enabled = d;
            if (d)
            {
                // When a profile is ready, UpdateStatus(true) draws the status, and force makes it
                // redraw even if nothing changed.
                UpdateStatus(true);
                return;
            }
            statusIcon.Visible = false;
            if (ProfileLoader.IsLoadRequested == false)
            {
                StatusLabel.Text = "ACPI Control System is not enabled.";
            }
            else
            {
                StatusLabel.Text = "ACPI Control System is not yet configurated for this system.";
            }
            StatusLabel.ForeColor = Color.DarkGray;
            // The group box is sized to the label plus a 6 px margin; a label at left 10 with
            // width 200 gives width 216.
            statusGroupBox.Width = StatusLabel.Left + StatusLabel.Width + 6;
        }

        /// <summary>
        /// Does nothing unless a profile is ready. The first stage copies stored settings into the
        /// profile, and the second starts polling. Each stage has its own try block, so the error
        /// message names the stage that failed before ForceExit.
        /// </summary>
        private void ApplyAcpiConfiguration()
        {
            if (ProfileLoader.IsReady)
            {
                bool f;
                try
                {
                    f = SettingsStore.GetBool("Driver", "AC97Available", false);
                    // Logging is started or stopped only when its current state differs from the
                    // stored AC97Available setting.
                    if (f)
                    {
                        if (DebuggerWindow.DebugLog.IsLoggingEnabled == false)
                        {
                            DebuggerWindow.DebugLog.StartLogging();
                        }
                    }
                    else if (DebuggerWindow.DebugLog.IsLoggingEnabled)
                    {
                        DebuggerWindow.DebugLog.StopLogging();
                    }
                    // Each device's IsActive is read from settings keyed by manufacturer, product
                    // class and device name, falling back to the device's DefaultEnable.
                    for (int i = 0; i < ProfileLoader.Devices.Length; i++)
                    {
                        ProfileLoader.Devices[i].IsActive = SettingsStore.GetBool("DriverStates", ProfileLoader.ManufacturerName, ProfileLoader.ProductClassName, ProfileLoader.Devices[i].DeviceName, "Enable", ProfileLoader.Devices[i].DefaultEnable);
                        // The comparison ignores case (third argument true). The matching device's
                        // flag is copied into BrightnessControl.IsPolicyEnabled.
                        if (string.Compare(ProfileLoader.Devices[i].DeviceName, "ACPIsystemControl", true) == 0)
                        {
                            ProfileLoader.BrightnessControl.IsPolicyEnabled = ProfileLoader.Devices[i].IsActive;
                        }
                        if (ProfileLoader.Devices[i].HasChildren)
                        {
                            for (int ա = 0; ա < ProfileLoader.Devices[i].Children.Length; ա++)
                            {
                                // Only children with an accessor get a value. It is read through
                                // GetInt with the device path, the child's OwnerName and the
                                // accessor's Count, Offset and Index.
                                if (ProfileLoader.Devices[i].Children[ա].HasAccessor)
                                {
                                    int s;
                                    s = SettingsStore.GetInt("Drivers", ProfileLoader.ManufacturerName, ProfileLoader.ProductClassName, ProfileLoader.Devices[i].DeviceName, ProfileLoader.Devices[i].Children[ա].OwnerName, ProfileLoader.Devices[i].Children[ա].Accessor.Count, ProfileLoader.Devices[i].Children[ա].Accessor.Offset, ProfileLoader.Devices[i].Children[ա].Accessor.Index);
                                    // The value is written through ValueField with a null target
                                    // object.
                                    ProfileLoader.Devices[i].Children[ա].ValueField.SetValue(null, s);
                                }
                            }
                        }
                    }
                }
                catch
                {
                    ShowStaticError("Error on initialisation of the ACPI Control System configuration");
                    this.ForceExit();
                }
                try
                {
                    ProfileLoader.StartPolling();
                }
                catch
                {
                    ShowStaticError("Error on initialisation of the ACPI Control System");
                    this.ForceExit();
                }
            }
        }

        /// <summary>
        /// The in-memory flag is set first, then the hardware layer is torn down or rebuilt, and
        /// only then is the choice saved as "0" or "1".
        /// </summary>
        private void OnClockDownCheckChanged(Object sender, EventArgs e)
        {
            if (clockDownCheckBox.CheckState == CheckState.Unchecked)
            {
                HardwareAccess.CompatibilityMode = false;
                this.ToggleEventHooks(true);
                SettingsStore.SetString("DriverStates", "Disabled", "0");
            }
            else
            {
                HardwareAccess.CompatibilityMode = true;
                this.ToggleEventHooks(false);
                SettingsStore.SetString("DriverStates", "Disabled", "1");
            }
            this.RefreshAcpiState();
        }

        private void OnAcpiCheckChanged(Object sender, EventArgs e)
        {
            if (acpiCheckBox.CheckState == CheckState.Unchecked)
            {
                // When the box is unchecked, ProcessDevices(true) runs while IsLoadRequested is
                // still true, before the flag is cleared and the profile reset.
                ProfileLoader.ProcessDevices(true);
                ProfileLoader.IsLoadRequested = false;
                ProfileLoader.Reset();
                SettingsStore.SetString("Options", "AutoACPIsystemConf", "0");
            }
            else
            {
                ProfileLoader.IsLoadRequested = true;
                // The configuration is applied only when the load succeeds, but the checked choice
                // is saved either way.
                if (ProfileLoader.TryLoad())
                {
                    this.ApplyAcpiConfiguration();
                }
                SettingsStore.SetString("Options", "AutoACPIsystemConf", "1");
            }
            this.RefreshAcpiState();
        }

        private void OnDebuggerLabelClick(Object sender, EventArgs e)
        {
            OpenDebugger();
        }

        private void OnDebuggerIconClick(Object sender, EventArgs e)
        {
            OpenDebugger();
        }

        /// <summary>
        /// The debugger window is modal. After it closes, it is disposed, the field is cleared and
        /// DebuggerWindow.KeepRunning is set to false.
        /// </summary>
        private void OpenDebugger()
        {
            this.DebuggerDialog = new DebuggerWindow();
            this.DebuggerDialog.ShowDialog();
            this.DebuggerDialog.Dispose();
            this.DebuggerDialog = null;
            DebuggerWindow.KeepRunning = false;
        }

        private void OnClockDownTempClick(Object sender, EventArgs e)
        {
            // The prompt edits a copy. The threshold, the stored setting, the label and the alert
            // change only when PromptTemperature returns true; otherwise the old value stays.
            byte c = ThermalController.ReservedFlagA;
            bool b = this.PromptTemperature(ref c, "CPU temperature warning", 80, 105);
            if (b)
            {
                ThermalController.ReservedFlagA = c;
                SettingsStore.SetByte("CPUTemperature", "CPUTempClockDown", c);
                ClockDownTempLabel.Text = TrayIconOptions.FormatTemperature(c);
                // After a new threshold is saved, CpuTemperatureMonitor.ArmAlert is called again.
                CpuTemperatureMonitor.ArmAlert();
            }
        }

        private void OnShutdownTempClick(Object sender, EventArgs e)
        {
            byte c = ThermalController.ReservedFlagB;
            bool b = this.PromptTemperature(ref c, "CPU temperature shutdown", 95, 110);
            if (b)
            {
                ThermalController.ReservedFlagB = c;
                SettingsStore.SetByte("CPUTemperature", "CPUTempShutDown", c);
                ShutdownTempLabel.Text = TrayIconOptions.FormatTemperature(c);
                CpuTemperatureMonitor.ArmAlert();
            }
        }

        private void OnConfigIconClick(Object sender, EventArgs e)
        {
            OpenConfiguration();
        }

        private void OnConfigLabelClick(Object sender, EventArgs e)
        {
            OpenConfiguration();
        }

        /// <summary>
        /// The dialog is modal and owned by this form. ReapplyWorkingSet runs after it is disposed.
        /// </summary>
        private void OpenConfiguration()
        {
            ThermalConfigDialog f = new ThermalConfigDialog();
            f.ShowDialog(this);
            f.Dispose();
            ReapplyWorkingSet();
        }

        /// <summary>
        /// The body runs only when force is true or when IsUpdatePending differs from the value
        /// stored on the last pass. This stops repeated calls from reloading bitmaps and showing
        /// balloons again.
        /// </summary>
        public void UpdateStatus(bool force)
        {
            if (ۄ != ProfileLoader.IsUpdatePending || force)
            {
                ۄ = ProfileLoader.IsUpdatePending;

                // When no profile load is requested, the icon is hidden and the same grey text and
                // width rule as RefreshAcpiState are used.
                if (ProfileLoader.IsLoadRequested == false)
                {
                    statusIcon.Visible = false;
                    StatusLabel.Text = "ACPI Control System is not enabled.";
                    StatusLabel.ForeColor = Color.DarkGray;
                    statusGroupBox.Width = StatusLabel.Left + StatusLabel.Width + 6;
                    return;
                }
                statusIcon.Visible = true;
                if (ProfileLoader.IsUpdatePending == false)
                {
                    if (DebuggerWindow.DebugLog.IsLoggingEnabled)
                    {
                        StatusLabel.Text = "ACPI Control System debug Log is not enabled.";
                        StatusLabel.ForeColor = Color.Orange;
                        // The resource name comes from Literals.StringUnpacker rather than a plain
                        // string.
                        statusIcon.Image = new Bitmap(ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 805362526)));
                        AlertService.ShowBalloon(this.Text, "ACPI Control System Debugger is enabled. The debugger slows down the system. Use the debugger only if necessary.", Interop.ShellMethods.BalloonIcon.Warning, 10000u);
                    }
                    else
                    {
                        StatusLabel.Text = "ACPI Control System Debugger is not enabled.";
                        StatusLabel.ForeColor = Color.FromArgb(128, 128, 255);
                        statusIcon.Image = new Bitmap(ResourceType, "bi_3");
                    }
                }
                else
                {
                    StatusLabel.Text = "ACPI Control System Debugger is enabled. The debugger slows down the system. Use the debugger only if necessary.";
                    StatusLabel.ForeColor = Color.Coral;
                    statusIcon.Image = new Bitmap(ResourceType, "bi_5");
                    // uint.MaxValue is passed as the balloon's time value, while the branch above
                    // passes 10000u.
                    AlertService.ShowBalloon(this.Text, "ACPI Control System Debugger is enabled. The debugger slows down the system. Use the debugger only if necessary.", Interop.ShellMethods.BalloonIcon.None, uint.MaxValue);
                }
                // The icon sits 6 px right of the label, and the box width adds the label's left
                // offset as a right margin. For example, label left 10 and width 200 with a 16 px
                // icon give icon left 216 and box width 242.
                statusIcon.Left = StatusLabel.Left + StatusLabel.Width + 6;
                statusGroupBox.Width = statusIcon.Left + statusIcon.Width + StatusLabel.Left;
            }
        }
    }
}
