/*
 * Applies per-core voltage and multiplier choices from the form, switches the per-core controls
 * when a custom multiplier mode is toggled, picks a CPU performance state from power source,
 * policy and load, and fills the disk page. ApplyAllSettings walks the core checkboxes in order.
 * OnCustomMultiplierChanged pairs DisableAllControls or EnableAllControls with a stored flag and
 * calls ApplyPerformanceState when the mode is turned off. LoadDiskList fills diskCombo through
 * LoadDiskDetails, which reconciles each drive's stored HDControl values with the drive's current
 * state. UpdateDiskControls and UpdateDiskTooltip then show the selected drive, and
 * OnDiskSelectionChanged repeats those two on later selection changes.
 */
using System;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Tries each checked core from 0 to 7 in turn, passing its combo positions to
        /// ConfigureCoreAndStart, and leaves the whole method at the first core after which ۏ is
        /// still true. The outer loop makes up to eight such passes, and ۑ counts down from 8 by
        /// one per completed pass. It reaches 0 only if all eight passes finish.
        /// </summary>
        private void ApplyAllSettings(object sender, EventArgs e)
        {
            // applyingAll is set before any core is tried and is not reset here, so it stays true even when
            // the method returns early.
            applyingAll = true;
            ۑ = 8;

            for (int index = 0; index < 8; index++)
            {
                if (Core0Enabled.CheckState == CheckState.Checked)
                {
                    ۏ = true;
                    // SelectedIndex is cast to byte, so the position in the combo box is passed as
                    // the voltage and multiplier code. An index of -1 (nothing selected) would
                    // become 255.
                    ConfigureCoreAndStart(0, (byte)Core0Voltage.SelectedIndex, (byte)Core0Multiplier.SelectedIndex);
                    // ۏ is set true just before the call, so the method moves on to the next core
                    // only if ۏ is false once the call returns. The same check follows each of the
                    // eight cores.
                    if (ۏ) return;
                }
                if (Core1Enabled.CheckState == CheckState.Checked)
                {
                    ۏ = true;
                    ConfigureCoreAndStart(1, (byte)Core1Voltage.SelectedIndex, (byte)Core1Multiplier.SelectedIndex);
                    if (ۏ) return;
                }
                if (Core2Enabled.CheckState == CheckState.Checked)
                {
                    ۏ = true;
                    ConfigureCoreAndStart(2, (byte)Core2Voltage.SelectedIndex, (byte)Core2Multiplier.SelectedIndex);
                    if (ۏ) return;
                }
                if (Core3Enabled.CheckState == CheckState.Checked)
                {
                    ۏ = true;
                    ConfigureCoreAndStart(3, (byte)Core3Voltage.SelectedIndex, (byte)Core3Multiplier.SelectedIndex);
                    if (ۏ) return;
                }
                if (Core4Enabled.CheckState == CheckState.Checked)
                {
                    ۏ = true;
                    ConfigureCoreAndStart(4, (byte)Core4Voltage.SelectedIndex, (byte)Core4Multiplier.SelectedIndex);
                    if (ۏ) return;
                }
                if (Core5Enabled.CheckState == CheckState.Checked)
                {
                    ۏ = true;
                    ConfigureCoreAndStart(5, (byte)Core5Voltage.SelectedIndex, (byte)Core5Multiplier.SelectedIndex);
                    if (ۏ) return;
                }
                if (Core6Enabled.CheckState == CheckState.Checked)
                {
                    ۏ = true;
                    ConfigureCoreAndStart(6, (byte)Core6Voltage.SelectedIndex, (byte)Core6Multiplier.SelectedIndex);
                    if (ۏ) return;
                }
                if (Core7Enabled.CheckState == CheckState.Checked)
                {
                    ۏ = true;
                    ConfigureCoreAndStart(7, (byte)Core7Voltage.SelectedIndex, (byte)Core7Multiplier.SelectedIndex);
                    if (ۏ) return;
                }
                ۑ--;
            }
        }


        /// <summary>
        /// The checked state is stored as "1" or "0" under CPUVoltage/CustomMultiplier, and CpuControl.CustomMultiplier
        /// mirrors it in memory.
        /// </summary>
        private void OnCustomMultiplierChanged(object sender, EventArgs e)
        {
            // Checking disables the controls of cores 1 to 7 and stores "1". Unchecking re-enables
            // them, stores "0", and then reapplies a performance state at once through
            // ApplyPerformanceState.
            if (CustomMultiplierCheckBox.CheckState == CheckState.Checked)
            {
                CpuControl.CustomMultiplier = true;
                DisableAllControls();
                SettingsStore.SetString("CPUVoltage", "CustomMultiplier", "1");
            }
            else
            {
                CpuControl.CustomMultiplier = false;
                EnableAllControls();
                SettingsStore.SetString("CPUVoltage", "CustomMultiplier", "0");
                ApplyPerformanceState();
            }
        }
        /// <summary>
        /// Turns off the multiplier, voltage and enable controls of cores 1 to 7; the core 0
        /// controls are not touched, so they stay usable while the custom multiplier mode is on.
        /// </summary>
        private void DisableAllControls()
        {
            Core1Multiplier.Enabled = false;
            Core1Voltage.Enabled = false;
            Core1Enabled.Enabled = false;
            Core2Multiplier.Enabled = false;
            Core2Voltage.Enabled = false;
            Core2Enabled.Enabled = false;
            Core3Multiplier.Enabled = false;
            Core3Voltage.Enabled = false;
            Core3Enabled.Enabled = false;
            Core4Multiplier.Enabled = false;
            Core4Voltage.Enabled = false;
            Core4Enabled.Enabled = false;
            Core5Multiplier.Enabled = false;
            Core5Voltage.Enabled = false;
            Core5Enabled.Enabled = false;
            Core6Multiplier.Enabled = false;
            Core6Voltage.Enabled = false;
            Core6Enabled.Enabled = false;
            Core7Multiplier.Enabled = false;
            Core7Voltage.Enabled = false;
            Core7Enabled.Enabled = false;
        }

        /// <summary>
        /// Undoes DisableAllControls for cores 1 to 7. Each core's checkbox is always re-enabled,
        /// but its multiplier and voltage combos are enabled only when that checkbox is checked.
        /// They are never set to false here, so an unchecked core keeps whatever Enabled state its
        /// combos already had.
        /// </summary>
        private void EnableAllControls()
        {
            if (Core1Enabled.CheckState == CheckState.Checked)
            {
                Core1Multiplier.Enabled = true;
                Core1Voltage.Enabled = true;
            }
            Core1Enabled.Enabled = true;
            if (Core2Enabled.CheckState == CheckState.Checked)
            {
                Core2Multiplier.Enabled = true;
                Core2Voltage.Enabled = true;
            }
            Core2Enabled.Enabled = true;
            if (Core3Enabled.CheckState == CheckState.Checked)
            {
                Core3Multiplier.Enabled = true;
                Core3Voltage.Enabled = true;
            }
            Core3Enabled.Enabled = true;
            if (Core4Enabled.CheckState == CheckState.Checked)
            {
                Core4Multiplier.Enabled = true;
                Core4Voltage.Enabled = true;
            }
            Core4Enabled.Enabled = true;
            if (Core5Enabled.CheckState == CheckState.Checked)
            {
                Core5Multiplier.Enabled = true;
                Core5Voltage.Enabled = true;
            }
            Core5Enabled.Enabled = true;
            if (Core6Enabled.CheckState == CheckState.Checked)
            {
                Core6Multiplier.Enabled = true;
                Core6Voltage.Enabled = true;
            }
            Core6Enabled.Enabled = true;
            if (Core7Enabled.CheckState == CheckState.Checked)
            {
                Core7Multiplier.Enabled = true;
                Core7Voltage.Enabled = true;
            }
            Core7Enabled.Enabled = true;
        }
        /// <summary>
        /// Only OS versions below 3 pick a performance state here, and only when CpuControl.Family is nonzero.
        /// Versions 3 and up hand the choice to the saved power plan settings.
        /// </summary>
        private void ApplyPerformanceState()
        {
            // The version is compared as an int, so any enum value below 3 takes the direct driver
            // path instead of the power plan path.
            if ((int)OsDetector.CurrentOsVersion < 3)
            {
                // With Family equal to 0 nothing is set: the method returns without calling the
                // driver or the power plan manager.
                if (CpuControl.Family != 0)
                {
                    // The true branch reads the AC policy and the false branch reads the DC
                    // policy. Policy 0 always picks the (MaxVoltage, MaxMultiplier) pair, policy 3 chooses by load, and
                    // any other value picks (MinVoltage, MinMultiplier).
                    if (BatteryMonitor.OnAcPower)
                    {
                        if (PowerPolicy.AcPolicyValue == 0)
                        {
                            CpuMonitor.Driver.setTargetPerformanceState(CpuControl.MaxVoltage, CpuControl.MaxMultiplier);
                        }
                        else
                        {
                            if (PowerPolicy.AcPolicyValue == 3)
                            {
                                CpuLoad = GetCpuLoad();
                                // With policy 3, a load under the ج threshold picks (MinVoltage, MinMultiplier) and a
                                // load at or above it picks (MaxVoltage, MaxMultiplier). The load is sampled once per
                                // call, so the state changes only when this method runs again.
                                if (CpuLoad < ج)
                                    CpuMonitor.Driver.setTargetPerformanceState(CpuControl.MinVoltage, CpuControl.MinMultiplier);
                                else
                                    CpuMonitor.Driver.setTargetPerformanceState(CpuControl.MaxVoltage, CpuControl.MaxMultiplier);
                            }
                            else
                            {
                                CpuMonitor.Driver.setTargetPerformanceState(CpuControl.MinVoltage, CpuControl.MinMultiplier);
                            }
                        }
                    }
                    else
                    {
                        if (PowerPolicy.DcPolicyValue == 0)
                        {
                            CpuMonitor.Driver.setTargetPerformanceState(CpuControl.MaxVoltage, CpuControl.MaxMultiplier);
                        }
                        else
                        {
                            // Same threshold rule as the AC branch, read against the DC policy;
                            // for example, with DcPolicyValue 3 and a load exactly equal to ج, the
                            // max pair is chosen.
                            if (PowerPolicy.DcPolicyValue == 3)
                            {
                                CpuLoad = GetCpuLoad();
                                if (CpuLoad < ج)
                                    CpuMonitor.Driver.setTargetPerformanceState(CpuControl.MinVoltage, CpuControl.MinMultiplier);
                                else
                                    CpuMonitor.Driver.setTargetPerformanceState(CpuControl.MaxVoltage, CpuControl.MaxMultiplier);
                            }
                            else
                            {
                                CpuMonitor.Driver.setTargetPerformanceState(CpuControl.MinVoltage, CpuControl.MinMultiplier);
                            }
                        }
                    }
                }
            }
            else
            {
                // Reached for every OS version of 3 or more, whatever CpuControl.Family holds.
                PowerPlanManager.RestorePlanSettings();
            }
        }

        /// <summary>
        /// Drives are scanned only while Initialized is false, so later calls rebuild the list and
        /// controls from the earlier scan.
        /// </summary>
        private void LoadDiskList()
        {
            int index;
            if (!Initialized)
            {
                DiskPower.ScanDrives();
            }

            if (DiskPowerControl.IsAvailable)
            {
                // Each LoadDiskDetails call appends exactly one entry, so after clearing, combo
                // position i matches Drives[i], which OnDiskSelectionChanged relies on.
                diskCombo.Items.Clear();
                index = 0;
                while (index < DiskPowerControl.Drives.Length)
                {
                    LoadDiskDetails(index);
                    checked { ++index; }
                }
                // Index 0 is selected and shown before the handler is attached, so this first
                // selection does not go through OnDiskSelectionChanged. Setting index 0 needs at
                // least one entry in Drives.
                diskCombo.SelectedIndex = 0;
                UpdateDiskTooltip(0);
                UpdateDiskControls(0);
                diskCombo.SelectedIndexChanged += new EventHandler(OnDiskSelectionChanged);
            }
            else
            {
                // Without disk power control, ݲ and the drive combo are disabled and no drive
                // details are loaded.
                ݲ.Enabled = false;
                diskCombo.Enabled = false;
            }

            if (DiskPowerControl.SmartSupported)
            {
                LoadSmartSettings();
                UpdateMonitoringState();
            }
            else if (!Initialized)
            {
                // When SMART is unsupported these controls are disabled only on the first load; on
                // later calls they are left as they are.
                ݗ.Enabled = false;
                disableOnDcCheck.Enabled = false;
                ݵ.Enabled = false;
                enableMonitoringCheck.Enabled = false;
                ݙ.Enabled = false;
                ݶ.Enabled = false;
                ݷ.Enabled = false;
                TempShutdownLabel.Enabled = false;
                ApmLabel.Enabled = false;
                ݖ.Enabled = false;
                SmartIcon.Enabled = false;
                TempWarningLabel.Enabled = false;
                ConfigureLabel.Enabled = false;
                ConfigureIcon.Enabled = false;
            }
        }

        /// <summary>
        /// Adds the drive's combo entry as "Model  [AlternatePath]", then reads the per-drive keys,
        /// whose names end in the index (drive 2 uses "IdleTimeOnline2"). A stored value is written
        /// back only when it is replaced.
        /// </summary>
        private void LoadDiskDetails(int diskIndex)
        {
            bool resetNeeded;
            byte value;

            diskCombo.Items.Add(DiskPowerControl.Drives[diskIndex].Model + "  [" + DiskPowerControl.Drives[diskIndex].AlternatePath + "]");

            // The IdleTimeOnline value (read default 0) goes to StandbyLevel. When
            // ResolveIdleValue sets resetNeeded, the key is rewritten as 0.
            value = SettingsStore.GetByte("HDControl", "IdleTimeOnline" + diskIndex, 0);
            resetNeeded = false;
            DiskPowerControl.Drives[diskIndex].StandbyLevel = ResolveIdleValue(value, ref resetNeeded, 0);
            if (resetNeeded)
            {
                SettingsStore.SetByte("HDControl", "IdleTimeOnline" + diskIndex, 0);
            }

            // The battery key follows the same steps with 241 as both read default and reset
            // value, and its result goes to IdleLevel.
            value = SettingsStore.GetByte("HDControl", "IdleTimeBattery" + diskIndex, 241);
            resetNeeded = false;
            DiskPowerControl.Drives[diskIndex].IdleLevel = ResolveIdleValue(value, ref resetNeeded, 241);
            if (resetNeeded)
            {
                SettingsStore.SetByte("HDControl", "IdleTimeBattery" + diskIndex, 241);
            }

            // A PowerState of 255 skips acoustic handling for this drive. The stored value's read
            // default is the drive's current AcousticLevel, so a missing key looks like no change.
            if (DiskPowerControl.Drives[diskIndex].PowerState != 255)
            {
                value = SettingsStore.GetByte("HDControl", "AcousticManagement" + diskIndex, DiskPowerControl.Drives[diskIndex].AcousticLevel);
                // Stored values 255 and 1 to 127 are not sent to the drive; the store is
                // overwritten with the current level instead. Other values, 0 and 128 to 254, go
                // on to the next test.
                if (value == 255 || (value >= 1 && value <= 127))
                {
                    SettingsStore.SetByte("HDControl", "AcousticManagement" + diskIndex, DiskPowerControl.Drives[diskIndex].AcousticLevel);
                }
                else if (DiskPowerControl.Drives[diskIndex].AcousticLevel != value && !DiskPower.SetAcousticLevel(value, diskIndex))
                {
                    // Reached only when the stored value differs from the current level and
                    // SetAcousticLevel returns false. For example, a stored 128 over a current 254
                    // that the drive rejects leaves the store at 254 again. Equal values make no
                    // call at all.
                    SettingsStore.SetByte("HDControl", "AcousticManagement" + diskIndex, DiskPowerControl.Drives[diskIndex].AcousticLevel);
                }
            }

            if (DiskPowerControl.Drives[diskIndex].HasStandbyTimer)
            {
                value = SettingsStore.GetByte("HDControl", "AdvancedPowerManagement" + diskIndex, DiskPowerControl.Drives[diskIndex].StandbyTime);
                // Stored 0 and 255 are replaced in the store by the drive's current StandbyTime.
                // Any other stored value overwrites StandbyTime in memory, before the power timer
                // call below.
                if (value == 0 || value == 255)
                {
                    SettingsStore.SetByte("HDControl", "AdvancedPowerManagement" + diskIndex, DiskPowerControl.Drives[diskIndex].StandbyTime);
                }
                else
                {
                    DiskPowerControl.Drives[diskIndex].StandbyTime = value;
                }
            }

            // Called for every drive, with or without acoustic and APM support, using the current
            // AC or battery state.
            DiskPower.SetPowerTimer(diskIndex, BatteryMonitor.OnAcPower);
        }

        private void OnDiskSelectionChanged(object sender, EventArgs e)
        {
            UpdateDiskControls(diskCombo.SelectedIndex);
            UpdateDiskTooltip(diskCombo.SelectedIndex);
        }

        private void UpdateDiskTooltip(int diskIndex)
        {
            toolTip.SetToolTip(DiskIcon, "Physical Hard Disk " + DiskPowerControl.Drives[diskIndex].Number + " details\n" + "  Model: " + DiskPowerControl.Drives[diskIndex].Model + "\n" + "  Serial Number: " + DiskPowerControl.Drives[diskIndex].SerialNumber + "\n" + "  Firmware Revision: " + DiskPowerControl.Drives[diskIndex].FirmwareRevision);
        }

        /// <summary>
        /// Rebuilds the standby, acoustic and APM controls for one drive. Each combo's handler is
        /// detached before its items or selection are set and attached again afterwards. Filling
        /// the controls therefore does not run OnOnlineIdleChanged, OnBatteryIdleChanged,
        /// OnAcousticChanged or OnApmChanged.
        /// </summary>
        private void UpdateDiskControls(int diskIndex)
        {
            bool acousticSupported;
            bool apmSupported;
            byte value;

            BatteryStandbyCombo.SelectedIndexChanged -= new EventHandler(OnOnlineIdleChanged);
            AcStandbyCombo.SelectedIndexChanged -= new EventHandler(OnBatteryIdleChanged);
            // BatteryStandbyCombo shows StandbyLevel and AcStandbyCombo shows IdleLevel, each
            // mapped to a combo position through IdleValueToIndex.
            BatteryStandbyCombo.SelectedIndex = (int)IdleValueToIndex(DiskPowerControl.Drives[diskIndex].StandbyLevel);
            AcStandbyCombo.SelectedIndex = (int)IdleValueToIndex(DiskPowerControl.Drives[diskIndex].IdleLevel);

            toolTip.SetToolTip(AcStandbyIcon, "Change the Standby Time on Line operation (AC) for Hard Disk " + DiskPowerControl.Drives[diskIndex].Number + ": " + DiskPowerControl.Drives[diskIndex].Model);
            toolTip.SetToolTip(BatteryStandbyIcon, "Change the Standby Time on Battery operation (DC) for Hard Disk " + DiskPowerControl.Drives[diskIndex].Number + ": " + DiskPowerControl.Drives[diskIndex].Model);

            BatteryStandbyCombo.SelectedIndexChanged += new EventHandler(OnOnlineIdleChanged);
            AcStandbyCombo.SelectedIndexChanged += new EventHandler(OnBatteryIdleChanged);
            acousticSupported = false;
            acousticCombo.SelectedIndexChanged -= new EventHandler(OnAcousticChanged);
            acousticCombo.Items.Clear();

            // When supported, the combo always ends with four items: three fixed ones and a custom
            // entry at index 3.
            if (DiskPowerControl.Drives[diskIndex].PowerState != 255)
            {
                acousticSupported = true;
                toolTip.SetToolTip(ݪ, "Change the Acoustic Management properties on Hard Disk " + DiskPowerControl.Drives[diskIndex].Number + ": " + DiskPowerControl.Drives[diskIndex].Model + "\n- default: Vendor’s recommended acoustic management value\n- quiet: Device power consumption may decrease with decreasing acoustic management levels\n- loud: Device performance may increase with increasing acoustic management levels");
                acousticCombo.Items.Clear();
                acousticCombo.Items.Add("default (" + DiskPowerControl.Drives[diskIndex].PowerCode + ")");
                acousticCombo.Items.Add("quiet (128)");
                acousticCombo.Items.Add("loud (254)");
                value = DiskPowerControl.Drives[diskIndex].PowerState;
                // PowerState 0, 1 and 2 select the matching fixed item and set ے to the same
                // number. Any other value adds a custom item holding the current AcousticLevel and
                // selects it at index 3. It also sets ے to 2 and copies that level into
                // AcousticDefault.
                switch (value)
                {
                    case 0:
                        ے = 0;
                        acousticCombo.SelectedIndex = 0;
                        break;
                    case 1:
                        ے = 1;
                        acousticCombo.SelectedIndex = 1;
                        break;
                    case 2:
                        ے = 2;
                        acousticCombo.SelectedIndex = 2;
                        break;
                    default:
                        acousticCombo.Items.Add("custom (" + DiskPowerControl.Drives[diskIndex].AcousticLevel + ")");
                        ے = 2;
                        acousticCombo.SelectedIndex = 3;
                        DiskPowerControl.Drives[diskIndex].AcousticDefault = DiskPowerControl.Drives[diskIndex].AcousticLevel;
                        break;
                }
                // When a fixed item was selected, the custom slot gets 192 and AcousticDefault
                // follows it, so index 3 always has a value to apply.
                if (acousticCombo.SelectedIndex != 3)
                {
                    acousticCombo.Items.Add("custom (192)");
                    DiskPowerControl.Drives[diskIndex].AcousticDefault = 192;
                }
                acousticCombo.SelectedIndexChanged += new EventHandler(OnAcousticChanged);
            }
            else
            {
                // In the unsupported case the combo stays empty and OnAcousticChanged stays
                // detached.
                toolTip.SetToolTip(ݪ, "Physical Hard Disk " + DiskPowerControl.Drives[diskIndex].Model + " doesn't support Acoustic Management.");
            }

            apmSupported = DiskPowerControl.Drives[diskIndex].HasStandbyTimer;
            apmCombo.SelectedIndexChanged -= new EventHandler(OnApmChanged);
            apmCombo.Items.Clear();

            if (apmSupported)
            {
                toolTip.SetToolTip(ݭ, "Change the Advanced Power Management value on Hard Disk " + DiskPowerControl.Drives[diskIndex].Number + ": " + DiskPowerControl.Drives[diskIndex].Model + "\n- Minimum power consumption with HD spin down (1)\n- Minimum power consumption without HD spin down (128)\n- Maximum performance (254)");
                apmCombo.Items.Add("Enable Spin Down (1)");
                apmCombo.Items.Add("Without Spin Down (128)");
                apmCombo.Items.Add("Max. Performance (254)");
                value = DiskPowerControl.Drives[diskIndex].StandbyTime;
                // StandbyTime 1, 128 and 254 map to indices 0, 1 and 2. Any other value, for
                // example 64, adds "custom (64)" at index 3 and becomes DefaultIdleTime. With a
                // fixed match, index 3 is "custom (192)" and DefaultIdleTime is 192.
                if (value == 1)
                {
                    apmCombo.SelectedIndex = 0;
                }
                else if (value == 128)
                {
                    apmCombo.SelectedIndex = 1;
                }
                else if (value == 254)
                {
                    apmCombo.SelectedIndex = 2;
                }
                else
                {
                    DiskPowerControl.Drives[diskIndex].DefaultIdleTime = DiskPowerControl.Drives[diskIndex].StandbyTime;
                    apmCombo.Items.Add("custom (" + DiskPowerControl.Drives[diskIndex].StandbyTime.ToString() + ")");
                    apmCombo.SelectedIndex = 3;
                }
                if (apmCombo.SelectedIndex != 3)
                {
                    apmCombo.Items.Add("custom (192)");
                    DiskPowerControl.Drives[diskIndex].DefaultIdleTime = 192;
                }
                apmCombo.SelectedIndexChanged += new EventHandler(OnApmChanged);
            }
            else
            {
                toolTip.SetToolTip(ݭ, "Physical Hard Disk " + DiskPowerControl.Drives[diskIndex].Model + " doesn't support Advanced Power Management.");
            }

            // ݬ and acousticCombo follow acoustic support, and ݯ and apmCombo follow APM support.
            // These are reset for every drive shown, so switching drives updates them.
            ݬ.Enabled = acousticSupported;
            ݯ.Enabled = apmSupported;
            acousticCombo.Enabled = acousticSupported;
            apmCombo.Enabled = apmSupported;
        }
    }
}
