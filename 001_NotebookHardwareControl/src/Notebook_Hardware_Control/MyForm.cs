/*
 * Handles the main window's profile choices for AC and battery power, the idle profile, the
 * 3D-detection profile and profile changes requested by hotkey through the registry. The selection
 * handlers put combo box indexes into static fields of ProfileEditorForm (ReservedByteA to D,
 * ReservedFlagA to C). Those fields then serve as indexes into SavedIconIds and ProfileNames, and
 * the handlers persist them through SettingsStore. Each write first calls
 * SettingsStore.SetCurrentIndex(0), and the idle handlers afterwards restore the index found in
 * m_lastStoredProfileID. After a change the profile is applied, and ShowFirstProfile or
 * ShowSecondProfile is chosen from BatteryMonitor.OnAcPower, read after
 * Configuration.UpdatePowerStatus. CleanProfileRegistry reads a profile name left under
 * Software\nhcmsg, selects the matching entry, then deletes the key and prunes its parent keys
 * once they are empty.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Notebook_Hardware_Control
{
    public partial class MainForm : Form
    {
        ///<summary>
        /// method by selecting a profile in PositionComboBox
        ///</summary>
        private void OnProfileSelectionChanged(object sender, EventArgs e)
        {
            // When conditionCheck fails, the handler only runs RefreshPanels, here with true, and
            // applyAction, and returns before the selection is stored or saved.
            bool ready = conditionCheck();
            if (!ready)
            {
                RefreshPanels(!ready);
                applyAction();
                return;
            }
            // The chosen position index becomes ReservedByteA and also picks the icon; for
            // example, choosing the third entry stores 2 and shows SavedIconIds[2].
            ProfileEditorForm.ReservedByteA = (byte)PositionComboBox.SelectedIndex;
            firstIconBox.Image = ProfileEditorForm.LoadIconBitmap(ProfileEditorForm.SavedIconIds[ProfileEditorForm.ReservedByteA]);
            // The store index is switched to 0 before the write and, unlike in the idle handlers,
            // is not restored afterwards.
            SettingsStore.SetCurrentIndex(0);
            SettingsStore.SetByte(string.Intern(Literals.StringUnpacker.Unpack("", 1200501395)), string.Intern(Literals.StringUnpacker.Unpack("", 1150194854)), ProfileEditorForm.ReservedByteA);
            ApplySelectedProfile();
            Configuration.UpdatePowerStatus();
            // The new selection is applied fully (shown, all settings reloaded, working set
            // reapplied) only while on AC power; on battery only the battery-side profile is
            // shown.
            if (BatteryMonitor.OnAcPower)
            {
                ShowFirstProfile();
                LoadAllSettings(true);
                ReapplyWorkingSet();
            }
            else
            {
                ShowSecondProfile();
            }
        }
        ///<summary>
        /// method by selecting a profile in ModeComboBox
        ///</summary>
        private void OnModeSelectionChanged(object sender, EventArgs e)
        {
            bool ready = conditionCheck();
            if (!ready)
            {
                // This handler mirrors OnProfileSelectionChanged for the battery-side combo, but
                // on failure it passes false to RefreshPanels.
                RefreshPanels(ready);
                applyAction();
                return;
            }
            ProfileEditorForm.ReservedByteB = (byte)ModeComboBox.SelectedIndex;
            profileIconA.Image = ProfileEditorForm.LoadIconBitmap(ProfileEditorForm.SavedIconIds[ProfileEditorForm.ReservedByteB]);
            SettingsStore.SetCurrentIndex(0);
            SettingsStore.SetByte(string.Intern(Literals.StringUnpacker.Unpack("", 815552024)), string.Intern(Literals.StringUnpacker.Unpack("", 1848113771)), ProfileEditorForm.ReservedByteB);
            ApplySelectedProfile();
            Configuration.UpdatePowerStatus();
            // The power test is inverted compared with the position handler, so here the full
            // reload happens only on battery.
            if (!BatteryMonitor.OnAcPower)
            {
                ShowSecondProfile();
                LoadAllSettings(true);
                ReapplyWorkingSet();
            }
            else
            {
                ShowFirstProfile();
            }
        }
        ///<summary>
        /// open the profile editor and store the edited profiles
        ///</summary>
        private void ConfigureProfiles(object sender, EventArgs e)
        {
            // The editor opens only while all three controls are enabled.
            if (!PositionComboBox.Enabled || !ModeComboBox.Enabled || !applyButton.Enabled)
                return;

            // When profileFlagSource reports true, RefreshLayout(false) and detectionResetAction
            // run before the editor opens.
            bool flagged = profileFlagSource();
            if (flagged)
            {
                RefreshLayout(!flagged);
                detectionResetAction();
            }

            ProfileEditorForm editor = new ProfileEditorForm();
            // ShowDialog blocks until the editor closes, so the static profile arrays read below
            // already hold the edited values.
            editor.ShowDialog(this);
            editor.Dispose();

            if (ProfileEditorForm.ProfilesModified && doneCheck())
            {
                SettingsStore.SetCurrentIndex(0);
                // Name, Number and Icon entries for every index below ن are removed first, so
                // entries at indexes the rewrite loop no longer reaches do not remain.
                for (int c = 0; c < ن; c++)
                {
                    SettingsStore.RemoveSubKey(string.Intern(Literals.StringUnpacker.Unpack("", 1802088309)), "Name" + c, false);
                    SettingsStore.RemoveSubKey(string.Intern(Literals.StringUnpacker.Unpack("", 1921462829)), "Number" + c, false);
                    SettingsStore.RemoveSubKey(string.Intern(Literals.StringUnpacker.Unpack("", 1848928943)), "Icon" + c, false);
                }
                // Each profile is written under its index suffix, for example Name0, Number0 and
                // Icon0; Number takes ProfileIconIds and Icon takes SavedIconIds.
                for (int d = 0; d < ProfileEditorForm.ProfileCount; d++)
                {
                    SettingsStore.SetString(string.Intern(Literals.StringUnpacker.Unpack("", 355230587)), "Name" + d, ProfileEditorForm.ProfileNames[d]);
                    SettingsStore.SetByte(string.Intern(Literals.StringUnpacker.Unpack("", 2005148667)), "Number" + d, ProfileEditorForm.ProfileIconIds[d]);
                    SettingsStore.SetByte(string.Intern(Literals.StringUnpacker.Unpack("", 1879213213)), "Icon" + d, ProfileEditorForm.SavedIconIds[d]);
                }
                // A selection beyond the edited list falls back to 0; for example, ReservedByteA 4
                // with ProfileCount 3 becomes 0, which keeps later SavedIconIds[ReservedByteA]
                // lookups inside the list.
                if (ProfileEditorForm.ReservedByteA >= ProfileEditorForm.ProfileCount)
                    ProfileEditorForm.ReservedByteA = 0;
                if (ProfileEditorForm.ReservedByteB >= ProfileEditorForm.ProfileCount)
                    ProfileEditorForm.ReservedByteB = 0;
                RebuildProfileMenu(false);
                LoadAllSettings(true);
            }
            // ReapplyWorkingSet runs even when the editor made no change.
            ReapplyWorkingSet();
        }
        ///<summary>
        /// show which profile is active for the current power state
        ///</summary>
        private void UpdateStatusIcons()
        {
            // changed records whether the active profile differs from ڧ for the current power
            // state, in which case the profile must be applied and the settings reloaded.
            bool changed = false;
            if (BatteryMonitor.OnAcPower)
            {
                // On AC power, a ReservedByteA equal to ڧ only switches the visible marker to the
                // first profile; otherwise the first profile is shown and applied. The battery
                // branch does the same with ReservedByteB.
                if (ProfileEditorForm.ReservedByteA != ڧ)
                {
                    ShowFirstProfile();
                    changed = true;
                }
                else
                {
                    firstActiveMarker.Visible = true;
                    secondActiveMarker.Visible = false;
                }
            }
            else
            {
                if (ProfileEditorForm.ReservedByteB == ڧ)
                {
                    firstActiveMarker.Visible = false;
                    secondActiveMarker.Visible = true;
                }
                else
                {
                    ShowSecondProfile();
                    changed = true;
                }
            }
            if (changed)
            {
                ApplySelectedProfile();
                LoadAllSettings(true);
                ReapplyWorkingSet();
            }
        }
        ///<summary>
        /// select the next profile in the list of the current power state
        ///</summary>
        private void RestoreSelections()
        {
            // Power status is refreshed first because it decides which combo advances. Setting
            // SelectedIndex raises the matching selection handler when the index changes.
            Configuration.UpdatePowerStatus();
            if (BatteryMonitor.OnAcPower)
            {
                // The index wraps around; with three items, index 2 moves to 0.
                int x = PositionComboBox.SelectedIndex + 1;
                if (x >= PositionComboBox.Items.Count)
                    x = 0;
                PositionComboBox.SelectedIndex = x;
            }
            else
            {
                int y = ModeComboBox.SelectedIndex + 1;
                if (y >= ModeComboBox.Items.Count)
                    y = 0;
                ModeComboBox.SelectedIndex = y;
            }
        }
        ///<summary>
        /// apply a profile change requested by hotkey and remove the emptied registry keys
        ///</summary>
        private void CleanProfileRegistry()
        {
            // A missing key makes OpenSubKey return null, and the dereference then throws, as does
            // a value that is not a string; either case ends the method before anything is
            // deleted.
            string profilename = "";
            try
            {
                RegistryKey profileactive = Registry.CurrentUser.OpenSubKey("Software\\nhcmsg\\hotkeys\\profiles\\profile_change");
                profilename = (string)profileactive.GetValue(null);
                profileactive.Close();
            }
            catch
            {
                return;
            }

            // The name is looked up only in PositionComboBox's items, and the found index is also
            // applied to ModeComboBox when on battery.
            if (PositionComboBox.Enabled && ModeComboBox.Enabled)
            {
                int found = -1;
                for (int x = 0; x < PositionComboBox.Items.Count; x++)
                {
                    // The comparison is exact and case-sensitive, and the first match wins.
                    if ((string)PositionComboBox.Items[x] == profilename)
                    {
                        found = x;
                        break;
                    }
                }
                if (found != -1)
                {
                    Configuration.UpdatePowerStatus();
                    if (BatteryMonitor.OnAcPower)
                        PositionComboBox.SelectedIndex = found;
                    else
                        ModeComboBox.SelectedIndex = found;
                }
            }

            // The request key is deleted whether or not a profile matched. Each parent up to
            // Software\nhcmsg is then removed only while it holds no subkeys and no values, and
            // any exception stops the pruning silently.
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree("Software\\nhcmsg\\hotkeys\\profiles\\profile_change");
                RegistryKey profiles = Registry.CurrentUser.OpenSubKey("Software\\nhcmsg\\hotkeys\\profiles");
                string[] subkeys = profiles.GetSubKeyNames();
                string[] values = profiles.GetValueNames();
                if (subkeys.Length == 0 && values.Length == 0)
                {
                    Registry.CurrentUser.DeleteSubKeyTree("Software\\nhcmsg\\hotkeys\\profiles");
                    profiles = Registry.CurrentUser.OpenSubKey("Software\\nhcmsg\\hotkeys");
                    subkeys = profiles.GetSubKeyNames();
                    values = profiles.GetValueNames();
                    if (subkeys.Length == 0 && values.Length == 0)
                    {
                        Registry.CurrentUser.DeleteSubKeyTree("Software\\nhcmsg\\hotkeys");
                        profiles = Registry.CurrentUser.OpenSubKey("Software\\nhcmsg");
                        subkeys = profiles.GetSubKeyNames();
                        values = profiles.GetValueNames();
                        if (subkeys.Length == 0 && values.Length == 0)
                            Registry.CurrentUser.DeleteSubKeyTree("Software\\nhcmsg");
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Each of the four handlers publishes one stored slot: position uses ReservedByteA, mode
        /// uses ReservedByteB, detection uses ReservedByteD and idle uses ReservedByteC.
        /// </summary>
        private void SaveProfileSlot(object sender, EventArgs e)
        {
            PublishSlot(ProfileEditorForm.ReservedByteA);
        }
        private void SaveModeSlot(object sender, EventArgs e)
        {
            PublishSlot(ProfileEditorForm.ReservedByteB);
        }
        private void SaveDetectionSlot(object sender, EventArgs e)
        {
            PublishSlot(ProfileEditorForm.ReservedByteD);
        }
        private void SaveIdleSlot(object sender, EventArgs e)
        {
            PublishSlot(ProfileEditorForm.ReservedByteC);
        }
        ///<summary>
        /// hand icon and name of a profile to the overlay
        ///</summary>
        private void PublishSlot(byte slot)
        {
            // The icon id is swapped in atomically and the name is assigned under a lock on
            // StatusText; UpdateDisplayState(6) then tells the overlay to redraw.
            Interlocked.Exchange(ref BatteryOverlayController.SharedState.CurrentLevel, ProfileEditorForm.SavedIconIds[slot]);
            lock (BatteryOverlayController.SharedState.StatusText)
            {
                BatteryOverlayController.SharedState.StatusText = ProfileEditorForm.ProfileNames[slot];
            }
            BatteryOverlayController.UpdateDisplayState(6);
        }
        ///<summary>
        /// load idle profile settings and set values on GUI
        ///</summary>
        private void LoadIdleSettings()
        {
            // The index is read with 0 as its default and bounded by ProfileCount - 1, so it can
            // index SavedIconIds below. The idle time defaults to 5, matching the 1 to 9999 range
            // that PromptIdleTime enforces.
            ProfileEditorForm.ReservedFlagA = SettingsStore.GetBool(string.Intern(Literals.StringUnpacker.Unpack("", 1523662429)), "Enable", false);
            ProfileEditorForm.ReservedByteC = SettingsStore.GetByte(string.Intern(Literals.StringUnpacker.Unpack("", 2079403814)), "Index", (byte)0, (byte)0, (byte)(ProfileEditorForm.ProfileCount - 1));
            ushort t = SettingsStore.GetUShort(string.Intern(Literals.StringUnpacker.Unpack("", 530890906)), "IdleTime", (ushort)5, (ushort)1, (ushort)9999);
            // The idle time is applied before the check box and combo are set, so the label and
            // the millisecond value are ready first.
            ApplyIdleTime(t);
            idleCheckBox.Checked = ProfileEditorForm.ReservedFlagA;
            UpdateIdleControls();
            IdleComboBox.SelectedIndex = ProfileEditorForm.ReservedByteC;
            idleIconBox.Image = ProfileEditorForm.LoadIconBitmap(ProfileEditorForm.SavedIconIds[ProfileEditorForm.ReservedByteC]);
        }
        ///<summary>
        /// method by clicking button for setting the idle time
        ///</summary>
        private void PromptIdleTime(object sender, EventArgs e)
        {
            ushort t = 0;
            bool flag = false;               // tag to signal error
            try
            {
                // An empty answer keeps the current time. Text that is not numeric or is above
                // 65535 makes Convert.ToUInt16 throw, and 0 or anything above 9999 is rejected;
                // for example, "15" is accepted and "0" shows the error.
                string item0 = InputBox.ShowInputBox("Set User Idle Time", "(set user idle time in minutes)", "Set User Idle Time", ProfileEditorForm.ReservedUShort.ToString());
                if (item0 == "")
                    t = ProfileEditorForm.ReservedUShort;
                else
                    t = Convert.ToUInt16(item0);
                if (t < 1 || t > 9999)
                    flag = true;
            }
            catch
            {
                flag = true;
            }
            if (flag)
            {
                MessageBox.Show("ERROR! -> Wrong User Idle Time input!", "Set User Idle Time", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
                return;
            }
            // The value is applied in memory first, then written under store index 0, after which
            // the previous index is restored.
            ApplyIdleTime(t);
            byte tmp = SettingsStore.m_lastStoredProfileID;
            SettingsStore.SetCurrentIndex(0);
            SettingsStore.SetUShort(string.Intern(Literals.StringUnpacker.Unpack("", 57066054)), "IdleTime", t);
            SettingsStore.SetCurrentIndex(tmp);
        }
        ///<summary>
        /// set the idle profile user time on GUI
        ///</summary>
        private void ApplyIdleTime(ushort t)
        {
            ProfileEditorForm.ReservedUShort = t;
            // ReservedInt holds the time in milliseconds: 15 minutes gives 900000, and the maximum
            // of 9999 gives 599940000, which still fits in an int.
            ProfileEditorForm.ReservedInt = 60000 * t;
            // The label colour comes from GetLevelColor with t and the bounds 1 and 50.
            applyLabel.ForeColor = GetLevelColor(t, 1u, 50u);
            applyLabel.Text = t.ToString() + " min";
        }
        ///<summary>
        /// method by clicking checkbox for the idle profile
        ///</summary>
        private void OnIdleEnabledChanged(object sender, EventArgs e)
        {
            ProfileEditorForm.ReservedFlagA = idleCheckBox.Checked;
            // Unchecking while ReservedFlagB is set calls RefreshSelections first, so the combo
            // selections are applied again.
            if (!ProfileEditorForm.ReservedFlagA && ProfileEditorForm.ReservedFlagB)
                RefreshSelections();
            UpdateIdleControls();
            byte tmp = SettingsStore.m_lastStoredProfileID;
            SettingsStore.SetCurrentIndex(0);
            SettingsStore.SetBool("Software\\notebook_hardware_control", "Enable", ProfileEditorForm.ReservedFlagA);
            SettingsStore.SetCurrentIndex(tmp);
        }
        ///<summary>
        /// Change Idle Indicator
        ///</summary>
        private void UpdateIdleControls()
        {
            // The idle flag alone decides whether the idle combo is enabled and its icon is
            // visible.
            if (ProfileEditorForm.ReservedFlagA)
            {
                IdleComboBox.Enabled = true;
                idleIconBox.Visible = true;
                return;
            }
            IdleComboBox.Enabled = false;
            idleIconBox.Visible = false;
        }
        ///<summary>
        /// leave the idle profile and apply the selected profiles again
        ///</summary>
        private void RefreshSelections()
        {
            // The flag is cleared first. Then a selection handler reruns only for a combo whose
            // index differs from its stored byte; the null sender and args are not used by those
            // handlers.
            ProfileEditorForm.ReservedFlagB = false;
            if (PositionComboBox.SelectedIndex != ProfileEditorForm.ReservedByteA)
                OnProfileSelectionChanged(null, null);
            if (ModeComboBox.SelectedIndex != ProfileEditorForm.ReservedByteB)
                OnModeSelectionChanged(null, null);
        }
        ///<summary>
        /// method by selecting a profile in IdleComboBox
        ///</summary>
        private void OnIdleIndexChanged(object sender, EventArgs e)
        {
            // The idle index drives the icon at once and is saved under store index 0, after which
            // the previous store index is restored.
            ProfileEditorForm.ReservedByteC = (byte)IdleComboBox.SelectedIndex;
            idleIconBox.Image = ProfileEditorForm.LoadIconBitmap(ProfileEditorForm.SavedIconIds[ProfileEditorForm.ReservedByteC]);
            byte tmp = SettingsStore.m_lastStoredProfileID;
            SettingsStore.SetCurrentIndex(0);
            SettingsStore.SetByte("Software\\notebook_hardware_control", "Index", ProfileEditorForm.ReservedByteC);
            SettingsStore.SetCurrentIndex(tmp);
        }
        ///<summary>
        /// load 3D process detection settings and set values on GUI
        ///</summary>
        private void LoadDetectionSettings()
        {
            // The detection settings follow the idle pattern, with the index bounded by
            // ProfileCount - 1; the remaining detection options are loaded by
            // Options3Ddetection.LoadSettings.
            ProfileEditorForm.ReservedFlagC = SettingsStore.GetBool("Process3Ddetection", "Enable", false);
            ProfileEditorForm.ReservedByteD = SettingsStore.GetByte("Process3Ddetection", "Index", (byte)0, (byte)0, (byte)(ProfileEditorForm.ProfileCount - 1));
            autoStartCheck.Checked = ProfileEditorForm.ReservedFlagC;
            UpdateIconControls();
            DetectionComboBox.SelectedIndex = ProfileEditorForm.ReservedByteD;
            detectionIconBox.Image = ProfileEditorForm.LoadIconBitmap(ProfileEditorForm.SavedIconIds[ProfileEditorForm.ReservedByteD]);
            Options3Ddetection.LoadSettings();
        }
    }
}
