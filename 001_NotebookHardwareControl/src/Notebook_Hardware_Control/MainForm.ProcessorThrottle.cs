/*
 * Manages processor throttling and clock modulation for the main form. Stored settings, per-scheme
 * registry values and the loaded processor power policy are reconciled into the shared PowerPolicy
 * fields, and those fields drive the AC and DC speed combo boxes. UpdateThrottleState is the
 * central step: it reloads the policy, handles a change of active power scheme, and applies the
 * value for whichever power source is current. InitializePowerSettings must run before the combo
 * handlers fire, because it seeds the values they fall back to.
 */
using System;
using System.Text;
using System.Windows.Forms;
using Interop;
using Microsoft.Win32;
namespace Notebook_Hardware_Control
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Restores the saved AC and DC modulation steps. If SetModulationStep rejects a stored
        /// step, the setting is reset to 0 and step 0 is applied, so a bad stored value is not
        /// retried on the next start.
        /// </summary>
        private void LoadClockModulation()
        {
            byte LastModulation = SettingsStore.GetByte("ProcessorPolicy", "ClockModulationAC", 0, 0, 7);
            if (!PerfStateHelper.SetModulationStep(LastModulation, true))
            {
                SettingsStore.SetByte("ProcessorPolicy", "ClockModulationAC", 0);
                PerfStateHelper.SetModulationStep(0, true);
            }
            LastModulation = SettingsStore.GetByte("ProcessorPolicy", "ClockModulationDC", 0, 0, 7);
            if (!PerfStateHelper.SetModulationStep(LastModulation, false))
            {
                SettingsStore.SetByte("ProcessorPolicy", "ClockModulationDC", 0);
                PerfStateHelper.SetModulationStep(0, false);
            }
            // The modulation is shown as a percentage, so an AcModulation of 0.5 is displayed as
            // "50%".
            AcThrottleLabel.Text = (PerfStateHelper.AcModulation * 100f).ToString() + "%";
            DcThrottleLabel.Text = (PerfStateHelper.DcModulation * 100f).ToString() + "%";
            ConfigureSelectorAppearance();
            AcThrottleLabel.Click += new EventHandler(OnAcModulationClick);
            DcThrottleLabel.Click += new EventHandler(OnDcModulationClick);
        }
        /// <summary>
        /// Throttle is scratch space shared by every read below. A failed read can still leave a
        /// value in it, so it is used only in the success branches.
        /// </summary>
        private void InitializePowerSettings()
        {
            byte Throttle = 0;
            // The policy must be loaded first, because the fallbacks below copy DynamicThrottle
            // from it.
            if (PowerPolicy.Succeeded)
            {
                PowerPolicy.LoadProcessorPolicy(true);
            }
            if (TryParseThrottleSetting("ProcessorThrottleAC", ref Throttle))
            {
                PowerPolicy.AcPolicyValue = Throttle;
            }
            else
            {
                // If the stored setting is missing or invalid, the scheme's own DynamicThrottle is
                // used and written back, so the next start reads a valid value.
                PowerPolicy.AcPolicyValue = PowerPolicy.processorPolicy.ProcessorPolicyAc.DynamicThrottle;
                SettingsStore.SetByte("ProcessorPolicy", "ProcessorThrottleAC", PowerPolicy.AcPolicyValue);
            }
            if (TryParseThrottleSetting("ProcessorThrottleDC", ref Throttle))
            {
                PowerPolicy.DcPolicyValue = Throttle;
            }
            else
            {
                PowerPolicy.DcPolicyValue = PowerPolicy.processorPolicy.ProcessorPolicyDc.DynamicThrottle;
                SettingsStore.SetByte("ProcessorPolicy", "ProcessorThrottleDC", PowerPolicy.DcPolicyValue);
            }
            if (PowerPolicy.Succeeded)
            {
                PowerPolicy.Enabled = SettingsStore.GetBool("ProcessorPolicy", "PowerSchemeChangeEnable", false);
                if (PowerPolicy.Enabled)
                {
                    ComboBox_TurboMode.Enabled = true;
                    PowerSchemeCheckBox.CheckState = CheckState.Checked;
                }
                else
                {
                    ComboBox_TurboMode.Enabled = false;
                    PowerSchemeCheckBox.CheckState = CheckState.Unchecked;
                }
                // MaxSchemeIndex defaults to the active scheme. When it later differs from
                // ActiveSchemeHandle, UpdateThrottleState treats this as a scheme change.
                PowerPolicy.MaxSchemeIndex = SettingsStore.GetUInt("ProcessorPolicy", "DefPowerSchemeNumber", PowerPolicy.ActiveSchemeHandle);
                if (PowerPolicy.Enabled)
                {
                    LoadPowerSchemes(PowerPolicy.MaxSchemeIndex);
                }
                else
                {
                    LoadPowerSchemes(PowerPolicy.ActiveSchemeHandle);
                }
            }
            // Per-scheme values are accepted only in the range 0 to 3. Otherwise the policy value
            // seeds both the field and the registry.
            if (TryReadThrottleFromRegistry(ل, 3, ref Throttle))
            {
                PowerPolicy.AcThrottleSetting = Throttle;
            }
            else
            {
                PowerPolicy.AcThrottleSetting = PowerPolicy.AcPolicyValue;
                WriteThrottleToRegistry(ل, PowerPolicy.AcPolicyValue);
            }
            if (TryReadThrottleFromRegistry(م, 3, ref Throttle))
            {
                PowerPolicy.DcThrottleSetting = Throttle;
            }
            else
            {
                PowerPolicy.DcThrottleSetting = PowerPolicy.DcPolicyValue;
                WriteThrottleToRegistry(م, PowerPolicy.DcPolicyValue);
            }
            // Applies the resolved policy immediately. The combo boxes are set afterwards so they
            // show the values now in effect.
            UpdateThrottleState(true);
            acSpeedCombo.SelectedIndex = PowerPolicy.AcPolicyValue;
            dcSpeedCombo.SelectedIndex = PowerPolicy.DcPolicyValue;
            // Each handler is removed before it is added, so each combo keeps a single
            // subscription.
            acSpeedCombo.SelectedIndexChanged -= new EventHandler(OnAcThrottleChanged);
            dcSpeedCombo.SelectedIndexChanged -= new EventHandler(OnDcThrottleChanged);
            acSpeedCombo.SelectedIndexChanged += new EventHandler(OnAcThrottleChanged);
            dcSpeedCombo.SelectedIndexChanged += new EventHandler(OnDcThrottleChanged);
            if (PowerPolicy.Succeeded)
            {
                PowerSchemeCheckBox.CheckedChanged += new EventHandler(OnSchemeToggleChanged);
                if (PowerPolicy.Enabled)
                {
                    ComboBox_TurboMode.SelectedIndexChanged += new EventHandler(OnPowerSchemeSelected);
                }
            }
        }
        /// <summary>
        /// Returns true only for a stored string that converts to a byte below 4. For example, "2"
        /// gives true with throttle 2, "7" gives false with throttle still set to 7, and "" gives
        /// false at once. "abc" or "300" throw inside Convert.ToByte and give false. The loop body
        /// runs once: it either returns or breaks.
        /// </summary>
        private bool TryParseThrottleSetting(string valueName, ref byte throttle)
        {
            bool Read = false;
            string throttleValue = SettingsStore.GetString("ProcessorPolicy", valueName, "");
            while (true)
            {
                if (throttleValue != "")
                {
                    try
                    {
                        throttle = Convert.ToByte(throttleValue);
                        if (throttle < 4)
                        {
                            Read = true;
                        }
                        else
                        {
                            Read = false;
                        }
                    }
                    catch
                    {
                        Read = false;
                    }
                    break;
                }
                return false;
            }
            return Read;
        }
        /// <summary>
        /// Reads a string value from the key for the current ActiveSchemeHandle, creating the key
        /// if it is absent. A missing value reads as "", which makes Convert.ToByte throw, so the
        /// result is false. A value above def also fails, and every call here passes 3. The ref
        /// target is overwritten even when false is returned.
        /// </summary>
        private bool TryReadThrottleFromRegistry(string valueName, byte def, ref byte value)
        {
            bool Get = false;
            try
            {
                string val = Registry.CurrentUser.CreateSubKey("Control Panel\\PowerCfg\\DefaultProcessorThrottle\\" + PowerPolicy.ActiveSchemeHandle.ToString()).GetValue(valueName, "").ToString();
                value = Convert.ToByte(val);
                if (value > def)
                {
                    Get = false;
                }
                else
                {
                    Get = true;
                }
            }
            catch
            {
                Get = false;
            }
            return Get;
        }
        /// <summary>
        /// Values are stored as strings so TryReadThrottleFromRegistry can parse them back. They go
        /// under whichever scheme ActiveSchemeHandle names at the time of the call, and any failure
        /// is ignored.
        /// </summary>
        private void WriteThrottleToRegistry(string valueName, byte value)
        {
            try
            {
                RegistryKey CurrentUserKey = Registry.CurrentUser.CreateSubKey("Control Panel\\PowerCfg\\DefaultProcessorThrottle\\" + PowerPolicy.ActiveSchemeHandle.ToString());
                CurrentUserKey.SetValue(valueName, value.ToString());
            }
            catch
            {
            }
        }
        /// <summary>
        /// A selection of 4 or more is rejected by restoring AcThrottleSetting. That assignment
        /// raises this event again. A valid pick updates the power status, applies the policy, and
        /// only then persists the value.
        /// </summary>
        private void OnAcThrottleChanged(object sender, EventArgs e)
        {
            if (acSpeedCombo.SelectedIndex < 4)
            {
                PowerPolicy.AcPolicyValue = (byte)acSpeedCombo.SelectedIndex;
                Configuration.UpdatePowerStatus();
                UpdateThrottleState(true);
                SettingsStore.SetByte("ProcessorPolicy", "ProcessorThrottleAC", PowerPolicy.AcPolicyValue);
            }
            else
            {
                acSpeedCombo.SelectedIndex = PowerPolicy.AcThrottleSetting;
            }
        }
        /// <summary>
        /// Mirrors OnAcThrottleChanged for the battery side, falling back to DcThrottleSetting.
        /// </summary>
        private void OnDcThrottleChanged(object sender, EventArgs e)
        {
            if (dcSpeedCombo.SelectedIndex < 4)
            {
                PowerPolicy.DcPolicyValue = (byte)dcSpeedCombo.SelectedIndex;
                Configuration.UpdatePowerStatus();
                UpdateThrottleState(true);
                SettingsStore.SetByte("ProcessorPolicy", "ProcessorThrottleDC", PowerPolicy.DcPolicyValue);
            }
            else
            {
                dcSpeedCombo.SelectedIndex = PowerPolicy.DcThrottleSetting;
            }
        }
        private void OnThrottleLevel0Click(object sender, EventArgs e)
        {
            ApplyThrottlePreset(0);
        }
        private void OnThrottleLevel1Click(object sender, EventArgs e)
        {
            ApplyThrottlePreset(1);
        }
        private void OnThrottleLevel2Click(object sender, EventArgs e)
        {
            ApplyThrottlePreset(2);
        }
        private void OnThrottleLevel3Click(object sender, EventArgs e)
        {
            ApplyThrottlePreset(3);
        }
        /// <summary>
        /// With no selection, the speed is applied directly. A different selection goes through the
        /// combo's SelectedIndexChanged handler. Picking the level already selected re-applies the
        /// stored policy value.
        /// </summary>
        private void ApplyThrottlePreset(int throttle)
        {
            // UpdatePowerStatus runs first so that OnAcPower reflects the current power source
            // before the AC or DC path is chosen.
            Configuration.UpdatePowerStatus();
            if (BatteryMonitor.OnAcPower)
            {
                if (acSpeedCombo.SelectedIndex == -1)
                {
                    ApplyCpuSpeed((byte)throttle, true);
                }
                else if (acSpeedCombo.SelectedIndex != throttle)
                {
                    acSpeedCombo.SelectedIndex = throttle;
                }
                else
                {
                    ApplyPolicyState(PowerPolicy.AcPolicyValue, true);
                }
            }
            else
            {
                if (acSpeedCombo.SelectedIndex == -1)
                {
                    ApplyCpuSpeed((byte)throttle, false);
                }
                else if (dcSpeedCombo.SelectedIndex != throttle)
                {
                    dcSpeedCombo.SelectedIndex = throttle;
                }
                else
                {
                    ApplyPolicyState(PowerPolicy.DcPolicyValue, true);
                }
            }
        }
        /// <summary>
        /// With apply set to false, the policy is written only when it is out of step with the
        /// stored values. The final block always pushes the current source's value through
        /// ApplyPolicyState.
        /// </summary>
        private void UpdateThrottleState(bool apply)
        {
            bool ShowNotice = false;
            if (PowerPolicy.Succeeded)
            {
                PowerPolicy.LoadProcessorPolicy(true);
                // Same scheme as the stored default. When apply is false, the policy is applied
                // only if the stored AC or DC value differs from the loaded DynamicThrottle. If
                // ShouldSwitch is set, it is also required that the current source's
                // DynamicThrottle is nonzero.
                if (PowerPolicy.MaxSchemeIndex == PowerPolicy.ActiveSchemeHandle)
                {
                    if (apply)
                    {
                        PowerPolicy.ApplyProcessorPolicy(true);
                    }
                    else if (PowerPolicy.AcPolicyValue != PowerPolicy.processorPolicy.ProcessorPolicyAc.DynamicThrottle
                        || PowerPolicy.DcPolicyValue != PowerPolicy.processorPolicy.ProcessorPolicyDc.DynamicThrottle)
                    {
                        if (!CpuPowerController.ShouldSwitch)
                        {
                            PowerPolicy.ApplyProcessorPolicy(true);
                        }
                        else if (BatteryMonitor.OnAcPower
                            ? PowerPolicy.processorPolicy.ProcessorPolicyAc.DynamicThrottle != 0
                            : PowerPolicy.processorPolicy.ProcessorPolicyDc.DynamicThrottle != 0)
                        {
                            PowerPolicy.ApplyProcessorPolicy(true);
                        }
                    }
                }
                else
                {
                    // The active scheme no longer matches MaxSchemeIndex, and scheme changes are
                    // enabled. ActiveSchemeHandle is pointed at MaxSchemeIndex so the registry
                    // reads and writes below use that scheme's key.
                    if (PowerPolicy.Enabled)
                    {
                        uint PreviousScheme = PowerPolicy.ActiveSchemeHandle;
                        PowerPolicy.ActiveSchemeHandle = PowerPolicy.MaxSchemeIndex;
                        bool AcStored = TryReadThrottleFromRegistry(ل, 3, ref PowerPolicy.AcThrottleSetting);
                        bool DcStored = TryReadThrottleFromRegistry(م, 3, ref PowerPolicy.DcThrottleSetting);
                        // If either stored value is missing or above 3, both are seeded from
                        // MaxSchemeIndex's policy. The previously loaded policy struct is then put
                        // back, so later steps still work on it.
                        if (!AcStored || !DcStored)
                        {
                            NativePowerApi.ProcessorPowerPolicy SavedPolicy = PowerPolicy.processorPolicy;
                            PowerPolicy.ReadProcessorPolicy(PowerPolicy.MaxSchemeIndex, ref PowerPolicy.processorPolicy);
                            PowerPolicy.AcThrottleSetting = PowerPolicy.processorPolicy.ProcessorPolicyAc.DynamicThrottle;
                            WriteThrottleToRegistry(ل, PowerPolicy.AcThrottleSetting);
                            PowerPolicy.DcThrottleSetting = PowerPolicy.processorPolicy.ProcessorPolicyDc.DynamicThrottle;
                            WriteThrottleToRegistry(م, PowerPolicy.DcThrottleSetting);
                            PowerPolicy.processorPolicy = SavedPolicy;
                        }
                        // With ShouldSwitch set, a DynamicThrottle of 0 for the current source
                        // becomes 3 before the policy is written to the scheme that was active on
                        // entry.
                        if (CpuPowerController.ShouldSwitch)
                        {
                            if (BatteryMonitor.OnAcPower)
                            {
                                if (PowerPolicy.processorPolicy.ProcessorPolicyAc.DynamicThrottle == 0)
                                {
                                    PowerPolicy.processorPolicy.ProcessorPolicyAc.DynamicThrottle = 3;
                                }
                            }
                            else if (PowerPolicy.processorPolicy.ProcessorPolicyDc.DynamicThrottle == 0)
                            {
                                PowerPolicy.processorPolicy.ProcessorPolicyDc.DynamicThrottle = 3;
                            }
                            PowerPolicy.WriteProcessorPolicy(PreviousScheme, ref PowerPolicy.processorPolicy);
                        }
                        PowerPolicy.ApplyProcessorPolicy(false);
                    }
                    else
                    {
                        // Scheme changes are disabled, so the newly active scheme becomes the
                        // default. When ShouldSwitch is set, the old default's current-source
                        // DynamicThrottle is raised from 0 to 3 if the read succeeds. The active
                        // scheme's policy is then reread into processorPolicy.
                        if (CpuPowerController.ShouldSwitch)
                        {
                            if (PowerPolicy.ReadProcessorPolicy(PowerPolicy.MaxSchemeIndex, ref PowerPolicy.processorPolicy))
                            {
                                if (BatteryMonitor.OnAcPower)
                                {
                                    if (PowerPolicy.processorPolicy.ProcessorPolicyAc.DynamicThrottle == 0)
                                    {
                                        PowerPolicy.processorPolicy.ProcessorPolicyAc.DynamicThrottle = 3;
                                    }
                                }
                                else if (PowerPolicy.processorPolicy.ProcessorPolicyDc.DynamicThrottle == 0)
                                {
                                    PowerPolicy.processorPolicy.ProcessorPolicyDc.DynamicThrottle = 3;
                                }
                                PowerPolicy.WriteProcessorPolicy(PowerPolicy.MaxSchemeIndex, ref PowerPolicy.processorPolicy);
                            }
                            PowerPolicy.ReadProcessorPolicy(PowerPolicy.ActiveSchemeHandle, ref PowerPolicy.processorPolicy);
                        }
                        PowerPolicy.MaxSchemeIndex = PowerPolicy.ActiveSchemeHandle;
                        SettingsStore.SetUInt("ProcessorPolicy", "DefPowerSchemeNumber", PowerPolicy.ActiveSchemeHandle);
                        // The new scheme's DynamicThrottle values become the stored AC and DC
                        // settings.
                        PowerPolicy.AcPolicyValue = PowerPolicy.processorPolicy.ProcessorPolicyAc.DynamicThrottle;
                        PowerPolicy.DcPolicyValue = PowerPolicy.processorPolicy.ProcessorPolicyDc.DynamicThrottle;
                        SettingsStore.SetByte("ProcessorPolicy", "ProcessorThrottleAC", PowerPolicy.AcPolicyValue);
                        SettingsStore.SetByte("ProcessorPolicy", "ProcessorThrottleDC", PowerPolicy.DcPolicyValue);
                        // The new scheme has no valid per-scheme value, so the policy value seeds
                        // it. This also triggers the balloon notice.
                        if (!TryReadThrottleFromRegistry(ل, 3, ref PowerPolicy.AcThrottleSetting))
                        {
                            ShowNotice = true;
                            PowerPolicy.AcThrottleSetting = PowerPolicy.AcPolicyValue;
                            WriteThrottleToRegistry(ل, PowerPolicy.AcPolicyValue);
                        }
                        if (!TryReadThrottleFromRegistry(م, 3, ref PowerPolicy.DcThrottleSetting))
                        {
                            ShowNotice = true;
                            PowerPolicy.DcThrottleSetting = PowerPolicy.DcPolicyValue;
                            WriteThrottleToRegistry(م, PowerPolicy.DcPolicyValue);
                        }
                        LoadPowerSchemes(PowerPolicy.ActiveSchemeHandle);
                        PowerPolicy.ApplyProcessorPolicy(true);
                    }
                    // Handlers are detached while the combos are refreshed. Otherwise
                    // OnAcThrottleChanged and OnDcThrottleChanged would run UpdateThrottleState
                    // again and re-persist the values.
                    acSpeedCombo.SelectedIndexChanged -= new EventHandler(OnAcThrottleChanged);
                    dcSpeedCombo.SelectedIndexChanged -= new EventHandler(OnDcThrottleChanged);
                    acSpeedCombo.SelectedIndex = PowerPolicy.AcPolicyValue;
                    dcSpeedCombo.SelectedIndex = PowerPolicy.DcPolicyValue;
                    acSpeedCombo.SelectedIndexChanged += new EventHandler(OnAcThrottleChanged);
                    dcSpeedCombo.SelectedIndexChanged += new EventHandler(OnDcThrottleChanged);
                    if (ShowNotice)
                    {
                        AlertService.ShowBalloon(this.Text, "New active power profile detected!\nDefault CPU speed of the new profile has been loaded.\nActive profile: " + ComboBox_TurboMode.Text, ShellMethods.BalloonIcon.Info, uint.MaxValue);
                    }
                }
            }
            else
            {
                CpuPowerController.CheckAcSwitch();
            }
            if (BatteryMonitor.OnAcPower)
            {
                ApplyPolicyState(PowerPolicy.AcPolicyValue, apply);
                // clockModulationState remembers the last source, 1 for AC and 2 for DC, so ࡴ and
                // ࡳ have their visibility swapped only when the source changes.
                if (clockModulationState != 1)
                {
                    clockModulationState = 1;
                    ࡴ.Visible = true;
                    ࡳ.Visible = false;
                }
            }
            else
            {
                ApplyPolicyState(PowerPolicy.DcPolicyValue, apply);
                if (clockModulationState != 2)
                {
                    clockModulationState = 2;
                    ࡴ.Visible = false;
                    ࡳ.Visible = true;
                }
            }
        }
    }
}
