/*
 * Turns the battery and power readings held by BatteryMonitor into label text, colors, a tooltip
 * and settings for the battery page of MainForm. UpdateChargeState sorts the charge into a class
 * in auxByteValue, then writes status text into Placeholders.PlaceholderA and a code into
 * pendingByteValue. RefreshDisplay reads those shared statics to color and fill the labels, so it
 * shows whatever the last classification produced. LoadSettings3 copies stored Battery settings
 * into static flags on BatterySettingsForm, which the checkbox handlers and UpdateTrayIcon then
 * read and change. RefreshBatteryList, ShowPrimaryBattery and BuildTooltipText show per-battery
 * details, using ". . ." wherever a value is zero or null.
 */
using System;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Fills the charge, percentage, remaining-time and AC labels from BatteryMonitor and from
        /// the PlaceholderA text and pendingByteValue code that UpdateChargeState leaves behind.
        /// Each text is also kept in a Placeholders field, and RefreshPowerState later rewrites
        /// PowerLabel from PlaceholderB.
        /// </summary>
        private void RefreshDisplay()
        {
            uint chargeLevel;
            // pendingByteValue maps to a level for the label color: 1 gives 75 and 2 gives 100.
            // Every other code, including the charging codes 3 and 4, gives 0.
            switch (BatterySettingsForm.pendingByteValue)
            {
                case 1:
                    chargeLevel = 75;
                    break;
                case 2:
                    chargeLevel = 100;
                    break;
                default:
                    chargeLevel = 0;
                    break;
            }

            chargeStateLabel.ForeColor = GetLevelColor(chargeLevel, 0, 100);
            chargeStateLabel.Text = Placeholders.PlaceholderA;

            // A Percent of 255 is treated as unknown. The label gets the color for level 0 and the
            // text "Unknown" instead of "255%".
            if (BatteryMonitor.CurrentStatus.Percent == 255)
            {
                PowerLabel.ForeColor = GetLevelColor(0, 0, 100);
                Placeholders.PlaceholderB = "Unknown";
            }
            else
            {
                // The color follows the used share rather than the remaining one: a Percent of 30
                // gives (30 - 100) * -1 = 70, and a Percent of 100 gives 0.
                int usedLevel = (BatteryMonitor.CurrentStatus.Percent - 100) * -1;
                PowerLabel.ForeColor = GetLevelColor((uint)usedLevel, 0, 100);
                Placeholders.PlaceholderB = BatteryMonitor.CurrentStatus.Percent.ToString() + "%";
            }

            // ݡ gets the same color and text as PowerLabel.
            ݡ.ForeColor = PowerLabel.ForeColor;
            PowerLabel.Text = Placeholders.PlaceholderB;
            ݡ.Text = Placeholders.PlaceholderB;

            // uint.MaxValue marks an unknown time and is shown as "Unavailable".
            if (BatteryMonitor.CurrentStatus.TimeRemaining != uint.MaxValue)
            {
                // TimeRemaining is divided as seconds. For example, 5400 gives 90 minutes, 90 % 60
                // = 30 and 90 / 60 = 1, so the text is "1h, 30min".
                uint minutes = BatteryMonitor.CurrentStatus.TimeRemaining / 60;
                uint remainingMinutes = minutes % 60;
                uint hours = minutes / 60;
                Placeholders.PlaceholderD = string.Concat(new object[] { hours, "h, ", remainingMinutes, "min" });
            }
            else
            {
                Placeholders.PlaceholderD = "Unavailable";
            }

            remainingTimeValueLabel.Text = Placeholders.PlaceholderD;
            ݟ.Text = Placeholders.PlaceholderD;

            // When OnAcPower is true, AC is shown as "Online".
            if (BatteryMonitor.OnAcPower)
            {
                // The AC color runs opposite to battery use: online takes level 0 and offline
                // takes level 100.
                AcStatusLabel.ForeColor = GetLevelColor(0, 0, 100);
                Placeholders.PlaceholderE = "Online";
            }
            else
            {
                AcStatusLabel.ForeColor = GetLevelColor(100, 0, 100);
                Placeholders.PlaceholderE = "Offline";
            }

            AcStatusLabel.Text = Placeholders.PlaceholderE;
        }

        /// <summary>
        /// Sorts the battery into auxByteValue (1 critical, 2 low, 3 middle, 4 high, 5 no system
        /// battery, 0 shown as "Unknown") and sets extraFlagOne to whether a battery was found. It
        /// then turns that class into PlaceholderA text and a pendingByteValue code.
        /// </summary>
        private void UpdateChargeState()
        {
            bool critical = false;
            bool charging = false;
            // This is reset first so that the fallback step below can tell whether a percent-based
            // class was already chosen.
            BatterySettingsForm.auxByteValue = 0;

            // No battery is assumed when the count is zero, or when BatteryFlag is known (not 255)
            // and has bit 128 set. The value 255 is excluded because it has every bit set.
            if (BatteryMonitor.BatteryCount == 0 ||
                (BatteryMonitor.SystemPower.BatteryFlag != 255 && (BatteryMonitor.SystemPower.BatteryFlag & 128) != 0))
            {
                BatterySettingsForm.extraFlagOne = false;
                BatterySettingsForm.auxByteValue = 5;
            }
            else
            {
                // With a known BatteryFlag, bit 4 marks critical and bit 8 marks charging. When
                // BatteryFlag is 255 the code falls back to CurrentStatus.Flags, where the bits
                // are read the other way round: 8 for critical and 4 for charging.
                if (BatteryMonitor.SystemPower.BatteryFlag != 255)
                {
                    if ((BatteryMonitor.SystemPower.BatteryFlag & 4) != 0)
                        critical = true;

                    if ((BatteryMonitor.SystemPower.BatteryFlag & 8) != 0)
                        charging = true;
                }
                else
                {
                    if ((BatteryMonitor.CurrentStatus.Flags & 8u) != 0u)
                        critical = true;

                    if ((BatteryMonitor.CurrentStatus.Flags & 4u) != 0u)
                        charging = true;
                }

                // Critical takes priority over every percent and flag check below.
                if (critical)
                {
                    BatterySettingsForm.auxByteValue = 1;
                }
                else
                {
                    // The percent ladder runs when ACLineStatus is known or BatteryFlag is
                    // unknown. A Percent below ه gives 2, below 60 gives 3, and any other value
                    // except 255 gives 4. So a Percent of 80 gives 4, while 255 leaves the class
                    // at 0.
                    if (BatteryMonitor.SystemPower.ACLineStatus != 255 || BatteryMonitor.SystemPower.BatteryFlag == 255)
                    {
                        if (BatteryMonitor.CurrentStatus.Percent < ه)
                            BatterySettingsForm.auxByteValue = 2;
                        else if (BatteryMonitor.CurrentStatus.Percent < 60)
                            BatterySettingsForm.auxByteValue = 3;
                        else if (BatteryMonitor.CurrentStatus.Percent != 255)
                            BatterySettingsForm.auxByteValue = 4;
                    }

                    // The flag step runs only when the percent gave no class and BatteryFlag is
                    // known. Bit 2 gives low and bit 1 gives high; if neither bit is set, the
                    // class stays 0 and shows as "Unknown".
                    if (BatterySettingsForm.auxByteValue == 0 && BatteryMonitor.SystemPower.BatteryFlag != 255)
                    {
                        if ((BatteryMonitor.SystemPower.BatteryFlag & 2) != 0)
                            BatterySettingsForm.auxByteValue = 2;
                        else if ((BatteryMonitor.SystemPower.BatteryFlag & 1) != 0)
                            BatterySettingsForm.auxByteValue = 4;
                    }
                }

                // This is set on every path that found a battery, whatever class was chosen.
                BatterySettingsForm.extraFlagOne = true;
            }

            // Case 5 is the only branch that leaves pendingByteValue as it was. The critical text
            // carries the percent, for example "Critical (4%)".
            switch (BatterySettingsForm.auxByteValue)
            {
                case 1:
                    Placeholders.PlaceholderA = "Critical (" + BatteryMonitor.CurrentStatus.Percent + "%)";
                    BatterySettingsForm.pendingByteValue = 2;
                    break;
                case 2:
                    Placeholders.PlaceholderA = "Low";
                    BatterySettingsForm.pendingByteValue = 1;
                    break;
                case 3:
                    Placeholders.PlaceholderA = "Middle";
                    BatterySettingsForm.pendingByteValue = 5;
                    break;
                case 4:
                    Placeholders.PlaceholderA = "High";
                    BatterySettingsForm.pendingByteValue = 0;
                    break;
                case 5:
                    Placeholders.PlaceholderA = "No System Battery";
                    break;
                default:
                    Placeholders.PlaceholderA = "Unknown";
                    BatterySettingsForm.pendingByteValue = 0;
                    break;
            }

            // Charging replaces the code. A nonzero code (critical 2, low 1, middle 5) becomes 3,
            // and 0 (high or unknown) becomes 4, so "Low, charging" ends with code 3.
            if (charging)
            {
                Placeholders.PlaceholderA += ", charging";

                if (BatterySettingsForm.pendingByteValue != 0)
                    BatterySettingsForm.pendingByteValue = 3;
                else
                    BatterySettingsForm.pendingByteValue = 4;
            }
        }

        /// <summary>
        /// Copies Battery settings, with their defaults, into static flags on BatterySettingsForm
        /// and mirrors two of them into the checkboxes. The checkbox handlers are subscribed only
        /// at the end, so setting CheckState here does not write the values back or touch the tray
        /// icon.
        /// </summary>
        private void LoadSettings3()
        {
            BatterySettingsForm.extraFlagTwo = SettingsStore.GetBool("Battery", "ShowIconTB", true);

            if (BatterySettingsForm.extraFlagTwo)
                taskbarIconCheck.CheckState = CheckState.Checked;
            else
                taskbarIconCheck.CheckState = CheckState.Unchecked;

            BatterySettingsForm.extraFlagThree = SettingsStore.GetBool("Battery", "ShowIconST", true);

            if (BatterySettingsForm.extraFlagThree)
                systemTrayIconCheck.CheckState = CheckState.Checked;
            else
                systemTrayIconCheck.CheckState = CheckState.Unchecked;

            BatterySettingsForm.tbChargeChecked = SettingsStore.GetBool("Battery", "ShowChargeTB", true);
            BatterySettingsForm.tbLifeTimeChecked = SettingsStore.GetBool("Battery", "ShowLifeTimeTB", false);

            // ShowChargeTB and ShowLifeTimeTB are never both kept on. When both read true,
            // ShowLifeTimeTB is stored as "0" and its flag is cleared, so the charge setting wins.
            if (BatterySettingsForm.tbChargeChecked && BatterySettingsForm.tbLifeTimeChecked)
            {
                SettingsStore.SetString("Battery", "ShowLifeTimeTB", "0");
                BatterySettingsForm.tbLifeTimeChecked = false;
            }

            BatterySettingsForm.tbIconOnAcChecked = SettingsStore.GetBool("Battery", "ShowIconOnACTB", true);
            BatterySettingsForm.stLifeTimeChecked = SettingsStore.GetBool("Battery", "ShowLifeTimeST", true);
            BatterySettingsForm.stIconOnAcChecked = SettingsStore.GetBool("Battery", "ShowIconOnACST", false);

            // HideSystemBatteryIcon is read only on systems older than Windows Vista. On newer
            // systems the flag keeps whatever value it already had.
            if (!OsDetector.IsAtLeast(OsDetector.WindowsVersion.WindowsVista))
                BatterySettingsForm.hideSystemBatteryChecked = SettingsStore.GetBool("Battery", "HideSystemBatteryIcon", false);

            BatterySettingsForm.useAlternativeFunctionChecked = SettingsStore.GetBool("Battery", "UseAlternativeFunction", false);

            // SetTrayVisibility(true) runs only when that flag ends up set.
            if (BatterySettingsForm.hideSystemBatteryChecked)
                SetTrayVisibility(true);

            taskbarIconCheck.CheckedChanged += OnTaskbarIconCheckedChanged;
            systemTrayIconCheck.CheckedChanged += OnSystemTrayIconCheckedChanged;
        }

        /// <summary>
        /// Stores the checkbox state under ShowIconTB and keeps extraFlagTwo in step. It then calls
        /// UpdateTrayIcon with no argument, followed by UpdateTrayIcon(true), which forces a redraw
        /// when the overlay is already running.
        /// </summary>
        private void OnTaskbarIconCheckedChanged(object sender, EventArgs e)
        {
            if (taskbarIconCheck.CheckState == CheckState.Checked)
            {
                SettingsStore.SetString("Battery", "ShowIconTB", string.Intern(Literals.StringUnpacker.Unpack("cign", 266786385)));
                BatterySettingsForm.extraFlagTwo = true;
            }
            else
            {
                SettingsStore.SetString("Battery", "ShowIconTB", "0");
                BatterySettingsForm.extraFlagTwo = false;
            }

            UpdateTrayIcon();
            UpdateTrayIcon(true);
        }

        /// <summary>
        /// Follows the same pattern for ShowIconST and extraFlagThree, but without the forced
        /// UpdateTrayIcon(true) call.
        /// </summary>
        private void OnSystemTrayIconCheckedChanged(object sender, EventArgs e)
        {
            if (systemTrayIconCheck.CheckState == CheckState.Checked)
            {
                SettingsStore.SetString("Battery", "ShowIconST", string.Intern(Literals.StringUnpacker.Unpack("hgbh", 876572982)));
                BatterySettingsForm.extraFlagThree = true;
            }
            else
            {
                SettingsStore.SetString("Battery", "ShowIconST", "0");
                BatterySettingsForm.extraFlagThree = false;
            }

            UpdateTrayIcon();
        }

        /// <summary>
        /// The overlay is released when the taskbar icon is off, or when OnAcPower is true and
        /// tbIconOnAcChecked is not set. If the overlay is already running it is refreshed,
        /// otherwise it is attached to TrayMenu.
        /// </summary>
        public void UpdateTrayIcon(bool forceRedraw)
        {
            if (!BatterySettingsForm.extraFlagTwo)
            {
                HideTrayIcon();
                return;
            }

            if (BatteryMonitor.OnAcPower && !BatterySettingsForm.tbIconOnAcChecked)
            {
                HideTrayIcon();
                return;
            }

            if (TaskbarBatteryOverlay.IsRunning)
            {
                TaskbarBatteryOverlay.RefreshOverlay(forceRedraw);
                return;
            }

            // forceRedraw has no effect on this path, because it is not passed on to a newly
            // attached overlay.
            TaskbarBatteryOverlay.TryAttach(TrayMenu);
        }

        private void HideTrayIcon()
        {
            TaskbarBatteryOverlay.Release();
        }

        /// <summary>
        /// ShowDialog blocks until the settings window closes. The Dispose, the null reset of the
        /// field and the clearing of the static isInitializing flag therefore all happen after the
        /// dialog is finished.
        /// </summary>
        private void OpenSettings(object sender, EventArgs e)
        {
            batterySettingsForm = new BatterySettingsForm();

            batterySettingsForm.ShowDialog();

            batterySettingsForm.Dispose();

            batterySettingsForm = null;
            BatterySettingsForm.isInitializing = false;
        }

        private void OnSettingsClicked2(object sender, EventArgs e)
        {
            OpenSettings(null, null);
        }

        /// <summary>
        /// Rebuilds the battery list only when its item count differs from BatteryCount. It then
        /// fills the detail labels for the selected battery and rebuilds the tooltip.
        /// </summary>
        private void RefreshBatteryList()
        {
            if (batteryList.Items.Count != BatteryMonitor.BatteryCount)
            {
                // OnRefreshClick is detached while the items are cleared and the first one is
                // selected, so those changes do not fire it. It is attached again afterwards.
                batteryList.SelectedIndexChanged -= OnRefreshClick;
                batteryList.Items.Clear();

                for (int index = 0; index < BatteryMonitor.BatteryCount; index++)
                {
                    batteryList.Items.Add("Battery " + index);
                }

                // The first battery is selected when there is one. With a count of 0 the list
                // stays empty.
                if (BatteryMonitor.BatteryCount > 0)
                    batteryList.SelectedIndex = 0;
                batteryList.SelectedIndexChanged += OnRefreshClick;
            }

            if (BatteryMonitor.BatteryCount == 0)
            {
                BuildTooltipText();
                return;
            }

            // SelectedIndex is -1 when nothing is chosen, and battery 0 is used in that case.
            int selected = batteryList.SelectedIndex;
            if (selected < 0)
                selected = 0;

            if (BatteryMonitor.BatteryInfos[selected].Threshold == 0)
                voltageLabel.Text = ". . .";
            else
                voltageLabel.Text = BatteryMonitor.BatteryInfos[selected].Threshold.ToString() + " mV";

            if (BatteryMonitor.BatteryInfos[selected].FullChargeCapacity == 0)
                currentCapacityLabel.Text = ". . .";
            else if (BatteryMonitor.Batteries[selected].IsCharging)
                currentCapacityLabel.Text = BatteryMonitor.BatteryInfos[selected].FullChargeCapacity.ToString() + " units per hour";
            else
                currentCapacityLabel.Text = BatteryMonitor.BatteryInfos[selected].FullChargeCapacity.ToString() + " mWh";

            if (BatteryMonitor.Batteries[selected].RateText == null)
                designCapacityLabel.Text = ". . .";
            else
                designCapacityLabel.Text = BatteryMonitor.Batteries[selected].RateText;

            // Chemistry is preferred over BatteryType, and ". . ." appears only when both are
            // null.
            if (BatteryMonitor.Batteries[selected].Chemistry != null)
                technologyLabel.Text = BatteryMonitor.Batteries[selected].Chemistry;
            else if (BatteryMonitor.Batteries[selected].BatteryType != null)
                technologyLabel.Text = BatteryMonitor.Batteries[selected].BatteryType;
            else
                technologyLabel.Text = ". . .";

            if (BatteryMonitor.Batteries[selected].Manufacturer == null)
                manufacturerLabel.Text = ". . .";
            else
                manufacturerLabel.Text = BatteryMonitor.Batteries[selected].Manufacturer;

            if (BatteryMonitor.Batteries[selected].PercentText == null)
                wearLevelLabel.Text = ". . .";
            else
                wearLevelLabel.Text = BatteryMonitor.Batteries[selected].PercentText;

            BuildTooltipText();
        }

        /// <summary>
        /// Builds one text block per battery, with a line for each field that is non-null or
        /// nonzero, and sets it as the tooltip of SenaryActionBox. With no batteries, the tooltip
        /// text is null.
        /// </summary>
        private void BuildTooltipText()
        {
            batteryDetails = null;

            for (int index = 0; index < BatteryMonitor.BatteryCount; index++)
            {
                // batteryDetails starts as null, so the blank-line separator is added only before
                // the second and later batteries. C# string concatenation treats that initial null
                // as empty.
                if (batteryDetails != null)
                    batteryDetails += "\n\n";

                batteryDetails = batteryDetails + "Battery  " + index.ToString();

                if (BatteryMonitor.Batteries[index].Manufacturer != null)
                    batteryDetails = batteryDetails + "\n   Manufacturer: " + BatteryMonitor.Batteries[index].Manufacturer;

                if (BatteryMonitor.Batteries[index].DeviceName != null)
                    batteryDetails = batteryDetails + "\n   Device Name: " + BatteryMonitor.Batteries[index].DeviceName;

                if (BatteryMonitor.BatteryInfos[index].FullChargeCapacity != 0)
                    batteryDetails = batteryDetails + "\n   Current Capacity: " + BatteryMonitor.BatteryInfos[index].FullChargeCapacity.ToString() + " mWh";

                if (BatteryMonitor.Batteries[index].CapacityText != null)
                    batteryDetails = batteryDetails + "\n   Designed Capacity: " + BatteryMonitor.Batteries[index].CapacityText;

                if (BatteryMonitor.Batteries[index].RateText != null)
                    batteryDetails = batteryDetails + "\n   Fully Charged Capacity: " + BatteryMonitor.Batteries[index].RateText;

                if (BatteryMonitor.Batteries[index].PercentText != null)
                    batteryDetails = batteryDetails + "\n   Wear Level: " + BatteryMonitor.Batteries[index].PercentText;

                if (BatteryMonitor.BatteryInfos[index].Threshold != 0)
                    batteryDetails = batteryDetails + "\n   Voltage: " + BatteryMonitor.BatteryInfos[index].Threshold + " mV";

                if (BatteryMonitor.Batteries[index].Chemistry != null)
                    batteryDetails = batteryDetails + "\n   Chemistry: " + BatteryMonitor.Batteries[index].Chemistry;

                if (BatteryMonitor.Batteries[index].BatteryType != null)
                    batteryDetails = batteryDetails + "\n   Technology: " + BatteryMonitor.Batteries[index].BatteryType;

                if (BatteryMonitor.Batteries[index].Temperature != null)
                    batteryDetails = batteryDetails + "\n   Temperature: " + BatteryMonitor.Batteries[index].Temperature;

                if (BatteryMonitor.Batteries[index].ManufactureDateText != null)
                    batteryDetails = batteryDetails + "\n   Manufacture Date: " + BatteryMonitor.Batteries[index].ManufactureDateText;

                if (BatteryMonitor.Batteries[index].SerialNumber != null)
                    batteryDetails = batteryDetails + "\n   Serial Number: " + BatteryMonitor.Batteries[index].SerialNumber;
            }

            toolTip.SetToolTip(SenaryActionBox, batteryDetails);
        }

        /// <summary>
        /// A shorter refresh that updates only battery 0's voltage and capacity labels, then
        /// refreshes the alarms tooltip and the details tooltip.
        /// </summary>
        private void ShowPrimaryBattery()
        {
            if (BatteryMonitor.BatteryCount == 0)
                return;

            if (BatteryMonitor.BatteryInfos[0].Threshold != 0)
                voltageLabel.Text = BatteryMonitor.BatteryInfos[0].Threshold.ToString() + " mV";
            else
                voltageLabel.Text = ". . .";

            if (BatteryMonitor.BatteryInfos[0].FullChargeCapacity == 0)
                currentCapacityLabel.Text = ". . .";
            else
                currentCapacityLabel.Text = BatteryMonitor.BatteryInfos[0].FullChargeCapacity.ToString() + " mWh";

            AlarmsToolTipUpdate();
            BuildTooltipText();
        }

        /// <summary>
        /// Returns at once when there are no batteries. After Configuration.UpdatePowerStatus, the
        /// state counts as active when CurrentStatus.Flags has bit 2 or 4 (mask 6), or when a known
        /// BatteryFlag has bit 8.
        /// </summary>
        private void RefreshPowerState()
        {
            if (BatteryMonitor.BatteryCount == 0)
                return;

            Configuration.UpdatePowerStatus();

            uint active = 0;

            if ((BatteryMonitor.CurrentStatus.Flags & 6u) != 0u)
                active = 1;
            else if (BatteryMonitor.SystemPower.BatteryFlag != 255 && (BatteryMonitor.SystemPower.BatteryFlag & 8) != 0)
                active = 1;

            // In the active state, only AlarmsToolTipUpdate runs and dimColor is left unchanged.
            if (active != 0)
            {
                AlarmsToolTipUpdate();
                return;
            }

            // Here active is 0, so this block runs only when dimColor is not yet 0. It resets
            // dimColor and rewrites both percentage labels from PlaceholderB, so repeated calls in
            // this state do the rewrite only once.
            if (dimColor != active)
            {
                dimColor = active;
                PowerLabel.Text = Placeholders.PlaceholderB;
                ݡ.Text = Placeholders.PlaceholderB;
            }
        }
    }
}
