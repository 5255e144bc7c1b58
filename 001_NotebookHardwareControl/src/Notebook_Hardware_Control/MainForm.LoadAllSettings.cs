/*
 * Loads or reloads the settings of every area of the main window and attaches the control event
 * handlers. On a reload it first freezes the poll scheduler, the delay timer, the form, the tray
 * menu and any open child windows, and detaches the handlers so that filling in values does not
 * run them. It then runs the loaders, choosing each by CPU family, OS version, battery count,
 * graphics vendor and brightness support, and reattaches some handlers along the way. A reload
 * ends by refreshing the open child windows and unfreezing everything. Any exception shows an
 * error and shuts the program down.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// When reload is false this is the first load, and one-time setup runs: fonts, cursors,
		/// tooltips, disabling the core controls when the CPU family is zero, and the first
		/// graphics adapter reads. When reload is true, everything outside those blocks runs again
		/// on controls that already hold values.
		/// </summary>
		public void LoadAllSettings(bool reload)
		{
			// Initialized is set to reload, so the later checks of Initialized and of !reload are
			// two views of the same flag.
			Initialized = reload;
			try
			{
				if (Initialized)
				{
					// This pause pairs with ResumeTimer at the end of the reload branch. If an
					// exception is thrown in between, the resume is never reached, and the catch
					// block shuts the program down instead.
					ProfileLoader.PollScheduler.PauseTimer();
					this.DelayTimer.Enabled = false;
					this.Enabled = false;
					this.TrayMenu.Enabled = false;
					// Each child window is disabled only if its own static flag shows it is
					// active. The same three flags are checked again at the end, where the same
					// windows are reloaded and re-enabled.
					if (TrayIconOptions.isFormActive)
					{
						this.trayIconOptions.Enabled = false;
					}
					if (BatterySettingsForm.isInitializing)
					{
						this.batterySettingsForm.Enabled = false;
					}
					if (DebuggerWindow.KeepRunning)
					{
						this.DebuggerDialog.Enabled = false;
					}

					// Removing a handler that is not attached does nothing in a C# event, so every
					// line here is harmless on any reload. This step matters for the handlers that
					// are re-added with += later in this method: without it, each reload would
					// attach another copy, and the handler would run several times for each
					// change.
					this.systemTrayIconCheck.CheckedChanged -= OnSystemTrayIconCheckedChanged;
					this.taskbarIconCheck.CheckedChanged -= OnTaskbarIconCheckedChanged;
					this.batteryDetailsButton.Click -= ShowBatteryDetails;
					this.refreshBatteryButton.Click -= RefreshReadings;
					this.acSpeedCombo.SelectedIndexChanged -= OnAcThrottleChanged;
					this.dcSpeedCombo.SelectedIndexChanged -= OnDcThrottleChanged;
					this.PowerSchemeCheckBox.CheckedChanged -= OnSchemeToggleChanged;
					this.ComboBox_TurboMode.SelectedIndexChanged -= OnPowerSchemeSelected;
					this.VoltageSpecLabel.Click -= OpenVoltageHelpClick;
					this.QuinaryActionBox.Click -= OpenVoltageHelpClick;
					this.ApplyAllButton.Click -= ApplyAllSettings;
					this.ApplyButton.Click -= StartTest;
					this.CustomMultiplierCheckBox.CheckedChanged -= OnCustomMultiplierChanged;
					this.Core0Enabled.CheckedChanged -= OnEnable0Toggled;
					this.Core1Enabled.CheckedChanged -= OnEnable1Toggled;
					this.Core2Enabled.CheckedChanged -= OnEnable2Toggled;
					this.Core3Enabled.CheckedChanged -= OnEnable3Toggled;
					this.Core4Enabled.CheckedChanged -= OnEnable4Toggled;
					this.Core5Enabled.CheckedChanged -= OnEnable5Toggled;
					this.Core6Enabled.CheckedChanged -= OnEnable6Toggled;
					this.Core7Enabled.CheckedChanged -= OnEnable7Toggled;
					this.Core0Voltage.SelectedIndexChanged -= OnCore0Changed;
					this.Core1Voltage.SelectedIndexChanged -= OnCore1Changed;
					this.Core2Voltage.SelectedIndexChanged -= OnCore2Changed;
					this.Core3Voltage.SelectedIndexChanged -= OnCore3Changed;
					this.Core4Voltage.SelectedIndexChanged -= OnCore4Changed;
					this.Core5Voltage.SelectedIndexChanged -= OnCore5Changed;
					this.Core6Voltage.SelectedIndexChanged -= OnCore6Changed;
					this.Core7Voltage.SelectedIndexChanged -= OnCore7Changed;
					this.Core0Multiplier.SelectedIndexChanged -= OnCore0Updated;
					this.Core1Multiplier.SelectedIndexChanged -= OnCore1Updated;
					this.Core2Multiplier.SelectedIndexChanged -= OnCore2Updated;
					this.Core3Multiplier.SelectedIndexChanged -= OnCore3Updated;
					this.Core4Multiplier.SelectedIndexChanged -= OnCore4Updated;
					this.Core5Multiplier.SelectedIndexChanged -= OnCore5Updated;
					this.Core6Multiplier.SelectedIndexChanged -= OnCore6Updated;
					this.Core7Multiplier.SelectedIndexChanged -= OnCore7Updated;

					// The OS version threshold of 3 separates two sets of handlers. Only the set
					// that matches the running OS is detached. The same threshold decides which
					// panels are shown, which loaders run and whether the speed icon may be shown.
					if ((int)OsDetector.CurrentOsVersion < 3)
					{
						this.CheckBox_AutoTurbo_On.CheckedChanged -= OnDynamicSwitchingToggled;
						this.CheckBox_Low_Min_Speedup.CheckedChanged -= OnMinMaxMultiOnlyChanged;
						this.TextBox_Min_Speed_AC.Click -= OnOptionUpClick;
						this.TextBox_Max_Speed_AC.Click -= OnSecondOptionUpClick;
						this.TextBox_Min_Load_AC.Click -= OnMultiUpClick;
						this.TextBox_Max_Load_AC.Click -= OnCaptureStartClick;
						this.LongLabel.Click -= OnFilterAllClick;
						this.StartLabel.Click -= OnFilterOneClick;
						this.PrimaryActionBox.Click -= ShowInfoNotice;
						this.TextBox_Min_Speed_DC.Click -= OnOptionDownClick;
						this.TextBox_Max_Speed_DC.Click -= OnSecondOptionDownClick;
						this.TextBox_Min_Load_DC.Click -= OnMultiDownClick;
						this.TextBox_Max_Load_DC.Click -= OnCaptureStopClick;
						this.MediumLabel.Click -= OnFilterTwoClick;
						this.ShortLabel.Click -= OnFilterThreeClick;
						this.SecondaryActionBox.Click -= ShowSecondInfoNotice;
					}
					else
					{
						this.acModeLabel.Click -= OnAcModeClick;
						this.dcModeLabel.Click -= OnDcModeClick;
						this.acMinStateLabel.Click -= OnStep0Click;
						this.acMaxStateLabel.Click -= OnStep1Click;
						this.dcMinStateLabel.Click -= OnStep2Click;
						this.dcMaxStateLabel.Click -= OnStep3Click;
						this.ࡻ.Click -= OpenSystemTool;
						this.ࢅ.CheckedChanged -= OnRestrictedChanged;
					}

					this.AcThrottleLabel.Click -= OnAcModulationClick;
					this.DcThrottleLabel.Click -= OnDcModulationClick;
					this.AcLabel.Click -= OnTrackZeroClick;
					this.BrightnessFullLabel.Click -= OnTrackOneClick;
					this.BrightnessHalfLabel.Click -= OnTrackTwoClick;
					this.BrightnessDcLabel.Click -= OnTrackThreeClick;
					this.showTrayCheck.CheckedChanged -= OnShowClockTrayChanged;
					this.powerplayEnableCheck.CheckedChanged -= OnPowerplayEnableChanged;
					this.powerplayCheck.CheckedChanged -= OnPowerplayChanged;
					this.onlineTrack.Scroll -= OnOnlineSaveScrolled;
					this.highBatteryTrack.Scroll -= OnHighBatteryScrolled;
					this.lowBatteryTrack.Scroll -= OnLowBatteryScrolled;
					this.clock01FrequencyLabel.Click -= OnClock01LabelClick;
					this.clock02FrequencyLabel.Click -= OnClock02LabelClick;
					this.clock01Check.CheckedChanged -= OnUseClock01Changed;
					this.clock02Check.CheckedChanged -= OnUseClock02Changed;
					this.powerMizerCheck.CheckedChanged -= OnPowerMizerEnableChanged;
					this.acModeTrack.Scroll -= OnAcModeScrolled;
					this.dcModeTrack.Scroll -= OnDcModeScrolled;
					this.clockDownCheckBox.CheckedChanged -= OnClockDownCheckChanged;
					this.acpiCheckBox.CheckedChanged -= OnAcpiCheckChanged;
					this.debuggerIcon.Click -= OnDebuggerIconClick;
					this.debuggerLabel.Click -= OnDebuggerLabelClick;
					this.ClockDownTempLabel.Click -= OnClockDownTempClick;
					this.ShutdownTempLabel.Click -= OnShutdownTempClick;
					this.configIcon.Click -= OnConfigIconClick;
					this.configLabel.Click -= OnConfigLabelClick;
					this.diskCombo.SelectedIndexChanged -= OnDiskSelectionChanged;
					this.acousticCombo.SelectedIndexChanged -= OnAcousticChanged;
					this.apmCombo.SelectedIndexChanged -= OnApmChanged;
					this.BatteryStandbyCombo.SelectedIndexChanged -= OnOnlineIdleChanged;
					this.AcStandbyCombo.SelectedIndexChanged -= OnBatteryIdleChanged;
					this.ConfigureLabel.Click -= OnLabelClick;
					this.ConfigureIcon.Click -= OnIconClick;
					this.enableMonitoringCheck.CheckedChanged -= OnEnableMonitoringChanged;
					this.disableOnDcCheck.CheckedChanged -= OnDisableOnDcChanged;
					this.TempWarningLabel.Click -= OnTempWarningClick;
					this.TempShutdownLabel.Click -= OnTempShutdownClick;
				}

				// These two loaders run on both first load and reload, before any family or OS
				// check.
				LoadSettings2();
				LoadSettings3();
				// A nonzero CPU family enables multiplier loading and starts the monitor. A zero
				// family skips both, and on first load the per-core and voltage controls are
				// disabled below.
				if (CpuControl.Family != 0)
				{
					LoadMultiplierRange();
					CpuMonitor.Start();
				}

				// Fonts, cursors and tooltips set here stay on the controls after a reload, so
				// this block runs only once.
				if (!reload)
				{
					if (CpuControl.Family != 0)
					{
						this.VoltageSpecLabel.Text = CpuControl.VoltageSpecText;
						// The label is styled as a link, with an underline and a hand cursor on it
						// and on its icon, only when HasVoltageSpecLink is true. The click
						// handlers are attached later only when the family is nonzero.
						if (CpuControl.HasVoltageSpecLink)
						{
							this.VoltageSpecLabel.Font = new Font("Verdana", 8.25f, FontStyle.Underline);
							this.QuinaryActionBox.Cursor = Cursors.Hand;
							this.VoltageSpecLabel.Cursor = Cursors.Hand;
							this.toolTip.SetToolTip(this.QuinaryActionBox, "Show Voltage Specifications");
							this.toolTip.SetToolTip(this.VoltageSpecLabel, "Show Voltage Specifications");
						}
					}
					else
					{
						this.FooterMultiplierLabel.Enabled = true;
						this.FooterVoltageLabel.Enabled = true;
						this.Core0Enabled.Enabled = false;
						this.Core1Enabled.Enabled = false;
						this.Core2Enabled.Enabled = false;
						this.Core3Enabled.Enabled = false;
						this.Core4Enabled.Enabled = false;
						this.Core5Enabled.Enabled = false;
						this.Core6Enabled.Enabled = false;
						this.Core7Enabled.Enabled = false;
						this.VoltageSpecLabel.Enabled = false;
						this.QuinaryActionBox.Enabled = false;
						this.MultiplierLabel.Enabled = false;
						this.VoltageLabel.Enabled = false;
						this.VoltageTableLabel.Enabled = false;
						this.CustomVoltageLabel.Enabled = false;
						this.CustomMultiplierCheckBox.Enabled = false;
						this.CustomMultiplierLabel.Enabled = false;
						this.TrayMultiplierLabel.Enabled = false;
						this.TrayVoltageLabel.Enabled = false;
						this.TrayMultiplierBox.Enabled = false;
						this.TrayVoltageBox.Enabled = false;
					}
				}

				if (ProfileEditorForm.ProfileCount != 0)
				{
					// Interlocked.Exchange writes 1 to the shared ModeChanged field as one atomic
					// operation, so another thread reading it never sees a partial write.
					Interlocked.Exchange(ref BatteryOverlayController.SharedState.ModeChanged, 1L);
				}

				// The two layouts are exclusive. Version 3 or higher shows only the policy panel,
				// and below 3 the content and canvas panels are shown instead.
				if ((int)OsDetector.CurrentOsVersion >= 3)
				{
					this.policyPanel.Visible = true;
					this.contentPanel.Visible = false;
					this.canvasPanel.Visible = false;
					LoadPolicyAndBindEvents();
					TrayIconOptions.showCpuSpeedIcon = SettingsStore.GetBool("ProcessorPolicy", "ShowCPUspeedIcon", true);
				}
				else
				{
					this.policyPanel.Visible = false;
					this.contentPanel.Visible = true;
					this.canvasPanel.Visible = true;
					PowerPolicy.Initialize();
					// The power settings load if the policy initialized or the CPU family is
					// nonzero. When both fail, the throttle and power-mode controls are disabled.
					if (PowerPolicy.Succeeded || CpuControl.Family != 0)
					{
						InitializePowerSettings();
						TrayIconOptions.showCpuSpeedIcon = SettingsStore.GetBool("ProcessorPolicy", "ShowCPUspeedIcon", true);
					}
					else
					{
						this.throttleCheck.Enabled = false;
						this.acSpeedCombo.Enabled = false;
						this.dcSpeedCombo.Enabled = false;
						this.throttleHintLabel.Visible = false;
						this.throttleInfoLabel.Visible = false;
						this.CheckBox_AutoTurbo_On.Enabled = false;
						this.AcPowerLabel.Enabled = false;
						this.BatteryPowerLabel.Enabled = false;
						this.powerModeLabel.Enabled = false;
						this.powerModeMirrorLabel.Enabled = false;
					}
					// This check is separate from the one above, so the scheme controls are
					// disabled whenever the policy failed, even when a nonzero family let
					// InitializePowerSettings run.
					if (!PowerPolicy.Succeeded)
					{
						this.powerSchemeLabel.Enabled = false;
						this.powerSchemeOptionCheck.Enabled = false;
						this.ComboBox_TurboMode.Enabled = false;
						this.PowerSchemeCheckBox.Enabled = false;
					}
				}

				// When the service is not enabled, the whole page group is disabled instead of
				// loading clock modulation.
				if (PerfStateHelper.ServiceEnabled)
				{
					LoadClockModulation();
				}
				else
				{
					this.pageGroup.Enabled = false;
				}

				// The voltage and multiplier handlers are attached only after LoadVoltageTable has
				// filled the combos, so loading does not run them. When the family is zero they
				// stay detached after a reload.
				if (CpuControl.Family != 0)
				{
					LoadVoltageTable();
					this.VoltageSpecLabel.Click += OpenVoltageHelpClick;
					this.QuinaryActionBox.Click += OpenVoltageHelpClick;
					this.ApplyAllButton.Click += ApplyAllSettings;
					this.ApplyButton.Click += StartTest;
					this.CustomMultiplierCheckBox.CheckedChanged += OnCustomMultiplierChanged;
					this.Core0Enabled.CheckedChanged += OnEnable0Toggled;
					this.Core1Enabled.CheckedChanged += OnEnable1Toggled;
					this.Core2Enabled.CheckedChanged += OnEnable2Toggled;
					this.Core3Enabled.CheckedChanged += OnEnable3Toggled;
					this.Core4Enabled.CheckedChanged += OnEnable4Toggled;
					this.Core5Enabled.CheckedChanged += OnEnable5Toggled;
					this.Core6Enabled.CheckedChanged += OnEnable6Toggled;
					this.Core7Enabled.CheckedChanged += OnEnable7Toggled;
					this.Core0Voltage.SelectedIndexChanged += OnCore0Changed;
					this.Core1Voltage.SelectedIndexChanged += OnCore1Changed;
					this.Core2Voltage.SelectedIndexChanged += OnCore2Changed;
					this.Core3Voltage.SelectedIndexChanged += OnCore3Changed;
					this.Core4Voltage.SelectedIndexChanged += OnCore4Changed;
					this.Core5Voltage.SelectedIndexChanged += OnCore5Changed;
					this.Core6Voltage.SelectedIndexChanged += OnCore6Changed;
					this.Core7Voltage.SelectedIndexChanged += OnCore7Changed;
					this.Core0Multiplier.SelectedIndexChanged += OnCore0Updated;
					this.Core1Multiplier.SelectedIndexChanged += OnCore1Updated;
					this.Core2Multiplier.SelectedIndexChanged += OnCore2Updated;
					this.Core3Multiplier.SelectedIndexChanged += OnCore3Updated;
					this.Core4Multiplier.SelectedIndexChanged += OnCore4Updated;
					this.Core5Multiplier.SelectedIndexChanged += OnCore5Updated;
					this.Core6Multiplier.SelectedIndexChanged += OnCore6Updated;
					this.Core7Multiplier.SelectedIndexChanged += OnCore7Updated;
				}

				// Below OS version 3, a zero family disables the dynamic switching group and its
				// checkbox. At version 3 or higher, only a nonzero family refreshes the CPU power
				// control states.
				if ((int)OsDetector.CurrentOsVersion < 3)
				{
					if (CpuControl.Family != 0)
					{
						LoadDynamicSwitchingSettings();
					}
					else
					{
						this.CheckBox_AutoTurbo_On.Enabled = false;
						this.dynamicSwitchingGroup.Enabled = false;
						SetControlsEnabled2(false);
					}
				}
				else if (CpuControl.Family != 0)
				{
					CpuPowerController.RefreshControlStates(this);
				}

				// BatteryCount is unsigned, so only exactly zero takes the else branch. In that
				// branch the details button keeps no Click handler, because the handler was
				// removed above and is not added again.
				if (BatteryMonitor.BatteryCount != 0u)
				{
					RefreshBatteryList();
					this.refreshBatteryButton.Enabled = true;
					this.refreshBatteryButton.Visible = true;
					this.batteryDetailsButton.Click += ShowBatteryDetails;
					this.refreshBatteryButton.Click += RefreshReadings;
				}
				else
				{
					this.refreshBatteryButton.Enabled = false;
					this.refreshBatteryButton.Visible = false;
				}

				if (!reload)
				{
					this.toolTip.SetToolTip(this.batteryVoltageLabel, "Indicates the current voltage of the battery.");
					this.toolTip.SetToolTip(this.remainingCapacityLabel, "Indicates the current capacity (remaining wattage).");
					this.toolTip.SetToolTip(this.fullChargeCapacityLabel, "Indicates the current full charge capacity of the battery. It can be a smaller\nvalue than Designed Capacity because of battery wear.");
					this.toolTip.SetToolTip(this.chemistryLabel, "Indicates the chemistry of the battery.");
					this.toolTip.SetToolTip(this.manufacturerLabel, "Indicates the manufacturer of the battery.");
					this.toolTip.SetToolTip(this.wearLevelLabel, "Indicates how much Full Charge Capacity has become less compared with\nDesigned Capacity. A battery wears gradually as it goes through charge\nand discharge cycles or secular charge, and its capacity decreases.");
				}

				// This applies the icon flags to the tray icons. The speed icon's visibility
				// changes only under the condition below, and otherwise keeps whatever visibility
				// it already had.
				this.DischargeTrayIcon.Visible = TrayIconOptions.showCpuClockIcon;

				if (PowerPolicy.Succeeded || CpuControl.Family != 0 || (int)OsDetector.CurrentOsVersion >= 3)
				{
					this.ChargeTrayIcon.Visible = TrayIconOptions.showCpuSpeedIcon;
				}
				this.FirstStatusIcon.Visible = TrayIconOptions.showCpuLoadIcon;
				this.ThirdStatusIcon.Visible = TrayIconOptions.showCpuTempIcon;
				this.SecondStatusIcon.Visible = TrayIconOptions.showHdTempIcon;

				// If all five icon flags are false, the clock icon is forced on so that at least
				// one tray icon remains. The choice is saved to the Taskbar setting and the
				// thresholds are reset.
				if (!TrayIconOptions.showCpuClockIcon && !TrayIconOptions.showCpuLoadIcon && !TrayIconOptions.showCpuSpeedIcon && !TrayIconOptions.showCpuTempIcon && !TrayIconOptions.showHdTempIcon)
				{
					TrayIconOptions.showCpuClockIcon = true;
					this.DischargeTrayIcon.Visible = true;
					SettingsStore.SetString("Taskbar", "ShowCPUclockIcon", string.Intern(global::Literals.StringUnpacker.Unpack("", 1955140260)));
					ResetThresholds(true);
				}

				UpdateTrayState();
				UpdateTrayIcon();
				SetupControls();

				// The profile menu and buttons are shown or hidden only on first load, based on
				// whether any profiles exist. The device is also configured and the summary text
				// set once here.
				if (!reload)
				{
					if (ProfileEditorForm.ProfileCount != 0)
					{
						ShowProfileMenu();
						ShowProfileButtons();
					}
					else
					{
						HideProfileMenu();
						HideProfileButtons();
					}
					DeviceConfigurator.ConfigureDevice();
					this.summaryLabel.Text = AlertHelper.GetSummary();
				}

				// Each graphics vendor gets its own panel. An ATI adapter shows the side panel, an
				// Nvidia adapter shows the top panel, and any other vendor also shows the side
				// panel and only updates the ATI controls.
				if (GraphicsAdapter.Vendor == GraphicsAdapter.VendorKind.Ati)
				{
					this.sidePanel.Visible = true;
					if (!reload)
					{
						ClockControl.Initialize();
						AtiClockControl.Initialize();
						if (GraphicsAdapter.HasClockInfo)
						{
							// The size and position changes are relative, with width and height
							// grown by 2 and the icon moved 4 left and 3 up. Repeating them on
							// each reload would make the change build up, which is one reason this
							// block sits under !reload.
							this.clockInfoIcon.Width += 2;
							this.clockInfoIcon.Height += 2;
							this.clockInfoIcon.Left -= 4;
							this.clockInfoIcon.Top -= 3;
							this.clockInfoIcon.Image = this.powerplayIcon.Image;
							this.toolTip.SetToolTip(this.clockInfoIcon, "ATI clock information");
							this.coreClockLabel.Text = "ATI Core:";
							this.virtualMemoryTip.Text = "ATI Memory:";
							this.toolTip.SetToolTip(this.coreClockLabel, "ATI Core Clock");
							this.toolTip.SetToolTip(this.virtualMemoryTip, "ATI Memory Clock");
						}
					}
					// The ATI settings load only if either source reports data, while
					// UpdateAtiControls runs in every case.
					if (ClockControl.Available || AtiClockControl.DataLoaded)
					{
						LoadAtiSettings();
					}
					UpdateAtiControls();
				}
				else if (GraphicsAdapter.Vendor == GraphicsAdapter.VendorKind.Nvidia)
				{
					this.topPanel.Visible = true;
					if (!reload)
					{
						// The levels are read only on first load, so on later reloads
						// lastReadSucceeded still holds the result of that first read and decides
						// whether the PowerMizer settings load.
						PowerModeController.TryReadLevels();
						if (!PowerModeController.lastReadSucceeded)
						{
							this.powerMizerModeLabel.Enabled = false;
							this.powerMizerLevelTrack.Enabled = false;
							this.powerMizerCheck.Enabled = false;
							this.powerMizerIcon.Enabled = false;
							this.powerMizerGroup.Enabled = false;
						}
					}
					if (PowerModeController.lastReadSucceeded)
					{
						LoadPowerMizerSettings();
						PowerModeController.SyncLevels();
					}
				}
				else
				{
					this.sidePanel.Visible = true;
					UpdateAtiControls();
				}

				if (ProfileLoader.BrightnessControl.IsAvailable)
				{
					InitializeAcpiBrightness();
					this.brightnessGroup.Visible = true;
					// The group stays visible, but it is enabled only when ApplyPowerState(true)
					// returns true.
					this.brightnessGroup.Enabled = ProfileLoader.BrightnessControl.ApplyPowerState(true);
				}
				else
				{
					// Without the ACPI brightness control, the group is shown only if the driver
					// reports support after reading its sensor data. Otherwise the group is
					// hidden.
					CpuDriver.TryReadSensorData();
					if (CpuDriver.IsSupported)
					{
						InitializeWinBrightness();
						CpuDriver.SetStressMode(true);
						this.brightnessGroup.Visible = true;
					}
					else
					{
						this.brightnessGroup.Visible = false;
					}
				}

				LoadDiskList();
				LoadOptions();

				if (Initialized)
				{
					// There are four cases. If the graph is running and the taskbar icon is
					// wanted, a reset is requested. If it is running but the icon is not wanted,
					// monitoring stops. If it is not running and the icon is wanted, monitoring
					// starts. If neither, monitoring stops.
					if (SensorGraphOverlay.IsRunning && sensorGraph != null)
					{
						if (SensorGraphOverlay.ShowTaskbarIcon)
						{
							SensorGraphOverlay.RequestReset = true;
						}
						else
						{
							StopMonitoring();
						}
					}
					else if (SensorGraphOverlay.ShowTaskbarIcon)
					{
						StartMonitoring();
					}
					else
					{
						StopMonitoring();
					}

					// The loop keeps setting CloseRequested and pumps messages with DoEvents so
					// the open dialog can process its close, sleeping dialogWaitInterval between
					// passes until isDialogOpen clears. The flag is then reset and the dialog is
					// shown again.
					if (isDialogOpen)
					{
						while (isDialogOpen)
						{
							MonitorOptions.CloseRequested = true;
							Application.DoEvents();
							Thread.Sleep(dialogWaitInterval);
						}
						MonitorOptions.CloseRequested = false;
						ShowOptionsDialog();
					}
				}

				// This tray icon update runs on both first load and reload, after every loader has
				// finished.
				UpdateTrayIcon(true);

				if (Initialized)
				{
					// Each child window that was disabled at the start reloads its own values
					// before it is re-enabled.
					if (TrayIconOptions.isFormActive)
					{
						this.trayIconOptions.ApplySettings();
						this.trayIconOptions.Enabled = true;
					}
					if (BatterySettingsForm.isInitializing)
					{
						this.batterySettingsForm.LoadSettingsIntoControls();
						this.batterySettingsForm.Enabled = true;
					}
					if (DebuggerWindow.KeepRunning)
					{
						// The debugger dialog is kept and refreshed only when a load is requested.
						// Otherwise it is closed and disposed.
						if (ProfileLoader.IsLoadRequested)
						{
							this.DebuggerDialog.InitializeCheckStates();
							this.DebuggerDialog.Enabled = true;
						}
						else
						{
							this.DebuggerDialog.Close();
							this.DebuggerDialog.Dispose();
						}
					}
					// The timers and the form come back last, after every loader and child window
					// has finished, which reverses the freeze done at the start.
					this.DelayTimer.Enabled = true;
					ProfileLoader.PollScheduler.ResumeTimer();
					this.Enabled = true;
					this.TrayMenu.Enabled = true;
				}
			}
			catch (Exception ex)
			{
				// The error text is an unpacked prefix joined with the exception message.
				ShowError(string.Concat(string.Intern(global::Literals.StringUnpacker.Unpack("", 605248110)), ex.Message));
				try
				{
					// If the normal Shutdown itself throws, the fallback runs platform shutdown,
					// restores affinity, disposes the form and kills the process, in that order.
					Shutdown();
				}
				catch
				{
					Platform.Shutdown();
					MsrAccess.RestoreAffinity();
					base.Dispose();
					KillProcess();
				}
			}
		}
	}
}
