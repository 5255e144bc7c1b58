/*
 * Drives the eight per-core rows of MainForm, where each row has an enable check box, a voltage
 * combo box and a multiplier combo box. Values move between the shared CpuControl.StateLevels and
 * CpuControl.StateValues arrays and the combo boxes: ApplyRowValues writes arrays into the boxes
 * and SaveRowValues reads the boxes back into the arrays. SaveVoltageSetting then copies the
 * arrays into SettingsStore under the "CPUVoltage" section. Each check box handler routes to
 * SetRowEnabled, which unlocks a row when it is ticked. When a row is unticked, SetRowEnabled
 * resets it to defaults, updates the shared enable flags and saves it. The row helpers pick their
 * controls with a switch, so a row number outside 0 to 7 changes no control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{

    public partial class MainForm : Form
    {
        /// <summary>
        /// Shows a stored pair in row `row`'s combo boxes. `level` is used as the voltage index
        /// as it is. `value` is moved down by CpuControl.MinMultiplier to get the multiplier index. For example, with an
        /// offset of 5, a value of 12 selects multiplier index 7. A value below the offset gives a
        /// negative index, which the combo box refuses. Rows outside 0 to 7 do nothing.
        /// </summary>
        private void ApplyRowValues(int row, byte level, byte value)
        {
            // The cases run from 7 down to 0, but order does not matter because each row number
            // matches exactly one case.
            switch (row)
            {
                case 7:
                    // The voltage index needs no offset because the voltage list is indexed
                    // straight by the stored level.
                    Core7Voltage.SelectedIndex = level;
                    // The multiplier list starts at CpuControl.MinMultiplier, so index 0 stands for that stored value.
                    Core7Multiplier.SelectedIndex = value - CpuControl.MinMultiplier;
                    break;
                case 6:
                    Core6Voltage.SelectedIndex = level;
                    Core6Multiplier.SelectedIndex = value - CpuControl.MinMultiplier;
                    break;
                case 5:
                    Core5Voltage.SelectedIndex = level;
                    Core5Multiplier.SelectedIndex = value - CpuControl.MinMultiplier;
                    break;
                case 4:
                    Core4Voltage.SelectedIndex = level;
                    Core4Multiplier.SelectedIndex = value - CpuControl.MinMultiplier;
                    break;
                case 3:
                    Core3Voltage.SelectedIndex = level;
                    Core3Multiplier.SelectedIndex = value - CpuControl.MinMultiplier;
                    break;
                case 2:
                    Core2Voltage.SelectedIndex = level;
                    Core2Multiplier.SelectedIndex = value - CpuControl.MinMultiplier;
                    break;
                case 1:
                    Core1Voltage.SelectedIndex = level;
                    Core1Multiplier.SelectedIndex = value - CpuControl.MinMultiplier;
                    break;
                case 0:
                    Core0Voltage.SelectedIndex = level;
                    Core0Multiplier.SelectedIndex = value - CpuControl.MinMultiplier;
                    break;
            }
        }

        /// <summary>
        /// Unticks row `row`'s enable box. Rows outside 0 to 7 leave every box alone. In WinForms,
        /// changing CheckState raises the box's change events, so any handler attached to them runs
        /// as part of this call.
        /// </summary>
        private void ClearEnableChecks(int row)
        {
            switch (row)
            {
                case 0:
                    Core0Enabled.CheckState = CheckState.Unchecked;
                    break;
                case 1:
                    Core1Enabled.CheckState = CheckState.Unchecked;
                    break;
                case 2:
                    Core2Enabled.CheckState = CheckState.Unchecked;
                    break;
                case 3:
                    Core3Enabled.CheckState = CheckState.Unchecked;
                    break;
                case 4:
                    Core4Enabled.CheckState = CheckState.Unchecked;
                    break;
                case 5:
                    Core5Enabled.CheckState = CheckState.Unchecked;
                    break;
                case 6:
                    Core6Enabled.CheckState = CheckState.Unchecked;
                    break;
                case 7:
                    Core7Enabled.CheckState = CheckState.Unchecked;
                    break;
            }
        }

        /// <summary>
        /// Ticks row `row`'s enable box. It mirrors ClearEnableChecks and has the same out-of-range
        /// behaviour.
        /// </summary>
        private void SetEnableChecks(int row)
        {
            switch (row)
            {
                case 0:
                    Core0Enabled.CheckState = CheckState.Checked;
                    break;
                case 1:
                    Core1Enabled.CheckState = CheckState.Checked;
                    break;
                case 2:
                    Core2Enabled.CheckState = CheckState.Checked;
                    break;
                case 3:
                    Core3Enabled.CheckState = CheckState.Checked;
                    break;
                case 4:
                    Core4Enabled.CheckState = CheckState.Checked;
                    break;
                case 5:
                    Core5Enabled.CheckState = CheckState.Checked;
                    break;
                case 6:
                    Core6Enabled.CheckState = CheckState.Checked;
                    break;
                case 7:
                    Core7Enabled.CheckState = CheckState.Checked;
                    break;
            }
        }

        /// <summary>
        /// This is the reverse of ApplyRowValues. It reads both combo boxes of the row back into
        /// StateLevels and StateValues and adds CpuControl.MinMultiplier back onto the multiplier index. The byte cast
        /// wraps any sum above 255, and an unselected box (index -1) gives a wrapped value too.
        /// </summary>
        private void SaveRowValues(int row)
        {
            // The `row` argument is used both to choose the controls and as the array index, so
            // row N's boxes always land in slot N of both arrays.
            switch (row)
            {
                case 7:
                    CpuControl.StateLevels[row] = (byte)(Core7Voltage.SelectedIndex);
                    CpuControl.StateValues[row] = (byte)(Core7Multiplier.SelectedIndex + CpuControl.MinMultiplier);
                    break;
                case 6:
                    CpuControl.StateLevels[row] = (byte)(Core6Voltage.SelectedIndex);
                    CpuControl.StateValues[row] = (byte)(Core6Multiplier.SelectedIndex + CpuControl.MinMultiplier);
                    break;
                case 5:
                    CpuControl.StateLevels[row] = (byte)(Core5Voltage.SelectedIndex);
                    CpuControl.StateValues[row] = (byte)(Core5Multiplier.SelectedIndex + CpuControl.MinMultiplier);
                    break;
                case 4:
                    CpuControl.StateLevels[row] = (byte)(Core4Voltage.SelectedIndex);
                    CpuControl.StateValues[row] = (byte)(Core4Multiplier.SelectedIndex + CpuControl.MinMultiplier);
                    break;
                case 3:
                    CpuControl.StateLevels[row] = (byte)(Core3Voltage.SelectedIndex);
                    CpuControl.StateValues[row] = (byte)(Core3Multiplier.SelectedIndex + CpuControl.MinMultiplier);
                    break;
                case 2:
                    CpuControl.StateLevels[row] = (byte)(Core2Voltage.SelectedIndex);
                    CpuControl.StateValues[row] = (byte)(Core2Multiplier.SelectedIndex + CpuControl.MinMultiplier);
                    break;
                case 1:
                    CpuControl.StateLevels[row] = (byte)(Core1Voltage.SelectedIndex);
                    CpuControl.StateValues[row] = (byte)(Core1Multiplier.SelectedIndex + CpuControl.MinMultiplier);
                    break;
                case 0:
                    CpuControl.StateLevels[row] = (byte)(Core0Voltage.SelectedIndex);
                    CpuControl.StateValues[row] = (byte)(Core0Multiplier.SelectedIndex + CpuControl.MinMultiplier);
                    break;
                // A row outside 0 to 7 falls through here and writes nothing, so no out-of-range
                // slot is touched.
                default:
                    break;
            }
        }

        /// <summary>
        /// The Enable key is always written. The two byte keys are written only while the row's StateEnabled
        /// flag is set, so a disabled row keeps whatever bytes were saved before.
        /// </summary>
        private void SaveVoltageSetting(int row)
        {
            if (!CpuControl.StateEnabled[row])
            {
                // Keys are built by appending the row number, so row 3 uses "Enable3",
                // "Multiplier3" and "Value3".
                SettingsStore.SetString("CPUVoltage", "Enable" + row.ToString(), "0");
                return;
            }
            // The enable value comes from Literals.StringUnpacker at run time and is interned, so
            // repeated saves share one string instance.
            SettingsStore.SetString("CPUVoltage", "Enable" + row.ToString(), string.Intern(global::Literals.StringUnpacker.Unpack("obda", 786957037)));
            // The "Multiplier" key takes StateValues and the "Value" key takes StateLevels,
            // matching the multiplier and voltage boxes that SaveRowValues reads.
            SettingsStore.SetByte("CPUVoltage", "Multiplier" + row.ToString(), CpuControl.StateValues[row]);
            SettingsStore.SetByte("CPUVoltage", "Value" + row.ToString(), CpuControl.StateLevels[row]);
        }

        /// <summary>
        /// Greys both controls of the row with the colour stored in DisabledRowColor.
        /// </summary>
        private void SetRowDisabledColor(int row)
        {
            switch (row)
            {
                case 7:
                    // Color.FromArgb(int) reads the int as packed ARGB, with alpha in the top
                    // byte, so DisabledRowColor must carry its own alpha.
                    Core7Multiplier.ForeColor = Color.FromArgb(DisabledRowColor);
                    Core7Voltage.ForeColor = Color.FromArgb(DisabledRowColor);
                    break;
                case 6:
                    Core6Multiplier.ForeColor = Color.FromArgb(DisabledRowColor);
                    Core6Voltage.ForeColor = Color.FromArgb(DisabledRowColor);
                    break;
                case 5:
                    Core5Multiplier.ForeColor = Color.FromArgb(DisabledRowColor);
                    Core5Voltage.ForeColor = Color.FromArgb(DisabledRowColor);
                    break;
                case 4:
                    Core4Multiplier.ForeColor = Color.FromArgb(DisabledRowColor);
                    Core4Voltage.ForeColor = Color.FromArgb(DisabledRowColor);
                    break;
                case 3:
                    Core3Multiplier.ForeColor = Color.FromArgb(DisabledRowColor);
                    Core3Voltage.ForeColor = Color.FromArgb(DisabledRowColor);
                    break;
                case 2:
                    Core2Multiplier.ForeColor = Color.FromArgb(DisabledRowColor);
                    Core2Voltage.ForeColor = Color.FromArgb(DisabledRowColor);
                    break;
                case 1:
                    Core1Multiplier.ForeColor = Color.FromArgb(DisabledRowColor);
                    Core1Voltage.ForeColor = Color.FromArgb(DisabledRowColor);
                    break;
                case 0:
                    Core0Multiplier.ForeColor = Color.FromArgb(DisabledRowColor);
                    Core0Voltage.ForeColor = Color.FromArgb(DisabledRowColor);
                    break;
            }
        }

        /// <summary>
        /// Marks both controls of the row in ForestGreen. SetRowEnabled calls this when a row is
        /// ticked. It is the counterpart of SetRowDisabledColor.
        /// </summary>
        private void SetRowActiveColor(int row)
        {
            switch (row)
            {
                case 7:
                    Core7Multiplier.ForeColor = Color.ForestGreen;
                    Core7Voltage.ForeColor = Color.ForestGreen;
                    break;
                case 6:
                    Core6Multiplier.ForeColor = Color.ForestGreen;
                    Core6Voltage.ForeColor = Color.ForestGreen;
                    break;
                case 5:
                    Core5Multiplier.ForeColor = Color.ForestGreen;
                    Core5Voltage.ForeColor = Color.ForestGreen;
                    break;
                case 4:
                    Core4Multiplier.ForeColor = Color.ForestGreen;
                    Core4Voltage.ForeColor = Color.ForestGreen;
                    break;
                case 3:
                    Core3Multiplier.ForeColor = Color.ForestGreen;
                    Core3Voltage.ForeColor = Color.ForestGreen;
                    break;
                case 2:
                    Core2Multiplier.ForeColor = Color.ForestGreen;
                    Core2Voltage.ForeColor = Color.ForestGreen;
                    break;
                case 1:
                    Core1Multiplier.ForeColor = Color.ForestGreen;
                    Core1Voltage.ForeColor = Color.ForestGreen;
                    break;
                case 0:
                    Core0Multiplier.ForeColor = Color.ForestGreen;
                    Core0Voltage.ForeColor = Color.ForestGreen;
                    break;
            }
        }

        /// <summary>
        /// Besides unlocking the row, this turns on the apply button, QuaternaryActionBox and CpuControl.AnyStateEnabled. One ticked row is
        /// enough for them to be on. DisableRowControls does not undo them; SetRowEnabled checks
        /// all eight boxes first.
        /// </summary>
        private void EnableRowControls(int row)
        {
            switch (row)
            {
                case 7:
                    Core7Multiplier.Enabled = true;
                    Core7Voltage.Enabled = true;
                    break;
                case 6:
                    Core6Multiplier.Enabled = true;
                    Core6Voltage.Enabled = true;
                    break;
                case 5:
                    Core5Multiplier.Enabled = true;
                    Core5Voltage.Enabled = true;
                    break;
                case 4:
                    Core4Multiplier.Enabled = true;
                    Core4Voltage.Enabled = true;
                    break;
                case 3:
                    Core3Multiplier.Enabled = true;
                    Core3Voltage.Enabled = true;
                    break;
                case 2:
                    Core2Multiplier.Enabled = true;
                    Core2Voltage.Enabled = true;
                    break;
                case 1:
                    Core1Multiplier.Enabled = true;
                    Core1Voltage.Enabled = true;
                    break;
                case 0:
                    Core0Multiplier.Enabled = true;
                    Core0Voltage.Enabled = true;
                    break;
            }
            // These three shared switches are set on every call, whichever row was unlocked.
            ApplyButton.Enabled = true;
            QuaternaryActionBox.Enabled = true;
            CpuControl.AnyStateEnabled = true;
        }

        /// <summary>
        /// Locks only the row's two combo boxes. The apply button, QuaternaryActionBox and
        /// CpuControl.AnyStateEnabled are left for SetRowEnabled to clear once all rows are
        /// unticked.
        /// </summary>
        private void DisableRowControls(int row)
        {
            switch (row)
            {
                case 7:
                    Core7Multiplier.Enabled = false;
                    Core7Voltage.Enabled = false;
                    break;
                case 6:
                    Core6Multiplier.Enabled = false;
                    Core6Voltage.Enabled = false;
                    break;
                case 5:
                    Core5Multiplier.Enabled = false;
                    Core5Voltage.Enabled = false;
                    break;
                case 4:
                    Core4Multiplier.Enabled = false;
                    Core4Voltage.Enabled = false;
                    break;
                case 3:
                    Core3Multiplier.Enabled = false;
                    Core3Voltage.Enabled = false;
                    break;
                case 2:
                    Core2Multiplier.Enabled = false;
                    Core2Voltage.Enabled = false;
                    break;
                case 1:
                    Core1Multiplier.Enabled = false;
                    Core1Voltage.Enabled = false;
                    break;
                case 0:
                    Core0Multiplier.Enabled = false;
                    Core0Voltage.Enabled = false;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Any state other than Checked, including Indeterminate, takes the disable path, so row 0
        /// is then reset to defaults.
        /// </summary>
        private void OnEnable0Toggled(object Sender, EventArgs final)
        {
            if (Core0Enabled.CheckState == CheckState.Checked)
            {
                SetRowEnabled(0, true);
                return;
            }
            SetRowEnabled(0, false);
        }

        /// <summary>
        /// Same pattern as OnEnable0Toggled, with box 1 mapped to row 1.
        /// </summary>
        private void OnEnable1Toggled(object Sender, EventArgs final)
        {
            if (Core1Enabled.CheckState == CheckState.Checked)
            {
                SetRowEnabled(1, true);
                return;
            }
            SetRowEnabled(1, false);
        }

        /// <summary>
        /// Box 2 maps to row 2, and unticking it resets that row.
        /// </summary>
        private void OnEnable2Toggled(object Sender, EventArgs final)
        {
            if (Core2Enabled.CheckState == CheckState.Checked)
            {
                SetRowEnabled(2, true);
                return;
            }
            SetRowEnabled(2, false);
        }

        /// <summary>
        /// Box 3 maps to row 3.
        /// </summary>
        private void OnEnable3Toggled(object Sender, EventArgs final)
        {
            if (Core3Enabled.CheckState == CheckState.Checked)
            {
                SetRowEnabled(3, true);
                return;
            }
            SetRowEnabled(3, false);
        }

        /// <summary>
        /// Box 4 maps to row 4.
        /// </summary>
        private void OnEnable4Toggled(object Sender, EventArgs final)
        {
            if (Core4Enabled.CheckState == CheckState.Checked)
            {
                SetRowEnabled(4, true);
                return;
            }
            SetRowEnabled(4, false);
        }

        /// <summary>
        /// Box 5 maps to row 5.
        /// </summary>
        private void OnEnable5Toggled(object Sender, EventArgs final)
        {
            if (Core5Enabled.CheckState == CheckState.Checked)
            {
                SetRowEnabled(5, true);
                return;
            }
            SetRowEnabled(5, false);
        }

        /// <summary>
        /// Box 6 maps to row 6.
        /// </summary>
        private void OnEnable6Toggled(object Sender, EventArgs final)
        {
            if (Core6Enabled.CheckState == CheckState.Checked)
            {
                SetRowEnabled(6, true);
                return;
            }
            SetRowEnabled(6, false);
        }

        /// <summary>
        /// Box 7 maps to row 7, the last row the switch helpers handle.
        /// </summary>
        private void OnEnable7Toggled(object Sender, EventArgs final)
        {
            if (Core7Enabled.CheckState == CheckState.Checked)
            {
                SetRowEnabled(7, true);
                return;
            }
            SetRowEnabled(7, false);
        }

        /// <summary>
        /// Has two paths. Ticking unlocks the row, colours it and calls InitializeOnStartup, with
        /// no array or settings writes here. Unticking clears the row's flag, locks the row, loads
        /// a default voltage and multiplier pair into both the arrays and the boxes, applies them
        /// and saves.
        /// </summary>
        private void SetRowEnabled(int row, bool enabled)
        {
            if (enabled)
            {
                // Unlocking also sets the apply button, QuaternaryActionBox and AnyStateEnabled,
                // so a single ticked row is enough to switch them on.
                EnableRowControls(row);
                SetRowActiveColor(row);
                InitializeOnStartup();
                return;
            }
            // This flag is cleared first so that SaveVoltageSetting at the end sees the row as
            // disabled.
            CpuControl.StateEnabled[row] = false;
            DisableRowControls(row);
            // The apply button and QuaternaryActionBox are turned off only when every one of the eight boxes is
            // clear, so unticking one row leaves them on while any other row is still ticked.
            if (!Core0Enabled.Checked && !Core1Enabled.Checked && !Core2Enabled.Checked && !Core3Enabled.Checked
                && !Core4Enabled.Checked && !Core5Enabled.Checked && !Core6Enabled.Checked && !Core7Enabled.Checked)
            {
                ApplyButton.Enabled = false;
                QuaternaryActionBox.Enabled = false;
                CpuControl.AnyStateEnabled = false;
            }
            // Which defaults are used depends on PowerPolicy.Succeeded and CpuControl.Family. When both checks
            // fail, row 0 gets one pair of values and every other row gets a second pair.
            if (!PowerPolicy.Succeeded && CpuControl.Family == 0)
            {
                if (row == 0)
                {
                    // Arrays and boxes get the same pair, so a later SaveRowValues reads back what
                    // was stored. With value equal to MinMultiplier, ApplyRowValues selects
                    // multiplier index 0.
                    CpuControl.StateLevels[row] = CpuControl.MinVoltage;
                    CpuControl.StateValues[row] = CpuControl.MinMultiplier;
                    ApplyRowValues(row, CpuControl.MinVoltage, CpuControl.MinMultiplier);
                }
                else
                {
                    // The multiplier index becomes MaxMultiplier minus MinMultiplier. For example,
                    // a minimum of 6 and a maximum of 20 select index 14.
                    CpuControl.StateLevels[row] = CpuControl.MaxVoltage;
                    CpuControl.StateValues[row] = CpuControl.MaxMultiplier;
                    ApplyRowValues(row, CpuControl.MaxVoltage, CpuControl.MaxMultiplier);
                }
            }
            else if (row < CpuPowerController.CodeTable.Length)
            {
                CpuControl.StateLevels[row] = CpuPowerController.StepTable[row];
                CpuControl.StateValues[row] = CpuPowerController.CodeTable[row];
                ApplyRowValues(row, CpuPowerController.StepTable[row], CpuPowerController.CodeTable[row]);
            }
            else
            {
                // Rows past the end of CodeTable fall back to the same maximum pair used for rows
                // 1 to 7 in the first branch.
                CpuControl.StateLevels[row] = CpuControl.MaxVoltage;
                CpuControl.StateValues[row] = CpuControl.MaxMultiplier;
                ApplyRowValues(row, CpuControl.MaxVoltage, CpuControl.MaxMultiplier);
            }
            // Runs once the row's arrays and combo boxes already hold the reset pair.
            ApplyPerformanceState();
            // Unticking row 0 also turns off the custom multiplier, both in memory and in the
            // stored settings.
            if (row == 0)
            {
                SetControlsEnabled(false);
                // The handler is detached so that setting CheckState below does not run
                // OnCustomMultiplierChanged. It is reattached right after so that later user
                // clicks still reach it.
                CustomMultiplierCheckBox.CheckedChanged -= new EventHandler(OnCustomMultiplierChanged);
                CustomMultiplierCheckBox.CheckState = CheckState.Unchecked;
                CustomMultiplierCheckBox.CheckedChanged += new EventHandler(OnCustomMultiplierChanged);
                // The flag is set after the box is unticked, and the stored "CustomMultiplier" key
                // gets "0", so the box, the flag and the settings agree.
                CpuControl.CustomMultiplier = false;
                EnableAllControls();
                SettingsStore.SetString("CPUVoltage", "CustomMultiplier", "0");
            }
            // Called on the disable path here as well as on the enable path, after any row 0
            // changes.
            InitializeOnStartup();
            // Saving comes last. Because StateEnabled[row] is already false, only "Enable{row}" =
            // "0" is written, and the default pair stays in memory without reaching the
            // "Multiplier" and "Value" keys.
            SaveVoltageSetting(row);
        }
    }
}
