/*
 * Turns the user's choices in a small floating selector (modeCombo) into power-plan, CPU-policy,
 * clock-modulation and brightness settings, and keeps the power-plan labels and battery tray icon
 * up to date. Clicking a value label moves modeCombo over that label, fills it with choices,
 * selects the current value and records a command code in pendingStep. ApplyPendingCommand later
 * writes the chosen value through the matching manager and SettingsStore, and CancelPendingCommand
 * drops it. pendingStep is the shared state: zero means no selector is open, and every path that
 * opens or closes one resets it. RefreshPowerPlanUi rebuilds the plan list and labels after each
 * change.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
	public partial class MainForm : Form
	{
		private void ApplyPendingCommand(object sender, EventArgs e)
		{
			// A zero code means no selector is open, so a stray event after an apply or cancel
			// does nothing.
			if (pendingStep == 0)
			{
				return;
			}

			// Handlers are detached before any value is written, while pendingStep still holds the
			// command that picks the branch below.
			DetachSelectorHandlers();
			int index;
			// Codes 1 to 6 are AC dynamic-switching values and 11 to 16 their DC twins, 50 to 55
			// are plan mode and processor states, 100 and 101 clock modulation, and 150 to 153
			// brightness levels; only 50 to 55 are set in this file.
			switch (pendingStep)
			{
				case 1:
					// The combo item text itself is the value, so for these cases it must parse as
					// a number from 0 to 255.
					CpuPowerController.AcLowThreshold = Convert.ToByte(modeCombo.Items[modeCombo.SelectedIndex]);
					SettingsStore.SetByte("CustomDynamicSwitching", "MinMultiAC", CpuPowerController.AcLowThreshold);
					break;
				case 2:
					CpuPowerController.AcHighThreshold = Convert.ToByte(modeCombo.Items[modeCombo.SelectedIndex]);
					SettingsStore.SetByte("CustomDynamicSwitching", "MaxMultiAC", CpuPowerController.AcHighThreshold);
					break;
				case 3:
					CpuPowerController.MinFrequency = Convert.ToByte(modeCombo.Items[modeCombo.SelectedIndex]);
					SettingsStore.SetByte("CustomDynamicSwitching", "MinLoadAC", CpuPowerController.MinFrequency);
					break;
				case 4:
					CpuPowerController.MaxFrequency = Convert.ToByte(modeCombo.Items[modeCombo.SelectedIndex]);
					SettingsStore.SetByte("CustomDynamicSwitching", "MaxLoadAC", CpuPowerController.MaxFrequency);
					break;
				case 5:
					// The item is a delay, and dividing it by DelayTimer.Interval gives a count of
					// timer ticks; for example, 2000 with an interval of 500 stores 4. Integer
					// division drops any remainder before the cast to byte.
					CpuPowerController.AcSpeedUpSteps = (byte)(Convert.ToInt32(modeCombo.Items[modeCombo.SelectedIndex]) / DelayTimer.Interval);
					SettingsStore.SetByte("CustomDynamicSwitching", "SpeedUpDelayAC", CpuPowerController.AcSpeedUpSteps);
					break;
				case 6:
					CpuPowerController.AcSlowDownSteps = (byte)(Convert.ToInt32(modeCombo.Items[modeCombo.SelectedIndex]) / DelayTimer.Interval);
					SettingsStore.SetByte("CustomDynamicSwitching", "SlowDownDelayAC", CpuPowerController.AcSlowDownSteps);
					break;
				case 11:
					CpuPowerController.DcLowThreshold = Convert.ToByte(modeCombo.Items[modeCombo.SelectedIndex]);
					SettingsStore.SetByte("CustomDynamicSwitching", "MinMultiDC", CpuPowerController.DcLowThreshold);
					break;
				case 12:
					CpuPowerController.DcHighThreshold = Convert.ToByte(modeCombo.Items[modeCombo.SelectedIndex]);
					SettingsStore.SetByte("CustomDynamicSwitching", "MaxMultiDC", CpuPowerController.DcHighThreshold);
					break;
				case 13:
					CpuPowerController.DcMinFrequency = Convert.ToByte(modeCombo.Items[modeCombo.SelectedIndex]);
					SettingsStore.SetByte("CustomDynamicSwitching", "MinLoadDC", CpuPowerController.DcMinFrequency);
					break;
				case 14:
					CpuPowerController.DcMaxFrequency = Convert.ToByte(modeCombo.Items[modeCombo.SelectedIndex]);
					SettingsStore.SetByte("CustomDynamicSwitching", "MaxLoadDC", CpuPowerController.DcMaxFrequency);
					break;
				case 15:
					CpuPowerController.DcSpeedUpSteps = (byte)(Convert.ToInt32(modeCombo.Items[modeCombo.SelectedIndex]) / DelayTimer.Interval);
					SettingsStore.SetByte("CustomDynamicSwitching", "SpeedUpDelayDC", CpuPowerController.DcSpeedUpSteps);
					break;
				case 16:
					CpuPowerController.DcSlowDownSteps = (byte)(Convert.ToInt32(modeCombo.Items[modeCombo.SelectedIndex]) / DelayTimer.Interval);
					SettingsStore.SetByte("CustomDynamicSwitching", "SlowDownDelayDC", CpuPowerController.DcSlowDownSteps);
					break;
				case 50:
					// For the mode selector the index is the value: 0 to 3 are the listed modes
					// and 4 is the "- SET DEFAULT -" entry.
					ApplyCpuSpeed((byte)modeCombo.SelectedIndex, true);
					break;
				case 51:
					ApplyCpuSpeed((byte)modeCombo.SelectedIndex, false);
					break;
				case 52:
					// In the 0% to 100% list the index equals the percentage, so it is passed
					// straight on as the processor-state value.
					ApplyProcessorState(0, (byte)modeCombo.SelectedIndex);
					break;
				case 53:
					ApplyProcessorState(1, (byte)modeCombo.SelectedIndex);
					break;
				case 54:
					ApplyProcessorState(2, (byte)modeCombo.SelectedIndex);
					break;
				case 55:
					ApplyProcessorState(3, (byte)modeCombo.SelectedIndex);
					break;
				case 100:
					index = modeCombo.SelectedIndex;
					// The index is stored as the modulation step, and the label shows the
					// resulting fraction times 100 as a percentage.
					PerfStateHelper.SetModulationStep((byte)index, true);
					SettingsStore.SetByte("ProcessorPolicy", "ClockModulationAC", (byte)index);
					AcThrottleLabel.Text = PerfStateHelper.AcModulation * 100f + "%";
					break;
				case 101:
					index = modeCombo.SelectedIndex;
					PerfStateHelper.SetModulationStep((byte)index, false);
					SettingsStore.SetByte("ProcessorPolicy", "ClockModulationDC", (byte)index);
					DcThrottleLabel.Text = PerfStateHelper.DcModulation * 100f + "%";
					break;
				case 150:
					index = modeCombo.SelectedIndex;
					// When BrightnessControl is available, the index is mapped through its
					// LevelTable and saved as an int under the ACPI keys. Otherwise the byte at
					// the same index of CpuDriver.SensorBuffer is saved under the Win keys. The
					// index must be valid for whichever table is used.
					if (ProfileLoader.BrightnessControl.IsAvailable)
					{
						int level = ProfileLoader.BrightnessControl.LevelTable[index];
						ProfileLoader.BrightnessControl.AcLevel = level;
						ProfileLoader.BrightnessControl.ApplyPowerState(true);
						SettingsStore.SetInt("LCD", "ACPIBrightnessLevelAC", level);
						AcLabel.Text = ProfileLoader.BrightnessControl.FormatLevelPercent(index);
					}
					else
					{
						byte level = CpuDriver.SensorBuffer[index];
						CpuDriver.LoadLevelHigh = level;
						CpuDriver.SetStressMode(true);
						SettingsStore.SetByte("LCD", "WinBrightnessLevelAC", level);
						AcLabel.Text = CpuDriver.FormatLoadPercent(level);
					}
					break;
				case 151:
					index = modeCombo.SelectedIndex;
					if (ProfileLoader.BrightnessControl.IsAvailable)
					{
						int level = ProfileLoader.BrightnessControl.LevelTable[index];
						ProfileLoader.BrightnessControl.BatteryLevel = level;
						ProfileLoader.BrightnessControl.ApplyPowerState(true);
						SettingsStore.SetInt("LCD", "ACPIBrightnessLevelDC_full", level);
						BrightnessFullLabel.Text = ProfileLoader.BrightnessControl.FormatLevelPercent(index);
					}
					else
					{
						byte level = CpuDriver.SensorBuffer[index];
						CpuDriver.LoadLevelFull = level;
						CpuDriver.SetStressMode(true);
						SettingsStore.SetByte("LCD", "WinBrightnessLevelDC_full", level);
						BrightnessFullLabel.Text = CpuDriver.FormatLoadPercent(level);
					}
					break;
				case 152:
					index = modeCombo.SelectedIndex;
					if (ProfileLoader.BrightnessControl.IsAvailable)
					{
						int level = ProfileLoader.BrightnessControl.LevelTable[index];
						ProfileLoader.BrightnessControl.DimLevel = level;
						ProfileLoader.BrightnessControl.ApplyPowerState(true);
						SettingsStore.SetInt("LCD", "ACPIBrightnessLevelDC_half", level);
						BrightnessHalfLabel.Text = ProfileLoader.BrightnessControl.FormatLevelPercent(index);
					}
					else
					{
						byte level = CpuDriver.SensorBuffer[index];
						CpuDriver.LoadLevelMid = level;
						CpuDriver.SetStressMode(true);
						SettingsStore.SetByte("LCD", "WinBrightnessLevelDC_half", level);
						BrightnessHalfLabel.Text = CpuDriver.FormatLoadPercent(level);
					}
					break;
				case 153:
					index = modeCombo.SelectedIndex;
					if (ProfileLoader.BrightnessControl.IsAvailable)
					{
						int level = ProfileLoader.BrightnessControl.LevelTable[index];
						ProfileLoader.BrightnessControl.BrightLevel = level;
						ProfileLoader.BrightnessControl.ApplyPowerState(true);
						SettingsStore.SetInt("LCD", "ACPIBrightnessLevelDC_empty", level);
						BrightnessDcLabel.Text = ProfileLoader.BrightnessControl.FormatLevelPercent(index);
					}
					else
					{
						byte level = CpuDriver.SensorBuffer[index];
						CpuDriver.LoadLevelIdle = level;
						CpuDriver.SetStressMode(true);
						SettingsStore.SetByte("LCD", "WinBrightnessLevelDC_empty", level);
						BrightnessDcLabel.Text = CpuDriver.FormatLoadPercent(level);
					}
					break;
			}

			// Codes below ن refresh the AC tooltip and labels, and codes from ن up to below ه
			// refresh the DC ones. Larger codes, including 50 to 55, refresh neither, because
			// their own branches already called RefreshPowerPlanUi.
			if (pendingStep < ن)
			{
				CpuPowerController.UpdateAcTooltip(this);
				UpdateAcLabels();
			}
			else if (pendingStep < ه)
			{
				CpuPowerController.UpdateDcTooltip(this);
				UpdateDcLabels();
			}
			// Clearing the code closes the cycle, so the guard at the top ignores further selector
			// events until a menu is opened again.
			pendingStep = 0;
		}
		
		/// <summary>
		/// Closes the selector without writing anything: handlers are detached and the code is
		/// cleared, and the labels keep their old values.
		/// </summary>
		private void CancelPendingCommand(object sender, EventArgs e)
		{
			if (pendingStep == 0)
			{
				return;
			}
			DetachSelectorHandlers();
			pendingStep = 0;
		}
		
		private void InitializeOnStartup()
		{
			// The tooltips are refreshed here only when the detected OS version value is below 3.
			if ((int)OsDetector.CurrentOsVersion < 3)
			{
				CpuPowerController.UpdateAcTooltip(this);
				CpuPowerController.UpdateDcTooltip(this);
			}
		}
		
		private void ShowInfoNotice(object sender, EventArgs e)
		{
			MessageBox.Show(CpuPowerController.AcTooltipText, Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}
		
		private void ShowSecondInfoNotice(object sender, EventArgs e)
		{
			MessageBox.Show(CpuPowerController.DcTooltipText, Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
		}

		private void LoadPolicyAndBindEvents()
		{
			// Reading Handle creates the window handle if needed, so notifications can be
			// registered before the form is shown.
			PowerPlanManager.RegisterPowerNotifications(Handle);

			if (PowerPlanManager.PolicyAvailable)
			{
				powerPlanPanel.Enabled = true;
				ConfigureSelectorAppearance();
				// The restricted-change flag defaults to true when nothing is stored. It is copied
				// into ࢅ before CheckedChanged is attached below, so loading it does not run
				// OnRestrictedChanged and write it straight back.
				PowerPlanManager.ApplyPending = SettingsStore.GetBool("ProcessorPolicy", "RestrictedPowerPlaneChange", true);
				ࢅ.Checked = PowerPlanManager.ApplyPending;
				// The saved plan falls back to the current plan and is read with the range 0 to
				// PlanCount - 1. The plan is switched only when the saved one differs.
				PowerPlanManager.LastSavedPowerPlane = SettingsStore.GetInt("ProcessorPolicy", "CurrentPowerPlane", PowerPlanManager.CurrentPowerPlane, 0, PowerPlanManager.PlanCount - 1);
				if (PowerPlanManager.CurrentPowerPlane != PowerPlanManager.LastSavedPowerPlane)
				{
					PowerPlanManager.SetActivePlan(PowerPlanManager.LastSavedPowerPlane);
				}

				RefreshPowerPlanUi();

				// Click handlers are attached only when a policy is available; the disabled panel
				// gets none.
				acModeLabel.Click += new EventHandler(OnAcModeClick);
				dcModeLabel.Click += new EventHandler(OnDcModeClick);
				acMinStateLabel.Click += new EventHandler(OnStep0Click);
				acMaxStateLabel.Click += new EventHandler(OnStep1Click);
				dcMinStateLabel.Click += new EventHandler(OnStep2Click);
				dcMaxStateLabel.Click += new EventHandler(OnStep3Click);
				ࡻ.Click += new EventHandler(OpenSystemTool);
				ࢅ.CheckedChanged += new EventHandler(OnRestrictedChanged);
			}
			else {
				powerPlanPanel.Enabled = false;
			}
		}
		
		private void RefreshIfChanged()
		{
		    if (PowerPlanManager.PolicyAvailable)
		    {
		        // The UI is rebuilt only when TryApplyPlan reports true.
		        if (PowerPlanManager.TryApplyPlan())
		            RefreshPowerPlanUi();
		    }
		}
		
		private void RefreshPowerPlanUi()
		{
			// Unhooking first keeps the Clear, Add and SelectedIndex steps below from firing
			// OnPowerPlaneChanged. That handler would call SetActivePlan and then this method
			// again. Removing a handler that is not attached does nothing.
			powerPlanCombo.SelectedIndexChanged -= new EventHandler(OnPowerPlaneChanged);

			powerPlanCombo.Items.Clear();
			for (int i = 0; i < PowerPlanManager.PlanCount; i++)
			{
				powerPlanCombo.Items.Add(PowerPlanManager.PlanNames[i]);
			}

			// CurrentPowerPlane must be below PlanCount, or setting SelectedIndex throws.
			powerPlanCombo.SelectedIndex = PowerPlanManager.CurrentPowerPlane;
			powerPlanCombo.SelectedIndexChanged += new EventHandler(OnPowerPlaneChanged);
			ApplyModeEnabled(true);

			acModeLabel.Text = GetPowerModeText(PowerPolicy.AcPolicyValue);
			dcModeLabel.Text = GetPowerModeText(PowerPolicy.DcPolicyValue);

			// All four percentage labels come from the current plan's entry, so they change
			// together when the plan changes.
			int b = PowerPlanManager.CurrentPowerPlane;
			acMinStateLabel.Text = PowerPlanManager.PlanSettingsList[b].MinDynamicAc + "%";
			acMaxStateLabel.Text = PowerPlanManager.PlanSettingsList[b].MaxDynamicAc + "%";
			dcMinStateLabel.Text = PowerPlanManager.PlanSettingsList[b].MinDynamicDc + "%";
			dcMaxStateLabel.Text = PowerPlanManager.PlanSettingsList[b].MaxDynamicDc + "%";
		}
		
		private void ApplyModeEnabled(bool enabled)
		{
		    // When OnAcPower is true the AC policy value is applied, and otherwise the DC one.
		    if (BatteryMonitor.OnAcPower)
		        ApplyPolicyState(PowerPolicy.AcPolicyValue, enabled);
		    else
		        ApplyPolicyState(PowerPolicy.DcPolicyValue, enabled);
		}

	    private void ApplyCpuSpeed(byte speed, bool isAc)
		{
			// The UI is rebuilt even after a failed write, so the labels show what the plan
			// actually holds rather than the rejected choice.
			if (!PowerPlanManager.WritePlanValues(isAc, speed))
			{
				ShowStaticError("Error on changing the CPU Speed");
			}
			RefreshPowerPlanUi();
		}
		
		private void ApplyProcessorState(byte step, byte value)
		{
			if (!PowerPlanManager.WritePlanSetting(step, value))
			{
				ShowStaticError("Error on changing the processor state");
			}
			RefreshPowerPlanUi();
		}

		private void OnPowerPlaneChanged(object sender, EventArgs e)
		{
			// The combo index is used as the plan number, which works because RefreshPowerPlanUi
			// adds PlanNames in plan order.
			PowerPlanManager.SetActivePlan(powerPlanCombo.SelectedIndex);
			RefreshPowerPlanUi();
		}
		
		private void OnRestrictedChanged(object sender, EventArgs e)
		{
		    // The checkbox state is applied and saved right away, with no pending command.
		    PowerPlanManager.ApplyPending = ࢅ.Checked;
		    SettingsStore.SetBool("ProcessorPolicy", "RestrictedPowerPlaneChange", PowerPlanManager.ApplyPending);
		}

		private void OnAcModeClick(object sender, EventArgs e)
		{
			ShowModeMenu(true);
		}

		private void OnDcModeClick(object sender, EventArgs e)
		{
			ShowModeMenu(false);
		}

		private void ShowModeMenu(bool isAc)
		{
			// An already open selector is abandoned without applying its value before the combo is
			// reused for this label.
			if (pendingStep != 0)
			{
				DetachSelectorHandlers();
				pendingStep = 0;
			}

			if (isAc)
			{
				// Adding the panel, group and label offsets gives the label's position in form
				// coordinates. Subtracting 4 below places the combo just over the label.
				modeCombo.Top = powerPlanPanel.Top + powerPlanStateGroup.Top + acModeLabel.Top;
				modeCombo.Left = powerPlanPanel.Left + powerPlanStateGroup.Left + acModeLabel.Left;
			}
			else
			{
				modeCombo.Top = powerPlanPanel.Top + powerPlanStateGroup.Top + dcModeLabel.Top;
				modeCombo.Left = powerPlanPanel.Left + powerPlanStateGroup.Left + dcModeLabel.Left;
			}
			modeCombo.Top -= 4;
			modeCombo.Left -= 4;
			modeCombo.Width = 135;
			modeCombo.Items.Clear();

			modeCombo.Items.Add("Max. Performance");
			modeCombo.Items.Add("Battery optimized");
			modeCombo.Items.Add("Max. Battery");
			modeCombo.Items.Add("Dynamic switching");
			modeCombo.Items.Add("- SET DEFAULT -");

			if (isAc)
			{
				// The policy value doubles as the list index, so it must be from 0 to 4 or setting
				// SelectedIndex throws. The code is set and handlers attached only after this, so
				// the initial selection does not start an apply.
				modeCombo.SelectedIndex = (int)PowerPolicy.AcPolicyValue;
				pendingStep = 50;
			}
			else
			{
				modeCombo.SelectedIndex = (int)PowerPolicy.DcPolicyValue;
				pendingStep = 51;
			}
			AttachSelectorHandlers();
		}

		private void OnStep0Click(object sender, EventArgs e)
		{
			ShowStepMenu(0);
		}

		private void OnStep1Click(object sender, EventArgs e)
		{
			ShowStepMenu(1);
		}

		private void OnStep2Click(object sender, EventArgs e)
		{
			ShowStepMenu(2);
		}
		
		private void OnStep3Click(object sender, EventArgs e)
		{
			ShowStepMenu(3);
		}
		
		/// <summary>
		/// Works like ShowModeMenu for the four min and max processor-state labels: step 0 to 3
		/// picks the label and sets command code 52 + step.
		/// </summary>
		private void ShowStepMenu(byte step)
		{
			if (pendingStep != 0)
			{
				DetachSelectorHandlers();
				pendingStep = 0;
			}

			switch (step)
			{
				case 0:
					modeCombo.Top = powerPlanPanel.Top + powerPlanStateGroup.Top + acMinStateLabel.Top;
					modeCombo.Left = powerPlanPanel.Left + powerPlanStateGroup.Left + acMinStateLabel.Left;
					break;
				case 1:
					modeCombo.Top = powerPlanPanel.Top + powerPlanStateGroup.Top + acMaxStateLabel.Top;
					modeCombo.Left = powerPlanPanel.Left + powerPlanStateGroup.Left + acMaxStateLabel.Left;
					break;
				case 2:
					modeCombo.Top = powerPlanPanel.Top + powerPlanStateGroup.Top + dcMinStateLabel.Top;
					modeCombo.Left = powerPlanPanel.Left + powerPlanStateGroup.Left + dcMinStateLabel.Left;
					break;
				case 3:
					modeCombo.Top = powerPlanPanel.Top + powerPlanStateGroup.Top + dcMaxStateLabel.Top;
					modeCombo.Left = powerPlanPanel.Left + powerPlanStateGroup.Left + dcMaxStateLabel.Left;
					break;
			}
			modeCombo.Top -= 4;
			modeCombo.Left -= 4;
			modeCombo.Width = 60;
			modeCombo.Items.Clear();

			// Items 0 to 100 make index and percentage equal, so a stored value above 100 would
			// make the SelectedIndex assignment below throw.
			for (int i = 0; i <= 100; i++)
			{
				modeCombo.Items.Add(i + "%");
			}

			switch (step)
			{
				case 0:
					modeCombo.SelectedIndex = (int)PowerPlanManager.PlanSettingsList[PowerPlanManager.CurrentPowerPlane].MinDynamicAc;
					pendingStep = 52;
					break;
				case 1:
					modeCombo.SelectedIndex = (int)PowerPlanManager.PlanSettingsList[PowerPlanManager.CurrentPowerPlane].MaxDynamicAc;
					pendingStep = 53;
					break;
				case 2:
					modeCombo.SelectedIndex = (int)PowerPlanManager.PlanSettingsList[PowerPlanManager.CurrentPowerPlane].MinDynamicDc;
					pendingStep = 54;
					break;
				case 3:
					modeCombo.SelectedIndex = (int)PowerPlanManager.PlanSettingsList[PowerPlanManager.CurrentPowerPlane].MaxDynamicDc;
					pendingStep = 55;
					break;
			}
			AttachSelectorHandlers();
		}
		
		/// <summary>
		/// Copies the current battery status into form fields, refreshes the charge state and
		/// display, and then decides whether the tray icon is shown.
		/// </summary>
		public void UpdateTrayIcon()
		{
			highlightColor = BatteryMonitor.CurrentStatus.TimeRemaining;
			errorCode = BatteryMonitor.CurrentStatus.DischargeRate;
			autoRefresh = BatteryMonitor.OnAcPower;
			highLevel = BatteryMonitor.CurrentStatus.Percent;
			UpdateChargeState();
			RefreshDisplay();

			ShowPrimaryBattery();

			// The icon stays hidden unless both extraFlagOne and extraFlagThree are set.
			if (!BatterySettingsForm.extraFlagOne || !BatterySettingsForm.extraFlagThree)
			{
				BatteryTrayIcon.Visible = false;
				return;
			}

			// When OnAcPower is true the icon shows only if stIconOnAcChecked is set.
			if (BatteryMonitor.OnAcPower && !BatterySettingsForm.stIconOnAcChecked)
			{
				BatteryTrayIcon.Visible = false;
				return;
			}

			// The icon is drawn from the fields copied above before it is made visible, so it
			// never appears with an old image.
			DrawSummaryIcon();
			BatteryTrayIcon.Visible = true;
		}
	}
}
