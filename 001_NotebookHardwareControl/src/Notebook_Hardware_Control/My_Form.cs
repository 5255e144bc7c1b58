/*
 * Holds the main form's handlers for power and CPU-switching settings: the tray state and its
 * icon, the power scheme picker and the custom dynamic switching panel.
 * LoadDynamicSwitchingSettings reads each AC and DC setting from SettingsStore, resets any pair
 * that fails its check back to defaults, fills the labels and only then attaches the click and
 * change handlers. Most handlers write the new value to SettingsStore, update the matching
 * CpuPowerController field and call PowerPolicy.ApplyProcessorPolicy(true). The value pickers
 * share the modeCombo control, and pendingStep records which value it is editing and whether its
 * handlers are attached.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Notebook_Hardware_Control
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Records the tray state and shows it. A repeated state is ignored unless force is true.
        /// All four menu checks are cleared first so that at most one stays checked. States 0 to 3
        /// each check one item and load an icon from the resources scoped by ResourceType. Any
        /// other value leaves every item unchecked and the icon as it was, but it is still stored
        /// and still passed to BatteryOverlayController.
        /// </summary>
        void ApplyPolicyState(byte state, bool force)
        {
            if (currentPolicyState == state && force == false)
            {
                return;
            }

            currentPolicyState = state;
            settingsMenuItem.Checked = false;
            fanMenuItem.Checked = false;
            helpMenuItem.Checked = false;
            tempMenuItem.Checked = false;

            switch (state)
            {
                case 0:
                    settingsMenuItem.Checked = true;
                    ChargeTrayIcon.Icon = new Icon(ResourceType, "Battery.ico");
                    break;
                case 1:
                    helpMenuItem.Checked = true;
                    ChargeTrayIcon.Icon = new Icon(ResourceType, "Acoustic.ico");
                    break;
                case 2:
                    fanMenuItem.Checked = true;
                    ChargeTrayIcon.Icon = new Icon(ResourceType, "Performance.ico");
                    break;
                case 3:
                    tempMenuItem.Checked = true;
                    ChargeTrayIcon.Icon = new Icon(ResourceType, "Default.ico");
                    break;
            }

            // Runs for every state that gets past the early return, including values outside 0 to
            // 3.
            BatteryOverlayController.UpdateDisplayState(state);
        }

        /// <summary>
        /// Turns the power scheme feature on or off. When it is off, the selection handler is
        /// removed so that moving through the combo no longer changes PowerPolicy.MaxSchemeIndex,
        /// and the stored flag becomes "0".
        /// </summary>
        void OnSchemeToggleChanged(object sender, System.EventArgs e)
        {
            if (PowerSchemeCheckBox.CheckState == CheckState.Unchecked)
            {
                ComboBox_TurboMode.Enabled = false;
                PowerPolicy.Enabled = false;
                ComboBox_TurboMode.SelectedIndexChanged -= new System.EventHandler(OnPowerSchemeSelected);

                SettingsStore.SetString("ProcessorPolicy", "PowerSchemeChangeEnable", "0");
                return;
            }

            ComboBox_TurboMode.Enabled = true;
            PowerPolicy.Enabled = true;
            // Each time the feature is switched on, the handler is attached again, matching the
            // removal in the unchecked branch.
            ComboBox_TurboMode.SelectedIndexChanged += new System.EventHandler(OnPowerSchemeSelected);

            SettingsStore.SetString("ProcessorPolicy", "PowerSchemeChangeEnable", string.Intern(Literals.StringUnpacker.Unpack("", 303250447)));

            // Applies the combo's current selection at once, so switching the feature on takes
            // effect without the user picking a scheme again.
            OnPowerSchemeSelected(null, null);
        }

        /// <summary>
        /// The combo's Tag holds a uint array in the same order as the items, so the selected index
        /// maps to a scheme number. That number is stored as DefPowerSchemeNumber and the throttle
        /// state is refreshed.
        /// </summary>
        void OnPowerSchemeSelected(object sender, System.EventArgs e)
        {
            uint[] ya = (uint[])ComboBox_TurboMode.Tag;
            PowerPolicy.MaxSchemeIndex = ya[ComboBox_TurboMode.SelectedIndex];
            SettingsStore.SetUInt("ProcessorPolicy", "DefPowerSchemeNumber", PowerPolicy.MaxSchemeIndex);
            UpdateThrottleState(true);
        }

        /// <summary>
        /// Fills the combo with the schemes stored under HKCU Control Panel\PowerCfg\PowerPolicies,
        /// then selects the one numbered m. If the key is missing, the combo stays empty and Tag is
        /// not set.
        /// </summary>
        void LoadPowerSchemes(uint m)
        {
            ComboBox_TurboMode.Items.Clear();

            RegistryKey partners = Registry.CurrentUser.OpenSubKey("Control Panel\\PowerCfg\\PowerPolicies\\");
            if (partners == null)
            {
                return;
            }
            string[] a = partners.GetSubKeyNames();
            uint[] b = new uint[a.Length];

            for (int i = 0; i < a.Length; i++)
            {
                try
                {
                    // Subkey names are read as scheme numbers. A name that does not parse leaves
                    // its slot at 0.
                    b[i] = Convert.ToUInt32(a[i]);
                }
                catch
                {
                }
            }
            // Stored before the items are added, so OnPowerSchemeSelected can map an index to a
            // number.
            ComboBox_TurboMode.Tag = b;
            for (int o = 0; o < a.Length; o++)
            {
                try
                {
                    RegistryKey mo4 = Registry.CurrentUser.OpenSubKey("Control Panel\\PowerCfg\\PowerPolicies\\" + a[o]);
                    // The display text is the subkey's Name value. A subkey that cannot be opened
                    // or read is skipped without adding an item.
                    ComboBox_TurboMode.Items.Add(mo4.GetValue("Name").ToString());
                }
                catch
                {
                }
            }
            try
            {
                // Falls back to index 0 when no scheme matches m. For example, with b = {0, 1, 3}
                // and m = 3, index 2 is selected. With no items, setting index 0 throws, and the
                // catch below swallows the error.
                int a0 = 0;
                for (int p = 0; p < b.Length; p++)
                {
                    if (m == b[p])
                    {
                        a0 = p;
                        break;
                    }
                }
                ComboBox_TurboMode.SelectedIndex = a0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads every dynamic switching setting into CpuPowerController and sets up the panel. The
        /// handlers are attached at the very end, so setting CheckState earlier does not fire
        /// OnDynamicSwitchingToggled or OnMinMaxMultiOnlyChanged while loading.
        /// </summary>
        void LoadDynamicSwitchingSettings()
        {
            CpuPowerController.RefreshControlStates(this);
            // When PowerPolicy did not succeed, the stored flag defaults to enabled.
            CpuPowerController.ChangePending = SettingsStore.GetBool("CustomDynamicSwitching", "Enable", !PowerPolicy.Succeeded);

            // Without a working PowerPolicy, custom switching is forced on and saved, and its
            // checkbox is disabled so it cannot be turned off.
            if (PowerPolicy.Succeeded == false)
            {
                CheckBox_AutoTurbo_On.Enabled = false;
                if (CpuPowerController.ChangePending == false)
                {
                    CpuPowerController.ChangePending = true;
                    SettingsStore.SetBool("CustomDynamicSwitching", "Enable", true);
                }
            }

            CpuPowerController.IsInitialized = SettingsStore.GetBool("CustomDynamicSwitching", "MinMaxMultiOnly", false);
            if (CpuPowerController.IsInitialized == false)
            {
                CheckBox_Low_Min_Speedup.CheckState = CheckState.Unchecked;
            }
            else
            {
                CheckBox_Low_Min_Speedup.CheckState = CheckState.Checked;
            }

            CpuPowerController.AcLowThreshold = SettingsStore.GetByte("CustomDynamicSwitching", "MinMultiAC", CpuControl.MinMultiplier);
            CpuPowerController.AcHighThreshold = SettingsStore.GetByte("CustomDynamicSwitching", "MaxMultiAC", CpuControl.MaxMultiplier);
            // Both multipliers are reset together when the stored pair fails ContainsCodePair, in
            // memory as well as in storage.
            if (!CpuPowerController.ContainsCodePair(CpuPowerController.AcLowThreshold, CpuPowerController.AcHighThreshold))
            {
                SettingsStore.SetByte("CustomDynamicSwitching", "MinMultiAC", CpuControl.MinMultiplier);
                SettingsStore.SetByte("CustomDynamicSwitching", "MaxMultiAC", CpuControl.MaxMultiplier);
                CpuPowerController.AcLowThreshold = CpuControl.MinMultiplier;
                CpuPowerController.AcHighThreshold = CpuControl.MaxMultiplier;
            }

            CpuPowerController.DcLowThreshold = SettingsStore.GetByte("CustomDynamicSwitching", "MinMultiDC", CpuControl.MinMultiplier);
            CpuPowerController.DcHighThreshold = SettingsStore.GetByte("CustomDynamicSwitching", "MaxMultiDC", CpuControl.MaxMultiplier);
            if (!CpuPowerController.ContainsCodePair(CpuPowerController.DcLowThreshold, CpuPowerController.DcHighThreshold))
            {
                SettingsStore.SetByte("CustomDynamicSwitching", "MinMultiDC", CpuControl.MinMultiplier);
                SettingsStore.SetByte("CustomDynamicSwitching", "MaxMultiDC", CpuControl.MaxMultiplier);
                CpuPowerController.DcLowThreshold = CpuControl.MinMultiplier;
                CpuPowerController.DcHighThreshold = CpuControl.MaxMultiplier;
            }

            CpuPowerController.MinFrequency = SettingsStore.GetByte("CustomDynamicSwitching", "MinLoadAC", (byte)DefaultMinLoadAC);
            CpuPowerController.MaxFrequency = SettingsStore.GetByte("CustomDynamicSwitching", "MaxLoadAC", (byte)60);
            // The load percentages are checked with IsGapSafe. A failing pair goes back to
            // DefaultMinLoadAC and 60 on AC, and to 40 and 80 on DC.
            if (!CpuPowerController.IsGapSafe(CpuPowerController.MinFrequency, CpuPowerController.MaxFrequency))
            {
                SettingsStore.SetByte("CustomDynamicSwitching", "MinLoadAC", DefaultMinLoadAC);
                SettingsStore.SetByte("CustomDynamicSwitching", "MaxLoadAC", 60);
                CpuPowerController.MinFrequency = DefaultMinLoadAC;
                CpuPowerController.MaxFrequency = 60;
            }

            CpuPowerController.DcMinFrequency = SettingsStore.GetByte("CustomDynamicSwitching", "MinLoadDC", (byte)40);
            CpuPowerController.DcMaxFrequency = SettingsStore.GetByte("CustomDynamicSwitching", "MaxLoadDC", (byte)80);
            if (!CpuPowerController.IsGapSafe(CpuPowerController.DcMinFrequency, CpuPowerController.DcMaxFrequency))
            {
                SettingsStore.SetByte("CustomDynamicSwitching", "MinLoadDC", 40);
                SettingsStore.SetByte("CustomDynamicSwitching", "MaxLoadDC", 80);
                CpuPowerController.DcMinFrequency = 40;
                CpuPowerController.DcMaxFrequency = 80;
            }

            CpuPowerController.AcSpeedUpSteps = SettingsStore.GetByte("CustomDynamicSwitching", "SpeedUpDelayAC", (byte)0);
            CpuPowerController.AcSlowDownSteps = SettingsStore.GetByte("CustomDynamicSwitching", "SlowDownDelayAC", (byte)0);
            CpuPowerController.DcSpeedUpSteps = SettingsStore.GetByte("CustomDynamicSwitching", "SpeedUpDelayDC", (byte)0);
            CpuPowerController.DcSlowDownSteps = SettingsStore.GetByte("CustomDynamicSwitching", "SlowDownDelayDC", (byte)0);
            // If any of the four delay step counts is above 40, all four are reset to 0, not just
            // the one out of range.
            if (CpuPowerController.AcSpeedUpSteps > 40 ||
                CpuPowerController.AcSlowDownSteps > 40 ||
                CpuPowerController.DcSpeedUpSteps > 40 ||
                CpuPowerController.DcSlowDownSteps > 40)
            {
                SettingsStore.SetString("CustomDynamicSwitching", "SpeedUpDelayAC", "0");
                SettingsStore.SetString("CustomDynamicSwitching", "SlowDownDelayAC", "0");
                SettingsStore.SetString("CustomDynamicSwitching", "SpeedUpDelayDC", "0");
                SettingsStore.SetString("CustomDynamicSwitching", "SlowDownDelayDC", "0");
                CpuPowerController.AcSpeedUpSteps = 0;
                CpuPowerController.AcSlowDownSteps = 0;
                CpuPowerController.DcSpeedUpSteps = 0;
                CpuPowerController.DcSlowDownSteps = 0;
            }

            CpuPowerController.UpdateAcTooltip(Instance);
            CpuPowerController.UpdateDcTooltip(Instance);
            UpdateAcLabels();
            UpdateDcLabels();

            // Sets the checkbox to match the loaded flag. When switching is on, the current policy
            // is applied right away: through PowerPolicy if it succeeded, otherwise through
            // CpuPowerController.CheckAcSwitch.
            if (CpuPowerController.ChangePending == false)
            {
                CheckBox_AutoTurbo_On.CheckState = CheckState.Unchecked;
                SetControlsEnabled2(false);
            }
            else
            {
                CheckBox_AutoTurbo_On.CheckState = CheckState.Checked;
                // Refreshes the power status before either branch applies a policy.
                Configuration.UpdatePowerStatus();
                if (PowerPolicy.Succeeded)
                {
                    PowerPolicy.ApplyProcessorPolicy(true);
                }
                else
                {
                    CpuPowerController.CheckAcSwitch();
                }
                SetControlsEnabled2(true);
            }

            ConfigureSelectorAppearance();
            CheckBox_AutoTurbo_On.CheckedChanged += new System.EventHandler(OnDynamicSwitchingToggled);
            CheckBox_Low_Min_Speedup.CheckedChanged += new System.EventHandler(OnMinMaxMultiOnlyChanged);
            TextBox_Min_Speed_AC.Click += new System.EventHandler(OnOptionUpClick);
            TextBox_Max_Speed_AC.Click += new System.EventHandler(OnSecondOptionUpClick);
            TextBox_Min_Load_AC.Click += new System.EventHandler(OnMultiUpClick);
            TextBox_Max_Load_AC.Click += new System.EventHandler(OnCaptureStartClick);
            LongLabel.Click += new System.EventHandler(OnFilterAllClick);
            StartLabel.Click += new System.EventHandler(OnFilterOneClick);
            PrimaryActionBox.Click += new System.EventHandler(ShowInfoNotice);
            TextBox_Min_Speed_DC.Click += new System.EventHandler(OnOptionDownClick);
            TextBox_Max_Speed_DC.Click += new System.EventHandler(OnSecondOptionDownClick);
            TextBox_Min_Load_DC.Click += new System.EventHandler(OnMultiDownClick);
            TextBox_Max_Load_DC.Click += new System.EventHandler(OnCaptureStopClick);
            MediumLabel.Click += new System.EventHandler(OnFilterTwoClick);
            ShortLabel.Click += new System.EventHandler(OnFilterThreeClick);
            SecondaryActionBox.Click += new System.EventHandler(ShowSecondInfoNotice);
        }

        /// <summary>
        /// Enables or disables every AC and DC editor and label on the panel as a group. The two
        /// action boxes are hidden rather than disabled.
        /// </summary>
        void SetControlsEnabled2(bool enable)
        {
            CheckBox_Low_Min_Speedup.Enabled = enable;
            Label_MinMultiplier.Enabled = enable;
            TextBox_Min_Speed_AC.Enabled = enable;
            TextBox_Max_Speed_AC.Enabled = enable;
            Label_Custom_CPU_Min_Speed_AC.Enabled = enable;
            Label_Custom_CPU_Max_Speed_AC.Enabled = enable;
            TextBox_Min_Load_AC.Enabled = enable;
            TextBox_Max_Load_AC.Enabled = enable;
            Label_Custom_CPU_Min_Load_AC.Enabled = enable;
            Label_Custom_CPU_Max_Load_AC.Enabled = enable;
            LongLabel.Enabled = enable;
            Label_Speed_Up_Delay_AC.Enabled = enable;
            StartLabel.Enabled = enable;
            Label_Slow_Down_Delay_AC.Enabled = enable;
            PrimaryActionBox.Visible = enable;

            TextBox_Min_Speed_DC.Enabled = enable;
            TextBox_Max_Speed_DC.Enabled = enable;
            Label_Custom_CPU_Min_Speed_DC.Enabled = enable;
            Label_Custom_CPU_Max_Speed_DC.Enabled = enable;
            TextBox_Min_Load_DC.Enabled = enable;
            TextBox_Max_Load_DC.Enabled = enable;
            Label_Custom_CPU_Min_Load_DC.Enabled = enable;
            Label_Custom_CPU_Max_Load_DC.Enabled = enable;
            MediumLabel.Enabled = enable;
            Label_Speed_Up_Delay_DC.Enabled = enable;
            ShortLabel.Enabled = enable;
            Label_Slow_Down_Delay_DC.Enabled = enable;
            SecondaryActionBox.Visible = enable;
        }

        /// <summary>
        /// Reacts when the user turns custom switching on or off. The power status is refreshed
        /// first, and both branches reapply the processor policy whether or not PowerPolicy
        /// succeeded.
        /// </summary>
        void OnDynamicSwitchingToggled(object sender, System.EventArgs e)
        {
            Configuration.UpdatePowerStatus();

            if (CheckBox_AutoTurbo_On.CheckState != CheckState.Unchecked)
            {
                CpuPowerController.ChangePending = true;
                CpuPowerController.UpdateAcTooltip(Instance);
                CpuPowerController.UpdateDcTooltip(Instance);

                PowerPolicy.ApplyProcessorPolicy(true);

                SetControlsEnabled2(true);

                SettingsStore.SetString("CustomDynamicSwitching", "Enable", string.Intern(Literals.StringUnpacker.Unpack("", 1918309261)));
                return;
            }

            // Clears both flags before reapplying the policy.
            CpuPowerController.ChangePending = false;
            CpuPowerController.ShouldSwitch = false;

            PowerPolicy.ApplyProcessorPolicy(true);

            SetControlsEnabled2(false);

            SettingsStore.SetString("CustomDynamicSwitching", "Enable", "0");
        }

        /// <summary>
        /// IsInitialized mirrors the MinMaxMultiOnly checkbox and the setting is saved. The
        /// tooltips are rebuilt, but the policy is reapplied only when PowerPolicy succeeded.
        /// </summary>
        void OnMinMaxMultiOnlyChanged(object sender, System.EventArgs e)
        {
            if (CheckBox_Low_Min_Speedup.CheckState != CheckState.Checked)
            {
                CpuPowerController.IsInitialized = false;
                SettingsStore.SetString("CustomDynamicSwitching", "MinMaxMultiOnly", "0");
            }
            else
            {
                CpuPowerController.IsInitialized = true;
                SettingsStore.SetString("CustomDynamicSwitching", "MinMaxMultiOnly", string.Intern(Literals.StringUnpacker.Unpack("", 1089517385)));
            }

            CpuPowerController.UpdateAcTooltip(this);
            CpuPowerController.UpdateDcTooltip(this);

            if (PowerPolicy.Succeeded)
            {
                PowerPolicy.ApplyProcessorPolicy(true);
            }
        }

        /// <summary>
        /// Delays are shown as step count times DelayTimer.Interval. For example, 5 steps with a
        /// 100 ms interval shows 500ms. Multipliers get an "x" suffix and loads a "%" suffix.
        /// </summary>
        void UpdateAcLabels()
        {
            TextBox_Min_Speed_AC.Text = CpuPowerController.AcLowThreshold.ToString() + "x";
            TextBox_Max_Speed_AC.Text = CpuPowerController.AcHighThreshold.ToString() + "x";
            TextBox_Min_Load_AC.Text = CpuPowerController.MinFrequency.ToString() + "%";
            TextBox_Max_Load_AC.Text = CpuPowerController.MaxFrequency.ToString() + "%";
            int min_n = CpuPowerController.AcSpeedUpSteps * DelayTimer.Interval;
            int max_n = CpuPowerController.AcSlowDownSteps * DelayTimer.Interval;
            LongLabel.Text = min_n + "ms";
            StartLabel.Text = max_n + "ms";
        }

        /// <summary>
        /// Same layout as UpdateAcLabels, but reads the DC fields and writes to the DC controls.
        /// </summary>
        void UpdateDcLabels()
        {
            TextBox_Min_Speed_DC.Text = CpuPowerController.DcLowThreshold + "x";
            TextBox_Max_Speed_DC.Text = CpuPowerController.DcHighThreshold + "x";
            TextBox_Min_Load_DC.Text = CpuPowerController.DcMinFrequency + "%";
            TextBox_Max_Load_DC.Text = CpuPowerController.DcMaxFrequency + "%";
            int min_n = CpuPowerController.DcSpeedUpSteps * DelayTimer.Interval;
            int max_n = CpuPowerController.DcSlowDownSteps * DelayTimer.Interval;
            MediumLabel.Text = min_n + "ms";
            ShortLabel.Text = max_n + "ms";
        }

        void OnOptionUpClick(object sender, System.EventArgs e)
        {
            ShowOptionPicker(true);
        }

        void OnOptionDownClick(object sender, System.EventArgs e)
        {
            ShowOptionPicker(false);
        }

        /// <summary>
        /// Moves the shared modeCombo over the minimum multiplier box and lists the choices that
        /// lie below the current maximum.
        /// </summary>
        void ShowOptionPicker(bool ac)
        {
            byte upper;
            byte current;
            if (ac)
            {
                upper = CpuPowerController.AcHighThreshold;
                current = CpuPowerController.AcLowThreshold;
            }
            else
            {
                upper = CpuPowerController.DcHighThreshold;
                current = CpuPowerController.DcLowThreshold;
            }

            // If another picker is open, its handlers are removed first, so only one set of
            // selector handlers is ever attached.
            if (pendingStep != 0)
            {
                DetachSelectorHandlers();
                pendingStep = 0;
            }

            if (ac)
            {
                modeCombo.Top = canvasPanel.Top + TextBox_Min_Speed_AC.Top;
                modeCombo.Left = canvasPanel.Left + TextBox_Min_Speed_AC.Left;
            }
            else
            {
                modeCombo.Top = canvasPanel.Top + TextBox_Min_Speed_DC.Top;
                modeCombo.Left = canvasPanel.Left + TextBox_Min_Speed_DC.Left;
            }
            // Moves the combo up 4 pixels from the text box and narrows it to 40 so it sits over
            // the box.
            modeCombo.Top -= 4;
            modeCombo.Width = 40;
            modeCombo.Items.Clear();

            int selected = 0;
            // Adds CodeTable entries in order until it reaches the one equal to upper, so each
            // item's index matches its CodeTable index. For example, with CodeTable {6,7,8,9,10},
            // upper 9 and current 7, the items are 6, 7 and 8, and index 1 is selected. If current
            // is not listed, index 0 is selected.
            for (int i = 0; i < CpuPowerController.CodeTable.Length; i++)
            {
                if (CpuPowerController.CodeTable[i] == upper)
                {
                    break;
                }
                modeCombo.Items.Add(CpuPowerController.CodeTable[i]);
                if (CpuPowerController.CodeTable[i] == current)
                {
                    selected = i;
                }
            }
            modeCombo.SelectedIndex = selected;

            // pendingStep tells the selector handlers which value is being edited: 1 for the AC
            // minimum, 11 for the DC minimum. 0 means no picker is active.
            if (ac)
            {
                pendingStep = 1;
            }
            else
            {
                pendingStep = 11;
            }
            AttachSelectorHandlers();
        }

        void OnSecondOptionUpClick(object sender, System.EventArgs e)
        {
            ShowSecondOptionPicker(true);
        }

        void OnSecondOptionDownClick(object sender, System.EventArgs e)
        {
            ShowSecondOptionPicker(false);
        }

        /// <summary>
        /// Moves modeCombo over the maximum multiplier box and lists the choices above the current
        /// minimum.
        /// </summary>
        void ShowSecondOptionPicker(bool ac)
        {
            byte upper;
            byte lower;
            if (ac)
            {
                upper = CpuPowerController.AcHighThreshold;
                lower = CpuPowerController.AcLowThreshold;
            }
            else
            {
                upper = CpuPowerController.DcHighThreshold;
                lower = CpuPowerController.DcLowThreshold;
            }

            if (pendingStep != 0)
            {
                DetachSelectorHandlers();
                pendingStep = 0;
            }

            if (ac)
            {
                modeCombo.Top = canvasPanel.Top + TextBox_Max_Speed_AC.Top;
                modeCombo.Left = canvasPanel.Left + TextBox_Max_Speed_AC.Left;
            }
            else
            {
                modeCombo.Top = canvasPanel.Top + TextBox_Max_Speed_DC.Top;
                modeCombo.Left = canvasPanel.Left + TextBox_Max_Speed_DC.Left;
            }
            modeCombo.Top -= 4;
            modeCombo.Width = 40;
            modeCombo.Items.Clear();

            int selected = 0;
            int count = 0;
            // Starts at CodeTable index 1 and keeps only entries greater than lower. The selected
            // index counts only the items kept. For example, with CodeTable {6,7,8,9,10}, lower 7
            // and upper 9, the items are 8, 9 and 10, and index 1 is selected.
            for (int i = 1; i < CpuPowerController.CodeTable.Length; i++)
            {
                if (CpuPowerController.CodeTable[i] > lower)
                {
                    modeCombo.Items.Add(CpuPowerController.CodeTable[i]);
                    count++;
                    if (CpuPowerController.CodeTable[i] == upper)
                    {
                        selected = count - 1;
                    }
                }
            }
            modeCombo.SelectedIndex = selected;

            // Step 2 marks the AC maximum and step 12 the DC maximum.
            if (ac)
            {
                pendingStep = 2;
            }
            else
            {
                pendingStep = 12;
            }
            AttachSelectorHandlers();
        }

        /// <summary>
        /// The AC minimum load box opens the sample list with true, and the DC box opens it with
        /// false.
        /// </summary>
        void OnMultiUpClick(object sender, System.EventArgs e)
        {
            RefreshSampleList(true);
        }

        void OnMultiDownClick(object sender, System.EventArgs e)
        {
            RefreshSampleList(false);
        }
    }
}
