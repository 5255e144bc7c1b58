/*
 * Runs the graphics power and clock settings on the main form. It loads stored values into
 * checkboxes and trackbars, attaches change handlers, and writes each user change back to
 * SettingsStore before applying it through ClockControl or AtiClockControl. The load methods set
 * every control value before they attach any handler, so loading does not write settings back.
 * Most handlers end in RefreshAll, which applies the state, resets clockLockState and lets
 * RefreshModeState re-enable controls through UpdateAtiControls. A second group does the same for
 * the power-mode levels held in PowerModeController, with inverted trackbars and colour-coded
 * labels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
  /// <summary>
  /// Class ATI
  /// </summary>
  public partial class MainForm : Form
  {
    /// <summary>
    /// Enables the ATI controls according to the POWERPLAY state and shows whether clock control is locked.
    /// </summary>
    private void UpdateAtiControls()
    {
      // These tray, battery-saver and clock-mirror controls depend only on the adapter check. The
      // three flags below cascade, so a control group is enabled only when every condition above
      // it also holds.
      bool isAti = GraphicsAdapter.IsAti;
      showTrayCheck.Enabled = isAti;
      batterySaverLabel.Enabled = isAti;
      clockDetailLabelB.Enabled = isAti;
      gpuClockMirror.Enabled = isAti;
      clockDetailLabelA.Enabled = isAti;
      memoryClockMirror.Enabled = isAti;
      bool supported = false;
      bool enabled = false;
      bool requested = false;
      // Because the checks are nested, requested can be true only if enabled is, and enabled only
      // if supported is. A request that is stored while the feature is disabled therefore leaves
      // powerplayGroup off.
      if (ClockControl.PowerPlaySupported)
      {
          supported = true;
          if (ClockControl.Enabled)
          {
              enabled = true;
              if (ClockControl.PowerPlayRequested)
              {
                  requested = true;
              }
          }
      }
      powerplayEnableCheck.Enabled = supported;
      powerplayDetailLabel.Enabled = supported;
      powerplayCheck.Enabled = enabled;
      powerplayCaption.Enabled = enabled;
      powerplayGroup.Enabled = requested;
      // The manual clock controls are usable only when clock data is loaded and the automatic
      // power mode is not in effect. Otherwise they stay disabled.
      bool clockControl = false;
      if (AtiClockControl.DataLoaded)
      {
          clockControl = !ClockControl.PowerPlayEnabled;
      }
      clock01Check.Enabled = clockControl;
      clock01Caption.Enabled = clockControl;
      clock01DetailLabel.Enabled = clockControl;
      clock01FrequencyLabel.Enabled = clockControl;
      clock02Check.Enabled = clockControl;
      clock02Caption.Enabled = clockControl;
      batteryTitleLabel.Enabled = clockControl;
      clock02FrequencyLabel.Enabled = clockControl;
      // clockLockState records which icon and tooltip are shown, with 1 for locked and 2 for
      // unlocked. RefreshModeState uses it to skip this method until the state flips.
      if (ClockControl.PowerPlayEnabled)
      {
          // The icon's resource name comes from Literals.StringUnpacker, and the locked and
          // unlocked branches load different resources.
          clockStatusIcon.Image = new Bitmap(ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 250668971)));
          toolTip.SetToolTip(clockStatusIcon, "ATI Clock Control is locked because ATI's POWERPLAY(tm) is active.");
          clockLockState = 1;
      }
      else
      {
          clockStatusIcon.Image = new Bitmap(ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 1591469658)));
          toolTip.SetToolTip(clockStatusIcon, "ATI Clock Control");
          clockLockState = 2;
      }
    }
    /// <summary>
    /// Reads the ATI clock control register.
    /// </summary>
    /// <returns>True if successful</returns>
    private bool ReadClockRegister()
    {
      // On failure the controls are refreshed before the error is shown, so the form shows the
      // current lock state while the message is visible.
      if (AtiClockControl.RefreshFanState() == false)
      {
        UpdateAtiControls();
        ShowStaticError("ERROR! -> Failed to read ATI Clock Control Register");
        return false;
      }
      return true;
    }
    /// <summary>
    /// Loads the ATI settings into the GUI elements and hooks up their events.
    /// </summary>
    private void LoadAtiSettings()
    {
      // wasActive is set only on a reload (Initialized) where overrides were already on. This lets
      // a reload that switches them off still push that change to the hardware below.
      bool wasActive = false;
      if (GraphicsAdapter.IsAti)
      {
          // Each handler is attached after its control's value is set, so assigning the loaded
          // value does not fire the handler and rewrite the setting.
          GraphicsAdapter.ShowClockTray = SettingsStore.GetBool("ATI", "ShowClockTray", false);
          showTrayCheck.Checked = GraphicsAdapter.ShowClockTray;
          showTrayCheck.CheckedChanged += new EventHandler(OnShowClockTrayChanged);
      }
      if (ClockControl.PowerPlaySupported)
      {
          ClockControl.Enabled = SettingsStore.GetBool("ATI", "PowerplayEnable", true);
          powerplayEnableCheck.Checked = ClockControl.Enabled;
          // The fallback for the requested flag is the live PowerPlayEnabled state, so with no
          // stored value the checkbox mirrors what ClockControl reports.
          ClockControl.PowerPlayRequested = SettingsStore.GetBool("ATI", "Powerplay", ClockControl.PowerPlayEnabled);
          powerplayCheck.Checked = ClockControl.PowerPlayRequested;
          if (ClockControl.PerformanceStatesSupported)
          {
              // Levels run from 0 to count-1, and each trackbar shows maxLevel - state. With three
              // states, a stored AC state of 0 puts the thumb at 2. The fallbacks are 0 for AC, 1
              // for high battery and maxLevel for low battery.
              byte maxLevel = (byte)(ClockControl.PerformanceStateCount - 1);
              ClockControl.AcState = SettingsStore.GetByte("ATI", "PowerSaveOnline", (byte)0, (byte)0, maxLevel);
              onlineTrack.Maximum = maxLevel;
              onlineTrack.Value = maxLevel - ClockControl.AcState;
              ClockControl.DcState = SettingsStore.GetByte("ATI", "PowerSaveHighBattery", (byte)1, (byte)0, maxLevel);
              highBatteryTrack.Maximum = maxLevel;
              highBatteryTrack.Value = maxLevel - ClockControl.DcState;
              ClockControl.LowBatteryState = SettingsStore.GetByte("ATI", "PowerSaveLowBattery", maxLevel, (byte)0, maxLevel);
              lowBatteryTrack.Maximum = maxLevel;
              lowBatteryTrack.Value = maxLevel - ClockControl.LowBatteryState;
              ShowBatteryMode(onlineValueLabel, ClockControl.AcState);
              ShowBatteryMode(highBatteryValueLabel, ClockControl.DcState);
              ShowBatteryMode(lowBatteryValueLabel, ClockControl.LowBatteryState);
          }
          // The loaded values are applied once, before the change handlers exist.
          ClockControl.Apply();
          powerplayEnableCheck.CheckedChanged += new EventHandler(OnPowerplayEnableChanged);
          powerplayCheck.CheckedChanged += new EventHandler(OnPowerplayChanged);
          // The scroll handlers are attached only when performance states exist, which matches the
          // block above that set the trackbar ranges.
          if (ClockControl.PerformanceStatesSupported)
          {
              onlineTrack.Scroll += new EventHandler(OnOnlineSaveScrolled);
              highBatteryTrack.Scroll += new EventHandler(OnHighBatteryScrolled);
              lowBatteryTrack.Scroll += new EventHandler(OnLowBatteryScrolled);
          }
      }
      if (AtiClockControl.DataLoaded)
      {
          if (Initialized && AtiClockControl.Targets.OverrideActive)
          {
              wasActive = true;
          }
          AtiClockControl.Targets.UseClock01 = SettingsStore.GetBool("ATI", "UseClock01", false);
          clock01Check.Checked = AtiClockControl.Targets.UseClock01;
          // Each clock target is read with the adapter state's default, minimum and maximum as
          // arguments.
          AtiClockControl.Targets.Clock01XClk = SettingsStore.GetUInt("ATI", "Clock01XCLK", AtiClockControl.State.DefaultXClk, AtiClockControl.State.MinXClk, AtiClockControl.State.MaxXClk);
          AtiClockControl.Targets.Clock01MClk = SettingsStore.GetUInt("ATI", "Clock01MCLK", AtiClockControl.State.DefaultMClk, AtiClockControl.State.MinMClk, AtiClockControl.State.MaxMClk);
          UpdateClock01Text();
          AtiClockControl.Targets.UseClock02 = SettingsStore.GetBool("ATI", "UseClock02", false);
          clock02Check.Checked = AtiClockControl.Targets.UseClock02;
          AtiClockControl.Targets.Clock02XClk = SettingsStore.GetUInt("ATI", "Clock02XCLK", AtiClockControl.State.DefaultXClk, AtiClockControl.State.MinXClk, AtiClockControl.State.MaxXClk);
          AtiClockControl.Targets.Clock02MClk = SettingsStore.GetUInt("ATI", "Clock02MCLK", AtiClockControl.State.DefaultMClk, AtiClockControl.State.MinMClk, AtiClockControl.State.MaxMClk);
          UpdateClock02Text();
          // An override is switched on only if the register can be read. If the read fails, both
          // stored use flags are set to "0" so the next load does not request the override again.
          if (AtiClockControl.Targets.UseClock01 || AtiClockControl.Targets.UseClock02)
          {
              if (ReadClockRegister())
              {
                  AtiClockControl.Targets.OverrideActive = true;
              }
              else
              {
                  SettingsStore.SetString("ATI", "UseClock01", "0");
                  SettingsStore.SetString("ATI", "UseClock02", "0");
              }
          }
          else
          {
              AtiClockControl.Targets.OverrideActive = false;
          }
          // ApplyFanPolicy runs when overrides are on now, or when they were on before this reload
          // and may now be off.
          if (AtiClockControl.Targets.OverrideActive || wasActive)
          {
              AtiClockControl.ApplyFanPolicy(true);
          }
          clock01FrequencyLabel.Click += new EventHandler(OnClock01LabelClick);
          clock02FrequencyLabel.Click += new EventHandler(OnClock02LabelClick);
          clock01Check.CheckedChanged += new EventHandler(OnUseClock01Changed);
          clock02Check.CheckedChanged += new EventHandler(OnUseClock02Changed);
      }
      toolTip.SetToolTip(powerplayIcon, "Use POWERPLAY to reduce the power consumption of ATI’s MOBILITY RADEON.");
      toolTip.SetToolTip(idleHintIcon, "If the user is idle (no user input) for the specified time, GARVETRA will set the activated options.\nWhen the user returns to work, the previous settings are restored.");
    }
    /// <summary>
    /// Records whether to show the ATI clock control icon in the system tray
    /// </summary>
    /// <param name="sender">Sender.</param>
    /// <param name="args">EventArgs.</param>
    private void OnShowClockTrayChanged(object sender, EventArgs args)
    {
      if (showTrayCheck.CheckState == CheckState.Checked)
      {
          GraphicsAdapter.ShowClockTray = true;
          // The checked value is stored as an unpacked string and the unchecked value as "0". The
          // other checkbox handlers use the same pattern.
          SettingsStore.SetString("ATI", "ShowClockTray", string.Intern(Literals.StringUnpacker.Unpack("", 1783464971)));
      }
      else
      {
          GraphicsAdapter.ShowClockTray = false;
          SettingsStore.SetString("ATI", "ShowClockTray", "0");
      }
      // ResetAtiClocks runs after every change to this setting, whichever way it goes.
      ResetAtiClocks();
    }
    /// <summary>
    /// Records whether ATI PowerPlay is enabled or disabled.
    /// </summary>
    /// <param name="sender">Sender.</param>
    /// <param name="args">EventArgs.</param>
    private void OnPowerplayEnableChanged(object sender, EventArgs args)
    {
      // ClockControl.Enabled is what UpdateAtiControls uses to gate the requested checkbox, and
      // RefreshAll below re-evaluates that.
      if (powerplayEnableCheck.CheckState == CheckState.Checked)
      {
          ClockControl.Enabled = true;
          SettingsStore.SetString("ATI", "PowerplayEnable", string.Intern(Literals.StringUnpacker.Unpack("", 420963785)));
      }
      else
      {
          ClockControl.Enabled = false;
          SettingsStore.SetString("ATI", "PowerplayEnable", "0");
      }
      RefreshAll();
    }
    /// <summary>
    /// Records whether ATI PowerPlay is used.
    /// </summary>
    /// <param name="sender">Sender.</param>
    /// <param name="args">EventArgs.</param>
    private void OnPowerplayChanged(object sender, EventArgs args)
    {
      // The requested flag feeds ClockControl.Apply inside RefreshAll, and it enables
      // powerplayGroup once the controls refresh.
      if (powerplayCheck.CheckState == CheckState.Checked)
      {
          ClockControl.PowerPlayRequested = true;
          SettingsStore.SetString("ATI", "Powerplay", string.Intern(Literals.StringUnpacker.Unpack("", 1898500570)));
      }
      else
      {
          ClockControl.PowerPlayRequested = false;
          SettingsStore.SetString("ATI", "Powerplay", "0");
      }
      RefreshAll();
    }
    /// <summary>
    /// Records the power saving level used on AC power.
    /// </summary>
    private void OnOnlineSaveScrolled(object sender, EventArgs args)
    {
      // This turns the inverted trackbar position back into a state. With Maximum 2, a thumb at 2
      // gives state 0 and a thumb at 0 gives state 2.
      ClockControl.AcState = (byte)(onlineTrack.Maximum - onlineTrack.Value);
      SettingsStore.SetByte("ATI", "PowerSaveOnline", ClockControl.AcState);
      ShowBatteryMode(onlineValueLabel, ClockControl.AcState);
      RefreshAll();
    }
    /// <summary>
    /// Records the power saving level used on a high battery.
    /// </summary>
    private void OnHighBatteryScrolled(object sender, EventArgs args)
    {
      // The same inversion as the AC trackbar, applied to the high-battery state.
      ClockControl.DcState = (byte)(highBatteryTrack.Maximum - highBatteryTrack.Value);
      SettingsStore.SetByte("ATI", "PowerSaveHighBattery", ClockControl.DcState);
      ShowBatteryMode(highBatteryValueLabel, ClockControl.DcState);
      RefreshAll();
    }
    /// <summary>
    /// Records the power saving level used on a low battery.
    /// </summary>
    private void OnLowBatteryScrolled(object sender, EventArgs args)
    {
      // The same inversion again, for the low-battery state.
      ClockControl.LowBatteryState = (byte)(lowBatteryTrack.Maximum - lowBatteryTrack.Value);
      SettingsStore.SetByte("ATI", "PowerSaveLowBattery", ClockControl.LowBatteryState);
      ShowBatteryMode(lowBatteryValueLabel, ClockControl.LowBatteryState);
      RefreshAll();
    }
    /// <summary>
    /// Shows the name and colour of a power saving level.
    /// </summary>
    private void ShowBatteryMode(Label label, byte level)
    {
      // With only two performance states, any non-zero level is labelled battery-optimised. With
      // more states, level 1 is balanced and every level from 2 upwards shares the battery label.
      if (ClockControl.PerformanceStateCount == 2)
      {
          if (level == 0)
              label.Text = "Performance";
          else
              label.Text = "Battery optimized";
      }
      else
      {
          switch (level)
          {
              case 0: label.Text = "Performance"; break;
              case 1: label.Text = "Balanced"; break;
              default: label.Text = "Battery optimized"; break;
          }
      }
      // The colour value is inverted as well. With three states, level 0 passes 2 and level 2
      // passes 0, inside the range 0 to maxLevel.
      uint maxLevel = ClockControl.PerformanceStateCount - 1u;
      label.ForeColor = GetLevelColor(maxLevel - level, 0u, maxLevel);
    }
    /// <summary>
    /// Applies the settings and refreshes the display.
    /// </summary>
    private void RefreshAll()
    {
      // The settings are applied before the displays are updated. Zeroing clockLockState makes
      // RefreshModeState call UpdateAtiControls whatever the lock state, because 0 matches neither
      // 1 nor 2.
      ClockControl.Apply();
      UpdateMemoryDisplay();
      clockLockState = 0;
      RefreshModeState();
      // refreshCountdown is raised to at least 4 and is never lowered here.
      if (refreshCountdown < 4)
      {
          refreshCountdown = 4;
      }
    }
    /// <summary>
    /// Opens the dialog for clock 01.
    /// </summary>
    private void OnClock01LabelClick(object sender, EventArgs args)
    {
      // The dialog opens only if the register read succeeds. After it closes, the label is redrawn
      // and the new targets are applied.
      if (ReadClockRegister())
      {
          ClockDialog dialog = new ClockDialog(1);
          dialog.ShowDialog(this);
          // Dispose is called explicitly because a form shown with ShowDialog is not disposed when
          // it closes.
          dialog.Dispose();
          UpdateClock01Text();
          ClockControl.Apply();
          UpdateMemoryDisplay();
      }
    }
    /// <summary>
    /// Shows the frequencies of clock 01.
    /// </summary>
    private void UpdateClock01Text()
    {
      // The colour comes from whichever clock is further above its default in percent. With a
      // default of 25000 and a target of 30000, the engine gives 30000/250 = 120; memory at its
      // default gives 100, so the engine value sets the colour. This step is skipped when the
      // memory target is 0.
      if (AtiClockControl.Targets.Clock01MClk != 0u)
      {
          uint engine = AtiClockControl.Targets.Clock01XClk / (AtiClockControl.State.DefaultXClk / 100u);
          uint memory = AtiClockControl.Targets.Clock01MClk / (AtiClockControl.State.DefaultMClk / 100u);
          if (engine > memory)
              clock01FrequencyLabel.ForeColor = GetLevelColor(AtiClockControl.Targets.Clock01XClk, AtiClockControl.State.DefaultXClk, ClockControl.Clocks.EngineClockMax);
          else
              clock01FrequencyLabel.ForeColor = GetLevelColor(AtiClockControl.Targets.Clock01MClk, AtiClockControl.State.DefaultMClk, ClockControl.Clocks.MemoryClockMax);
      }
      // Targets are in hundredths of a megahertz, so 30000 is shown as 300 followed by ".00 MHz".
      clock01FrequencyLabel.Text = string.Concat(new object[] { (float)AtiClockControl.Targets.Clock01XClk / 100f, ".00 MHz / ", (float)AtiClockControl.Targets.Clock01MClk / 100f, ".00 MHz" });
    }
    /// <summary>
    /// Opens the dialog for clock 02.
    /// </summary>
    private void OnClock02LabelClick(object sender, EventArgs args)
    {
      if (ReadClockRegister())
      {
          ClockDialog dialog = new ClockDialog(2);
          dialog.ShowDialog(this);
          dialog.Dispose();
          UpdateClock02Text();
          ClockControl.Apply();
          UpdateMemoryDisplay();
      }
    }
    /// <summary>
    /// Shows the frequencies of clock 02.
    /// </summary>
    private void UpdateClock02Text()
    {
      // This is the same percentage comparison as UpdateClock01Text, applied to the second clock's
      // targets.
      if (AtiClockControl.Targets.Clock02MClk != 0u)
      {
          uint engine = AtiClockControl.Targets.Clock02XClk / (AtiClockControl.State.DefaultXClk / 100u);
          uint memory = AtiClockControl.Targets.Clock02MClk / (AtiClockControl.State.DefaultMClk / 100u);
          if (engine > memory)
              clock02FrequencyLabel.ForeColor = GetLevelColor(AtiClockControl.Targets.Clock02XClk, AtiClockControl.State.DefaultXClk, ClockControl.Clocks.EngineClockMax);
          else
              clock02FrequencyLabel.ForeColor = GetLevelColor(AtiClockControl.Targets.Clock02MClk, AtiClockControl.State.DefaultMClk, ClockControl.Clocks.MemoryClockMax);
      }
      clock02FrequencyLabel.Text = string.Concat(new object[] { (float)AtiClockControl.Targets.Clock02XClk / 100f, ".00 MHz / ", (float)AtiClockControl.Targets.Clock02MClk / 100f, ".00 MHz" });
    }
    /// <summary>
    /// Records whether clock 02 is used.
    /// </summary>
    private void OnUseClock02Changed(object sender, EventArgs args)
    {
      // Turning the clock on needs a readable register, and if the read fails nothing is recorded.
      // Turning it off clears OverrideActive only when clock 01 is also off, so the other clock's
      // override survives.
      if (clock02Check.CheckState == CheckState.Checked)
      {
          if (ReadClockRegister())
          {
              AtiClockControl.Targets.UseClock02 = true;
              AtiClockControl.Targets.OverrideActive = true;
              AtiClockControl.ApplyFanPolicy(true);
              SettingsStore.SetString("ATI", "UseClock02", string.Intern(Literals.StringUnpacker.Unpack("", 1778953688)));
          }
      }
      else
      {
          AtiClockControl.Targets.UseClock02 = false;
          if (!AtiClockControl.Targets.UseClock01)
          {
              AtiClockControl.Targets.OverrideActive = false;
          }
          AtiClockControl.ApplyFanPolicy(true);
          SettingsStore.SetString("ATI", "UseClock02", "0");
      }
      RefreshAll();
    }
    /// <summary>
    /// Records whether clock 01 is used.
    /// </summary>
    private void OnUseClock01Changed(object sender, EventArgs args)
    {
      // This mirrors OnUseClock02Changed. Turning clock 01 off keeps the override active while
      // clock 02 is still in use.
      if (clock01Check.CheckState == CheckState.Checked)
      {
          if (ReadClockRegister())
          {
              AtiClockControl.Targets.UseClock01 = true;
              AtiClockControl.Targets.OverrideActive = true;
              AtiClockControl.ApplyFanPolicy(true);
              SettingsStore.SetString("ATI", "UseClock01", string.Intern(Literals.StringUnpacker.Unpack("", 815351053)));
          }
      }
      else
      {
          AtiClockControl.Targets.UseClock01 = false;
          if (!AtiClockControl.Targets.UseClock02)
          {
              AtiClockControl.Targets.OverrideActive = false;
          }
          AtiClockControl.ApplyFanPolicy(true);
          SettingsStore.SetString("ATI", "UseClock01", "0");
      }
      RefreshAll();
    }
    /// <summary>
    /// Shows the current engine and memory clocks.
    /// </summary>
    private void UpdateClockLabels()
    {
      // Clocks are in hundredths of a megahertz, so 30050 becomes "300" + "." + "50" + "MHz". The
      // D2 format keeps a remainder of 5 as "05". The mirror labels copy the finished text.
      gpuClockLabel.ForeColor = GetLevelColor(ClockControl.Clocks.EngineClock, ClockControl.Clocks.EngineClockMin, ClockControl.Clocks.EngineClockMax);
      gpuClockLabel.Text = string.Concat(new object[] { ClockControl.Clocks.EngineClock / 100u, ".", string.Format("{0:D2}", ClockControl.Clocks.EngineClock % 100u), "MHz" });
      memoryClockLabel.ForeColor = GetLevelColor(ClockControl.Clocks.MemoryClock, ClockControl.Clocks.MemoryClockMin, ClockControl.Clocks.MemoryClockMax);
      memoryClockLabel.Text = string.Concat(new object[] { ClockControl.Clocks.MemoryClock / 100u, ".", string.Format("{0:D2}", ClockControl.Clocks.MemoryClock % 100u), "MHz" });
      gpuClockMirror.Text = gpuClockLabel.Text;
      memoryClockMirror.Text = memoryClockLabel.Text;
    }
    /// <summary>
    /// Updates the ATI controls when the POWERPLAY state has changed.
    /// </summary>
    private void RefreshModeState()
    {
      // UpdateAtiControls runs only on a change between locked (1) and unlocked (2), or after
      // RefreshAll has set the state to 0.
      if (ClockControl.PowerPlayEnabled)
      {
          if (clockLockState != 1)
          {
              clockLockState = 1;
              UpdateAtiControls();
          }
      }
      else if (clockLockState != 2)
      {
          clockLockState = 2;
          UpdateAtiControls();
      }
    }
    /// <summary>
    /// Switches the clock overrides off.
    /// </summary>
    private void ResetClockOverrides()
    {
      // This does nothing unless clock data is loaded and an override is on. It then clears both
      // use flags in memory and reapplies the policy, but it leaves the stored settings unchanged.
      if (AtiClockControl.DataLoaded && AtiClockControl.Targets.OverrideActive)
      {
          AtiClockControl.Targets.OverrideActive = false;
          AtiClockControl.Targets.UseClock01 = false;
          AtiClockControl.Targets.UseClock02 = false;
          AtiClockControl.ApplyFanPolicy(true);
      }
    }
    /// <summary>
    /// Loads the nVidia PowerMizer settings into the GUI elements and hooks up their events.
    /// </summary>
    private void LoadPowerMizerSettings()
    {
      // autoApply decides both the checkbox state and whether the mode group is enabled.
      PowerModeController.autoApply = SettingsStore.GetBool("nVidia", "PowerMizerEnable", true);
      if (PowerModeController.autoApply)
      {
          powerMizerCheck.CheckState = CheckState.Checked;
          powerMizerGroup.Enabled = true;
      }
      else
      {
          powerMizerCheck.CheckState = CheckState.Unchecked;
          powerMizerGroup.Enabled = false;
      }
      // Both levels are read with bounds of 1 and 3, and a fallback of 1 for "PowerMizerAC" and 3
      // for "PowerMizerDC". The "PowerMizerAC" key feeds targetBatteryLevel and "PowerMizerDC"
      // feeds targetAcLevel, and the scroll handlers write them back the same way.
      PowerModeController.targetBatteryLevel = (PowerModeController.PowerLevel)SettingsStore.GetByte("nVidia", "PowerMizerAC", (byte)1, (byte)1, (byte)3);
      PowerModeController.targetAcLevel = (PowerModeController.PowerLevel)SettingsStore.GetByte("nVidia", "PowerMizerDC", (byte)3, (byte)1, (byte)3);
      // The trackbars are inverted, so level 1 sits at 4 - 1 = 3 and level 3 sits at 1.
      acModeTrack.Value = 4 - (int)PowerModeController.targetBatteryLevel;
      dcModeTrack.Value = 4 - (int)PowerModeController.targetAcLevel;
      ShowPowerMizerMode(acModeValueLabel, PowerModeController.targetBatteryLevel);
      ShowPowerMizerMode(dcModeValueLabel, PowerModeController.targetAcLevel);
      UpdatePowerMizerModeLabel();
      // The handlers are attached only after the initial values are shown, so loading does not
      // write settings back.
      powerMizerCheck.CheckedChanged += new EventHandler(OnPowerMizerEnableChanged);
      acModeTrack.Scroll += new EventHandler(OnAcModeScrolled);
      dcModeTrack.Scroll += new EventHandler(OnDcModeScrolled);
      toolTip.SetToolTip(powerMizerIcon, "Use PowerMizer to reduce the power consumption of the Nvidia Mobile Graphics Processor.");
    }
    /// <summary>
    /// Shows the current PowerMizer mode when it has changed.
    /// </summary>
    private void UpdatePowerMizerModeLabel()
    {
      byte level;
      // On AC power batteryLevel is shown, and otherwise acLevel. shownPowerMizerLevel caches the
      // last level shown, so the label is rewritten only when the level changes.
      if (BatteryMonitor.OnAcPower)
          level = (byte)PowerModeController.batteryLevel;
      else
          level = (byte)PowerModeController.acLevel;
      if (shownPowerMizerLevel != level)
      {
          shownPowerMizerLevel = level;
          ShowPowerMizerMode(powerMizerModeLabel, (PowerModeController.PowerLevel)level);
      }
    }
    /// <summary>
    /// Records whether PowerMizer is enabled.
    /// </summary>
    private void OnPowerMizerEnableChanged(object sender, EventArgs args)
    {
      // SyncLevels runs only when the mode is enabled, while disabling just clears the flag. The
      // flag is stored in both cases.
      if (powerMizerCheck.CheckState == CheckState.Checked)
      {
          PowerModeController.autoApply = true;
          powerMizerGroup.Enabled = true;
          PowerModeController.SyncLevels();
      }
      else
      {
          PowerModeController.autoApply = false;
          powerMizerGroup.Enabled = false;
      }
      SettingsStore.SetBool("nVidia", "PowerMizerEnable", PowerModeController.autoApply);
    }
    /// <summary>
    /// Records the PowerMizer mode used on AC power.
    /// </summary>
    private void OnAcModeScrolled(object sender, EventArgs args)
    {
      // This undoes the trackbar inversion, so a thumb at 3 gives level 1. SyncLevels runs before
      // the new level is shown and stored.
      PowerModeController.targetBatteryLevel = (PowerModeController.PowerLevel)(4 - acModeTrack.Value);
      PowerModeController.SyncLevels();
      ShowPowerMizerMode(acModeValueLabel, PowerModeController.targetBatteryLevel);
      SettingsStore.SetByte("nVidia", "PowerMizerAC", (byte)PowerModeController.targetBatteryLevel);
    }
    /// <summary>
    /// Records the PowerMizer mode used on battery power.
    /// </summary>
    private void OnDcModeScrolled(object sender, EventArgs args)
    {
      // The same inversion and order as the AC handler, applied to the other level.
      PowerModeController.targetAcLevel = (PowerModeController.PowerLevel)(4 - dcModeTrack.Value);
      PowerModeController.SyncLevels();
      ShowPowerMizerMode(dcModeValueLabel, PowerModeController.targetAcLevel);
      SettingsStore.SetByte("nVidia", "PowerMizerDC", (byte)PowerModeController.targetAcLevel);
    }
    /// <summary>
    /// Shows the name and colour of a PowerMizer mode.
    /// </summary>
    private void ShowPowerMizerMode(Label label, PowerModeController.PowerLevel level)
    {
      // A level outside the three cases leaves the label text unchanged, though the colour below
      // is still set.
      switch (level)
      {
          case PowerModeController.PowerLevel.LevelTwo:
              label.Text = "Balanced";
              break;
          case PowerModeController.PowerLevel.LevelOne:
              label.Text = "Maximum power savings";
              break;
          case PowerModeController.PowerLevel.LevelThree:
              label.Text = "Maximum performance";
              break;
      }
      // The colour value is 3 - level, so level 1 gives 2 and level 3 gives 0, inside the range 0
      // to 2.
      label.ForeColor = GetLevelColor(3u - (uint)level, 0u, 2u);
    }
  }
}
