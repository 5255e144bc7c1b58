/*
 * Drives the hard-disk page of the main form. The combo box and trackbar handlers turn a UI
 * selection into a byte on the chosen entry of DiskPowerControl.Drives, save it under an
 * "HDControl" key and send it to the drive through DiskPower. The SMART part loads and saves
 * temperature thresholds and monitoring flags under "SMART" keys, and RefreshTemperatures and
 * UpdateMonitoringState read the shared drive array to update labels and SMART polling. Those
 * handlers index Drives with diskCombo.SelectedIndex, so a drive must be selected first; an index
 * of -1 would throw.
 */
namespace Notebook_Hardware_Control
{
  public partial class MainForm : System.Windows.Forms.Form
  {

    // COMBOBOXES

    private void OnApmChanged(object sender, System.EventArgs e)    // preparing to change APM
    {
      int driveIndex = diskCombo.SelectedIndex;

      // Indexes 0 to 2 pick fixed values 1, 128 and 254; any other index is the custom entry and
      // opens a prompt.
      switch (apmCombo.SelectedIndex)
      {
        case 0: DiskPowerControl.Drives[driveIndex].StandbyTime = 1; break;
        case 1: DiskPowerControl.Drives[driveIndex].StandbyTime = 128; break;
        case 2: DiskPowerControl.Drives[driveIndex].StandbyTime = 254; break;
        default:
          // StandbyTime is set to the last custom value first, so a rejected entry still leaves a
          // valid value to save and apply below.
          DiskPowerControl.Drives[driveIndex].StandbyTime = DiskPowerControl.Drives[driveIndex].DefaultIdleTime;
          byte value = DiskPowerControl.Drives[driveIndex].DefaultIdleTime;
          bool invalid = false;
          try
          {
            string input = InputBox.ShowInputBox("Set new APM value", "valid range: 1 to 254", "Custom Advanced Power Management value", value.ToString());
            // An empty answer keeps the prefilled default and counts as accepted.
            if (input != "")
            {
              // Convert.ToByte throws on text that is not a number or lies outside 0 to 255 (for
              // example "300"); the catch marks that invalid. The explicit test also rejects 0 and
              // 255, which leaves 1 to 254.
              value = System.Convert.ToByte(input);
              if (value == 0 || value == 255)
                invalid = true;
            }
          }
          catch
          {
            invalid = true;
          }
          if (invalid)
            ShowStaticError("ERROR! -> Wrong Advanced Power Management value!");
          else
          {
            // DefaultIdleTime is updated too, so the next custom prompt opens with this value.
            DiskPowerControl.Drives[driveIndex].StandbyTime = DiskPowerControl.Drives[driveIndex].DefaultIdleTime = value;
            // The handler is detached while the custom item is rebuilt and reselected, so that
            // setting SelectedIndex does not run this method again and reopen the prompt.
            // RemoveAt(3) followed by Add puts the entry back at index 3 only when the list has
            // exactly four items.
            apmCombo.SelectedIndexChanged -= new System.EventHandler(OnApmChanged);
            apmCombo.Items.RemoveAt(3);
            apmCombo.Items.Add("custom (" + value + ")");
            apmCombo.SelectedIndex = 3;
            apmCombo.SelectedIndexChanged += new System.EventHandler(OnApmChanged);
          }
          break;
      }

      // This runs for every branch, including a rejected custom entry, which saves the earlier
      // DefaultIdleTime.
      SettingsStore.SetByte("HDControl", "AdvancedPowerManagement" + driveIndex, DiskPowerControl.Drives[driveIndex].StandbyTime);
      Configuration.UpdatePowerStatus();
      // Verbose logging is turned on only for this user-triggered timer update.
      DiskPowerControl.VerboseLogging = true;
      DiskPower.SetPowerTimer(driveIndex, BatteryMonitor.OnAcPower);
      DiskPowerControl.VerboseLogging = false;
    }


    private void OnAcousticChanged(object sender, System.EventArgs e)    // preparing to change AM
    {
      byte value;
      int driveIndex = diskCombo.SelectedIndex;

      switch (acousticCombo.SelectedIndex)
      {
        // Index 0 applies the drive's own PowerCode instead of a fixed number.
        case 0: value = DiskPowerControl.Drives[driveIndex].PowerCode; break;
        case 1: value = 128; break;
        case 2: value = 254; break;
        default:
          // When the custom entry is rejected, value stays AcousticDefault and is still applied
          // below. The accepted custom value is not written back to AcousticDefault.
          value = DiskPowerControl.Drives[driveIndex].AcousticDefault;
          byte custom = value;
          bool invalid = false;
          try
          {
            string input = InputBox.ShowInputBox("Set new AM value", "valid range: 128 to 254", "Custom Acoustic Management value", value.ToString());
            if (input != "")
            {
              custom = System.Convert.ToByte(input);
              // Accepts 128 to 254: 127 is rejected and so is 255.
              if (custom == 255 || custom <= 127)
                invalid = true;
            }
          }
          catch
          {
            invalid = true;
          }
          if (invalid)
            ShowStaticError("ERROR! -> Wrong Acoustic Management value!");
          else
          {
            value = custom;
            acousticCombo.SelectedIndexChanged -= new System.EventHandler(OnAcousticChanged);
            acousticCombo.Items.RemoveAt(3);
            acousticCombo.Items.Add("custom (" + value + ")");
            acousticCombo.SelectedIndex = 3;
            acousticCombo.SelectedIndexChanged += new System.EventHandler(OnAcousticChanged);
          }
          break;
      }

      DiskPowerControl.VerboseLogging = true;
      // The result decides whether the new selection is kept or reverted.
      bool applied = DiskPower.SetAcousticLevel(value, driveIndex);
      DiskPowerControl.VerboseLogging = false;

      if (applied)
      {
        // The accepted index is stored in ے, which the failure branch reads back. The value saved
        // is the drive's AcousticLevel, not the local value.
        ے = acousticCombo.SelectedIndex;
        SettingsStore.SetByte("HDControl", "AcousticManagement" + driveIndex, DiskPowerControl.Drives[driveIndex].AcousticLevel);
      }
      else    // restoring the previous selection
      {
        // Detaching the handler stops the revert from running this method again.
        acousticCombo.SelectedIndexChanged -= new System.EventHandler(OnAcousticChanged);
        acousticCombo.SelectedIndex = ے;
        acousticCombo.SelectedIndexChanged += new System.EventHandler(OnAcousticChanged);
      }
    }



    // TRACKBARS

    private void OnOnlineIdleChanged(object sender, System.EventArgs e)    // changing idle time online
    {
      ApplyIdleTime(false, diskCombo.SelectedIndex, BatteryStandbyCombo.SelectedIndex);
    }


    private void OnBatteryIdleChanged(object sender, System.EventArgs e)    // changing idle time on battery
    {
      ApplyIdleTime(true, diskCombo.SelectedIndex, AcStandbyCombo.SelectedIndex);
    }


    /// <summary>
    /// Turns a trackbar position into an idle byte and stores it in IdleLevel when onBattery is
    /// set, otherwise in StandbyLevel. It saves the byte under the matching key and then reprograms
    /// the drive's timer.
    /// </summary>
    private void ApplyIdleTime(bool onBattery, int driveIndex, int selection)    // changing any idle time
    {
      byte idleValue;
      // Positions 0 to 12 map to the table, so position 4 gives 120. Any other position, including
      // 13 or -1, gives 0.
      switch (selection)
      {
        case  0: idleValue = 12; break;
        case  1: idleValue = 24; break;
        case  2: idleValue = 36; break;
        case  3: idleValue = 60; break;
        case  4: idleValue = 120; break;
        case  5: idleValue = 180; break;
        case  6: idleValue = 240; break;
        case  7: idleValue = 241; break;
        case  8: idleValue = 242; break;
        case  9: idleValue = 244; break;
        case 10: idleValue = 246; break;
        case 11: idleValue = 248; break;
        case 12: idleValue = 250; break;
        default: idleValue = 0; break;
      }

      if (onBattery)
      {
        DiskPowerControl.Drives[driveIndex].IdleLevel = idleValue;
        SettingsStore.SetByte("HDControl", "IdleTimeBattery" + driveIndex, idleValue);
      }
      else
      {
        DiskPowerControl.Drives[driveIndex].StandbyLevel = idleValue;
        SettingsStore.SetByte("HDControl", "IdleTimeOnline" + driveIndex, idleValue);
      }

      // The power status is refreshed before SetPowerTimer, which is passed the current AC state.
      Configuration.UpdatePowerStatus();
      DiskPowerControl.VerboseLogging = true;
      DiskPower.SetPowerTimer(driveIndex, BatteryMonitor.OnAcPower);
      DiskPowerControl.VerboseLogging = false;
    }


    /// <summary>
    /// Checks a stored idle byte against the values ApplyIdleTime can produce, including 0. A known
    /// byte is returned unchanged with replaced false. Any other byte returns fallback and sets
    /// replaced true, so 100 gives fallback and 0 gives 0.
    /// </summary>
    private byte ResolveIdleValue(byte value, ref bool replaced, byte fallback)
    {
      // The flag is reset first, so it reflects only this call.
      replaced = false;

      switch (value)
      {
        case 0:
        case 12:
        case 24:
        case 36:
        case 60:
        case 120:
        case 180:
        case 240:
        case 241:
        case 242:
        case 244:
        case 246:
        case 248:
        case 250: return value;
      }

      replaced = true;
      return fallback;
    }


    /// <summary>
    /// Maps an idle byte back to its trackbar position. 0 and unknown bytes give 13, which
    /// ApplyIdleTime turns back into 0.
    /// </summary>
    private byte IdleValueToIndex(byte value)
    {
      switch (value)
      {
        case  12: return 0;
        case  24: return 1;
        case  36: return 2;
        case  60: return 3;
        case 120: return 4;
        case 180: return 5;
        case 240: return 6;
        case 241: return 7;
        case 242: return 8;
        case 244: return 9;
        case 246: return ن;
        case 248: return 11;
        case 250: return 12;
        default:  return 13;
      }
    }


    // SMART

    private void LoadSmartSettings()
    {
      // The defaults and upper values passed here (55 and 100, then 75 and 110) match those that
      // PromptTemperature shows for the same two settings.
      DiskPowerControl.WarningTemperature = SettingsStore.GetByte("SMART", "HDTempWarning", 55, 0, 100);
      TempWarningLabel.Text = TrayIconOptions.FormatTemperature(DiskPowerControl.WarningTemperature);
      DiskPowerControl.CriticalTemperature = SettingsStore.GetByte("SMART", "HDTempShutDown", 75, 0, 110);
      TempShutdownLabel.Text = TrayIconOptions.FormatTemperature(DiskPowerControl.CriticalTemperature);
      DiskPowerControl.AlertsEnabled = SettingsStore.GetBool("SMART", "ShowSmartError", true);
      DiskPowerControl.PowerManagementEnabled = SettingsStore.GetBool("SMART", "EnableMonitoring", true);

      // The check states are set before the handlers below are attached, so these assignments do
      // not run the handlers attached below and re-save the settings.
      if (DiskPowerControl.PowerManagementEnabled)
      {
        enableMonitoringCheck.CheckState = System.Windows.Forms.CheckState.Checked;
        SetMonitoringControls(true);
      }
      else
      {
        enableMonitoringCheck.CheckState = System.Windows.Forms.CheckState.Unchecked;
        SetMonitoringControls(false);
      }

      // IsMonitoring comes from the "DisableMonitoringOnDC" key, and disableOnDcCheck mirrors it.
      DiskPowerControl.IsMonitoring = SettingsStore.GetBool("SMART", "DisableMonitoringOnDC", false);
      if (DiskPowerControl.IsMonitoring)
        disableOnDcCheck.CheckState = System.Windows.Forms.CheckState.Checked;
      else
        disableOnDcCheck.CheckState = System.Windows.Forms.CheckState.Unchecked;

      // Each call attaches these handlers again, so a second call would make every event fire its
      // handler twice.
      ConfigureLabel.Click += new System.EventHandler(OnLabelClick);
      ConfigureIcon.Click += new System.EventHandler(OnIconClick);
      enableMonitoringCheck.CheckedChanged += new System.EventHandler(OnEnableMonitoringChanged);
      disableOnDcCheck.CheckedChanged += new System.EventHandler(OnDisableOnDcChanged);
      TempWarningLabel.Click += new System.EventHandler(OnTempWarningClick);
      TempShutdownLabel.Click += new System.EventHandler(OnTempShutdownClick);
      toolTip.SetToolTip(ݗ, "In some cases, the Hard Drive does not turn off even in the idle state if SMART and the temperature is monitored.\nThis option allows the Hard Drive to turn off on battery operation");
    }


    /// <summary>
    /// Sets the in-memory flag and saves "1" or "0". The two branches run in opposite order, but
    /// both leave the flag and the setting in agreement.
    /// </summary>
    public void SetShowSmartError(bool show)
    {
      if (show)
      {
        DiskPowerControl.AlertsEnabled = true;
        SettingsStore.SetString("SMART", "ShowSmartError", "1");
      }
      else
      {
        SettingsStore.SetString("SMART", "ShowSmartError", "0");
        DiskPowerControl.AlertsEnabled = false;
      }
    }


    private void OnTempWarningClick(object sender, System.EventArgs e)    // changing Hard Disk warning temperature
    {
      // PromptTemperature edits a local copy by ref. The shared threshold, the setting and the
      // label change only when the entry is accepted.
      byte temperature = DiskPowerControl.WarningTemperature;
      // C# has no octal literals, so 055 is decimal 55.
      if (PromptTemperature(ref temperature, "Hard Disk temperature warning", 055, 100))
      {
        DiskPowerControl.WarningTemperature = temperature;
        SettingsStore.SetByte("SMART", "HDTempWarning", temperature);
        TempWarningLabel.Text = TrayIconOptions.FormatTemperature(temperature);
        UpdateMonitoringState();
      }
    }


    private void OnTempShutdownClick(object sender, System.EventArgs e)    // changing Hard Disk temperature shut-down
    {
      byte temperature = DiskPowerControl.CriticalTemperature;
      if (PromptTemperature(ref temperature, "Hard Disk temperature shutdown", 075, 110))
      {
        DiskPowerControl.CriticalTemperature = temperature;
        SettingsStore.SetByte("SMART", "HDTempShutDown", temperature);
        TempShutdownLabel.Text = TrayIconOptions.FormatTemperature(temperature);
        UpdateMonitoringState();
      }
    }


    /// <summary>
    /// Shows the current value converted to the display unit and converts the entry back with
    /// FromDisplayUnit before the byte conversion. The result is accepted only if it is at most
    /// maximum; there is no lower bound beyond what a byte allows.
    /// </summary>
    private bool PromptTemperature(ref byte temperature, string title, byte defaultValue, byte maximum)
    {
      bool accepted = false;

      try
      {
        string input = InputBox.ShowInputBox(title,
                          "Default: " + TrayIconOptions.FormatTemperature(defaultValue) +
                          "  Maximum: " + TrayIconOptions.FormatTemperature(maximum),
                           title,
                          TrayIconOptions.ToDisplayUnit(temperature).ToString());

        // An empty answer keeps the current temperature, which still has to pass the maximum
        // check.
        if (input != "")
          temperature = System.Convert.ToByte(TrayIconOptions.FromDisplayUnit(System.Convert.ToInt32(input)));
        if (temperature <= maximum)
          accepted = true;
      }
      catch
      {}

      // A conversion exception leaves accepted false, so input that is not a number or converts
      // outside 0 to 255 reaches this error box.
      if (!accepted)
        System.Windows.Forms.MessageBox.Show("ERROR! -> Wrong input temperature!", "", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand, System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.ServiceNotification);

      return accepted;
    }


    // DISPLAYING INFORMATION

    public void RefreshTemperatures()
    {
      // maximum starts at 0, and the loop raises it to the hottest drive's temperature.
      byte maximum = 0;
      int count = 0;
      string details = null;

      // The text shows only drive 0, while its color below uses the hottest drive, so Drives must
      // not be empty.
      ApmLabel.Text = TrayIconOptions.FormatTemperature(DiskPowerControl.Drives[0].Temperature);

      for (int index = 0; index < DiskPowerControl.Drives.Length; index++)
      {
        if (DiskPowerControl.Drives[index].Temperature >= maximum)
          maximum = DiskPowerControl.Drives[index].Temperature;
        // count ends equal to Drives.Length.
        count++;

        // Skipping the separator before the first entry keeps details from starting with a
        // newline.
        if (details != null)
          details += "\n";
        details = details + DiskPowerControl.Drives[index].Model + ": " + TrayIconOptions.FormatTemperature(DiskPowerControl.Drives[index].Temperature);
      }

      // The color comes from the hottest temperature, 20 and the warning threshold.
      ApmLabel.ForeColor = GetLevelColor(maximum, 20u, DiskPowerControl.WarningTemperature);

      if (count == 0)
        WarningIcon.Visible = false;
      else
      {
        toolTip.SetToolTip(WarningIcon, details);
        WarningIcon.Visible = true;
      }

      int selected = diskCombo.SelectedIndex;
      diskTempLabel.ForeColor = GetLevelColor(DiskPowerControl.Drives[selected].Temperature, 20u, DiskPowerControl.WarningTemperature);
      diskTempLabel.Text = TrayIconOptions.FormatTemperature(DiskPowerControl.Drives[selected].Temperature);

      // DialogOpen is true only while the modal SMART dialog is shown, so the refresh must come
      // from an event that fires while the dialog is open.
      if (DialogOpen)
        ٯ.LoadAttributes(ٯ.driveComboBox.SelectedIndex);
    }


    private void OnConfigureClick(object sender, System.EventArgs e)
    {
      OpenAdvancedDialog();
    }


    private void OnLabelClick(object sender, System.EventArgs e)
    {
      OpenAdvancedDialog();
    }


    private void OnIconClick(object sender, System.EventArgs e)
    {
      OpenAdvancedDialog();
    }


    /// <summary>
    /// A new SmartForm is created for each opening and disposed after the modal ShowDialog returns.
    /// DialogOpen is cleared before Dispose, so RefreshTemperatures does not reload a disposed
    /// form.
    /// </summary>
    private void OpenAdvancedDialog()
    {
      ٯ = new SmartForm();
      DialogOpen = true;
      ٯ.ShowDialog(this);
      DialogOpen = false;
      ٯ.Dispose();

      // Runs once the dialog has closed and been disposed.
      ReapplyWorkingSet();
    }


    /// <summary>
    /// Updates the shared flag, the dependent controls and the saved setting together, then
    /// recalculates the monitoring state.
    /// </summary>
    private void OnEnableMonitoringChanged(object sender, System.EventArgs e)    // enabling/disabling SMART monitoring
    {
      if (enableMonitoringCheck.CheckState == System.Windows.Forms.CheckState.Checked)
      {
        DiskPowerControl.PowerManagementEnabled = true;
        SetMonitoringControls(true);
        SettingsStore.SetString("SMART", "EnableMonitoring", "1");
      }
      else
      {
        DiskPowerControl.PowerManagementEnabled = false;
        SetMonitoringControls(false);
        SettingsStore.SetString("SMART", "EnableMonitoring", "0");
      }

      UpdateMonitoringState();
    }


    /// <summary>
    /// Enables or disables disableOnDcCheck and ݗ together.
    /// </summary>
    private void SetMonitoringControls(bool enabled)
    {
      disableOnDcCheck.Enabled = enabled;
      ݗ.Enabled = enabled;
    }


    private void OnDisableOnDcChanged(object sender, System.EventArgs e)    // disabling SMART monitoring when running on battery
    {
      if (disableOnDcCheck.CheckState == System.Windows.Forms.CheckState.Checked)
      {
        DiskPowerControl.IsMonitoring = true;
        SettingsStore.SetString("SMART", "DisableMonitoringOnDC", "1");
      }
      else
      {
        DiskPowerControl.IsMonitoring = false;
        SettingsStore.SetString("SMART", "DisableMonitoringOnDC", "0");
      }
      UpdateMonitoringState();
    }


    private void UpdateMonitoringState()    // disabling/enabling control depending on current power source and setting options
    {
      if (!DiskPowerControl.PowerManagementEnabled || (DiskPowerControl.IsMonitoring && BatteryMonitor.OnAcPower))    // monitoring disabled, or suspended while on battery
      {
        // _ۓ is compared with 1 before it is set, so this batch of control changes runs only when
        // the state moves into this branch, not on every call.
        if (_ۓ != 1)
        {
          _ۓ = 1;
          ApmLabel.Enabled = false;
          ݖ.Enabled = false;
          // The placeholder replaces the temperature text while the controls are disabled.
          ApmLabel.Text = ". . .";
          ConfigureLabel.Enabled = false;
          TempWarningLabel.Enabled = false;
          ݷ.Enabled = false;
          TempShutdownLabel.Enabled = false;
          ݶ.Enabled = false;
        }
      }
      else    // monitoring active
      {
        if (_ۓ != 2)
        {
          _ۓ = 2;
          ApmLabel.Enabled = true;
          ݖ.Enabled = true;
          ConfigureLabel.Enabled = true;
          TempWarningLabel.Enabled = true;
          ݷ.Enabled = true;
          TempShutdownLabel.Enabled = true;
          ݶ.Enabled = true;
        }
        // Unlike the control batch, this loop runs on every call in the active state. A drive that
        // supports APM and is not healthy has its SMART status read first and is then checked
        // again, so a drive that turns healthy has its temperature monitored in the same pass.
        for (int index = 0; index < DiskPowerControl.Drives.Length; index++)
          if (DiskPowerControl.Drives[index].SupportsApm)
          {
            if (!DiskPowerControl.Drives[index].SmartHealthy)
              DiskPower.ReadSmartStatus(index);
            if (DiskPowerControl.Drives[index].SmartHealthy)
              DiskPower.MonitorTemperature(index);
          }
      }
    }

  }
}
