/*
 * Restores saved per-power-state settings into the main form from SettingsStore. Each brightness
 * initializer reads four stored levels and accepts one only if it matches an entry in the current
 * level table or sensor buffer. If any of the four is missing or unmatched, all four are replaced
 * with computed defaults and written back. Each initializer then refreshes the selectors, fills
 * the four labels and attaches the four click handlers. LoadMultiplierRange narrows CpuControl's
 * multiplier bounds before filling the core lists, and LoadVoltageTable validates eight stored
 * rows against those bounds.
 */
using System;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    public partial class MainForm : System.Windows.Forms.Form
    {
        #region Methods

        /// <summary>
        /// Loads the AC, battery-full, half and empty ACPI levels, keeping both the raw level value
        /// on BrightnessControl and its table index, because the labels are formatted from the
        /// index rather than from the value.
        /// </summary>
        private void InitializeAcpiBrightness()
        {
            string tmpText;

            // Indices start at 0 and are only meaningful once a match is found or the defaults
            // block runs.
            int acIndex = 0;
            int fullIndex = 0;
            int halfIndex = 0;
            int emptyIndex = 0;
            int value;
            int i;
            bool noAc;
            bool noFull;
            bool noHalf;
            bool noEmpty;
            float halfPos;

            #region Read saved AC / DC values

            // An absent key returns the empty default, which skips parsing and leaves noAc true.
            tmpText = SettingsStore.GetString("LCD", "ACPIBrightnessLevelAC", "");
            noAc = true;

            // Non-numeric or out-of-range text makes Convert.ToInt32 throw, and any exception here
            // is treated the same as a missing setting.
            try
            {
                if (tmpText != "")
                {
                    value = Convert.ToInt32(tmpText);

                    // The stored value must equal a LevelTable entry exactly; on duplicates the
                    // first matching slot supplies the index, and with no match the flag stays
                    // set.
                    for (i = 0; i <= ProfileLoader.BrightnessControl.LevelCount; i++)
                    {
                        if (ProfileLoader.BrightnessControl.LevelTable[i] == value)
                        {
                            ProfileLoader.BrightnessControl.AcLevel = value;
                            noAc = false;
                            acIndex = i;
                            break;
                        }
                    }
                }
            }
            catch
            {
                noAc = true;
            }

            tmpText = SettingsStore.GetString("LCD", "ACPIBrightnessLevelDC_full", "");
            noFull = true;

            try
            {
                if (tmpText != "")
                {
                    value = Convert.ToInt32(tmpText);

                    for (i = 0; i < ProfileLoader.BrightnessControl.LevelCount; i++)
                    {
                        if (ProfileLoader.BrightnessControl.LevelTable[i] == value)
                        {
                            ProfileLoader.BrightnessControl.BatteryLevel = value;
                            noFull = false;
                            fullIndex = i;
                            break;
                        }
                    }
                }
            }
            catch
            {
                noFull = true;
            }

            tmpText = SettingsStore.GetString("LCD", "ACPIBrightnessLevelDC_half", "");
            noHalf = true;

            try
            {
                if (tmpText != "")
                {
                    value = Convert.ToInt32(tmpText);

                    for (i = 0; i < ProfileLoader.BrightnessControl.LevelCount; i++)
                    {
                        if (ProfileLoader.BrightnessControl.LevelTable[i] == value)
                        {
                            ProfileLoader.BrightnessControl.DimLevel = value;
                            noHalf = false;
                            halfIndex = i;
                            break;
                        }
                    }
                }
            }
            catch
            {
                noHalf = true;
            }

            tmpText = SettingsStore.GetString("LCD", "ACPIBrightnessLevelDC_empty", "");
            noEmpty = true;

            try
            {
                if (tmpText != "")
                {
                    value = Convert.ToInt32(tmpText);

                    for (i = 0; i < ProfileLoader.BrightnessControl.LevelCount; i++)
                    {
                        if (ProfileLoader.BrightnessControl.LevelTable[i] == value)
                        {
                            ProfileLoader.BrightnessControl.BrightLevel = value;
                            noEmpty = false;
                            emptyIndex = i;
                            break;
                        }
                    }
                }
            }
            catch
            {
                noEmpty = true;
            }

            #endregion

            #region Set default values when any value is missing

            // A single missing or unmatched key resets all four levels, discarding the other three
            // saved choices as well.
            if (noAc | noFull | noHalf | noEmpty)
            {
                // AC and battery-full take MaximumLevel with the last slot as index, and empty
                // takes MinimumLevel with slot 0, so the labels agree with the levels only when
                // LevelTable runs from minimum to maximum.
                ProfileLoader.BrightnessControl.AcLevel = ProfileLoader.BrightnessControl.MaximumLevel;
                acIndex = ProfileLoader.BrightnessControl.LevelCount - 1;

                ProfileLoader.BrightnessControl.BatteryLevel = ProfileLoader.BrightnessControl.MaximumLevel;
                fullIndex = ProfileLoader.BrightnessControl.LevelCount - 1;

                ProfileLoader.BrightnessControl.BrightLevel = ProfileLoader.BrightnessControl.MinimumLevel;
                emptyIndex = 0;

                // The half index is the middle slot rounded half up: 8 levels give 7/2 = 3.5, the
                // fraction is not below 0.5, so it becomes 4.5 and truncates to 4; 7 levels give
                // 3.0 and stay at 3.
                if (ProfileLoader.BrightnessControl.LevelCount >= 2)
                {
                    halfPos = ProfileLoader.BrightnessControl.LevelCount - 1;
                    halfPos /= 2f;

                    if (!(halfPos - (int) halfPos < 0.5f))
                        halfPos++;

                    halfIndex = (int) halfPos;
                    ProfileLoader.BrightnessControl.DimLevel = ProfileLoader.BrightnessControl.LevelTable[halfIndex];
                }
                else
                {
                    ProfileLoader.BrightnessControl.DimLevel = ProfileLoader.BrightnessControl.MinimumLevel;
                    halfIndex = ProfileLoader.BrightnessControl.LevelCount - 1;
                }

                // Writing the defaults back means the next start finds all four keys matching and
                // skips this block.
                SettingsStore.SetInt("LCD", "ACPIBrightnessLevelAC", ProfileLoader.BrightnessControl.AcLevel);
                SettingsStore.SetInt("LCD", "ACPIBrightnessLevelDC_full", ProfileLoader.BrightnessControl.BatteryLevel);
                SettingsStore.SetInt("LCD", "ACPIBrightnessLevelDC_half", ProfileLoader.BrightnessControl.DimLevel);
                SettingsStore.SetInt("LCD", "ACPIBrightnessLevelDC_empty", ProfileLoader.BrightnessControl.BrightLevel);
            }

            #endregion

            // Selector appearance is configured before the label texts are filled.
            ConfigureSelectorAppearance();

            AcLabel.Text = ProfileLoader.BrightnessControl.FormatLevelPercent(acIndex);
            BrightnessFullLabel.Text = ProfileLoader.BrightnessControl.FormatLevelPercent(fullIndex);
            BrightnessHalfLabel.Text = ProfileLoader.BrightnessControl.FormatLevelPercent(halfIndex);
            BrightnessDcLabel.Text = ProfileLoader.BrightnessControl.FormatLevelPercent(emptyIndex);

            // Each call adds one more subscription, so running an initializer twice makes a click
            // fire its handler twice.
            AcLabel.Click += new System.EventHandler(OnTrackZeroClick);
            BrightnessFullLabel.Click += new System.EventHandler(OnTrackOneClick);
            BrightnessHalfLabel.Click += new System.EventHandler(OnTrackTwoClick);
            BrightnessDcLabel.Click += new System.EventHandler(OnTrackThreeClick);
        }


        /// <summary>
        /// Same flow as the ACPI version, but allowed values come from CpuDriver.SensorBuffer,
        /// values are bytes, no indices are kept, and labels are formatted directly from the stored
        /// values.
        /// </summary>
        private void InitializeWinBrightness()
        {
            string tmpText;

            byte value;
            int i;
            bool noAc;
            bool noFull;
            bool noHalf;
            bool noEmpty;
            float halfblkValue;
            byte halfValue;
            bool found;
            int foundIndex;

            #region Read saved AC / DC values

            tmpText = SettingsStore.GetString("LCD", "WinBrightnessLevelAC", "");
            noAc = true;

            try
            {
                if (tmpText != "")
                {
                    // Convert.ToByte throws for text outside 0–255 or non-numeric text, which the
                    // catch turns into a missing setting.
                    value = Convert.ToByte(tmpText);

                    // Only a value that appears in SensorBuffer is accepted; otherwise the flag
                    // stays true and the defaults block runs.
                    for (i = 0; i < CpuDriver.SensorBufferSize; i++)
                    {
                        if (CpuDriver.SensorBuffer[i] == value)
                        {
                            CpuDriver.LoadLevelHigh = value;
                            noAc = false;
                            break;
                        }
                    }
                }
            }
            catch
            {
                noAc = true;
            }

            tmpText = SettingsStore.GetString("LCD", "WinBrightnessLevelDC_full", "");
            noFull = true;

            try
            {
                if (tmpText != "")
                {
                    value = Convert.ToByte(tmpText);

                    for (i = 0; i < CpuDriver.SensorBufferSize; i++)
                    {
                        if (CpuDriver.SensorBuffer[i] == value)
                        {
                            CpuDriver.LoadLevelFull = value;
                            noFull = false;
                            break;
                        }
                    }
                }
            }
            catch
            {
                noFull = true;
            }

            tmpText = SettingsStore.GetString("LCD", "WinBrightnessLevelDC_half", "");
            noHalf = true;

            try
            {
                if (tmpText != "")
                {
                    value = Convert.ToByte(tmpText);

                    for (i = 0; i < CpuDriver.SensorBufferSize; i++)
                    {
                        if (CpuDriver.SensorBuffer[i] == value)
                        {
                            CpuDriver.LoadLevelMid = value;
                            noHalf = false;
                            break;
                        }
                    }
                }
            }
            catch
            {
                noHalf = true;
            }

            tmpText = SettingsStore.GetString("LCD", "WinBrightnessLevelDC_empty", "");
            noEmpty = true;

            try
            {
                if (tmpText != "")
                {
                    value = Convert.ToByte(tmpText);

                    for (i = 0; i < CpuDriver.SensorBufferSize; i++)
                    {
                        if (CpuDriver.SensorBuffer[i] == value)
                        {
                            CpuDriver.LoadLevelIdle = value;
                            noEmpty = false;
                            break;
                        }
                    }
                }
            }
            catch
            {
                noEmpty = true;
            }

            #endregion

            #region Set default values when any value is missing

            if (noAc | noFull | noHalf | noEmpty)
            {
                // Both AC and battery-full fall back to ScaleFactor, and empty falls back to
                // HighestSample.
                CpuDriver.LoadLevelHigh = CpuDriver.ScaleFactor;
                CpuDriver.LoadLevelFull = CpuDriver.ScaleFactor;
                CpuDriver.LoadLevelIdle = CpuDriver.HighestSample;

                if (CpuDriver.SensorBufferSize >= 2)
                {
                    // The target is half of ScaleFactor rounded half up: 100 gives 50.0 and stays
                    // 50, and 255 gives 127.5, which becomes 128.
                    halfblkValue = CpuDriver.ScaleFactor / 2f;
                    halfValue = (byte) halfblkValue;

                    if (!(halfblkValue - halfValue < 0.5f))
                        halfValue++;

                    found = false;
                    foundIndex = 0;

                    // Finds the adjacent pair with SensorBuffer[i] ≤ target < SensorBuffer[i+1]
                    // and takes the lower entry. For example, with {0,25,50,75,100} a target of 50
                    // or 60 both stop at i = 2 and pick 50. The search assumes an ascending
                    // buffer.
                    for (i = 0; i < CpuDriver.SensorBufferSize - 1; i++)
                    {
                        if (CpuDriver.SensorBuffer[i + 1] > halfValue && CpuDriver.SensorBuffer[i] <= halfValue)
                        {
                            found = true;
                            foundIndex = i;
                            break;
                        }
                    }

                    // With no bracketing pair, such as a target at or above the last entry or
                    // below the first, the half level falls back to ScaleFactor.
                    if (found)
                        CpuDriver.LoadLevelMid = CpuDriver.SensorBuffer[foundIndex];
                    else
                        CpuDriver.LoadLevelMid = CpuDriver.ScaleFactor;
                }
                else
                {
                    CpuDriver.LoadLevelMid = CpuDriver.ScaleFactor;
                }

                // Persisting all four defaults lets the next start take the matched path.
                SettingsStore.SetByte("LCD", "WinBrightnessLevelAC", CpuDriver.LoadLevelHigh);
                SettingsStore.SetByte("LCD", "WinBrightnessLevelDC_full", CpuDriver.LoadLevelFull);
                SettingsStore.SetByte("LCD", "WinBrightnessLevelDC_half", CpuDriver.LoadLevelMid);
                SettingsStore.SetByte("LCD", "WinBrightnessLevelDC_empty", CpuDriver.LoadLevelIdle);
            }

            #endregion

            ConfigureSelectorAppearance();

            // Unlike the ACPI labels, these are formatted from the byte values themselves.
            AcLabel.Text = CpuDriver.FormatLoadPercent(CpuDriver.LoadLevelHigh);
            BrightnessFullLabel.Text = CpuDriver.FormatLoadPercent(CpuDriver.LoadLevelFull);
            BrightnessHalfLabel.Text = CpuDriver.FormatLoadPercent(CpuDriver.LoadLevelMid);
            BrightnessDcLabel.Text = CpuDriver.FormatLoadPercent(CpuDriver.LoadLevelIdle);

            AcLabel.Click += new System.EventHandler(OnTrackZeroClick);
            BrightnessFullLabel.Click += new System.EventHandler(OnTrackOneClick);
            BrightnessHalfLabel.Click += new System.EventHandler(OnTrackTwoClick);
            BrightnessDcLabel.Click += new System.EventHandler(OnTrackThreeClick);
        }

        /// <summary>
        /// Toggles only the custom-multiplier checkbox and its label, not the per-row controls.
        /// </summary>
        private void SetControlsEnabled(bool bEnable)
        {
            CustomMultiplierCheckBox.Enabled = bEnable;
            CustomMultiplierLabel.Enabled = bEnable;
        }

        /// <summary>
        /// Overrides CpuControl's multiplier bounds from settings where the stored values pass
        /// checks, then rebuilds the core lists with the result.
        /// </summary>
        private void LoadMultiplierRange()
        {
            byte cpuVoltageMax;

            string tmpText;
            byte tmpValue;

            tmpText = SettingsStore.GetString("CPUVoltage", "MinMultiplier", "");

            #region Load min / max multiplier

            if (tmpText != "")
            {
                try
                {
                    tmpValue = Convert.ToByte(tmpText);

                    // A stored zero is ignored, and so is unparsable text through the empty catch,
                    // leaving the existing MinMultiplier in place.
                    if (tmpValue != 0)
                        CpuControl.MinMultiplier = tmpValue;
                }
                catch { }
            }

            tmpText = SettingsStore.GetString("CPUVoltage", "MaxMultiplier", "");

            if (tmpText != "")
            {
                try
                {
                    cpuVoltageMax = Convert.ToByte(tmpText);

                    // Max must be strictly greater than the min just resolved, so min is read
                    // first. A stored max equal to or below min, for example 6 against min 6, is
                    // dropped and the previous MaxMultiplier kept.
                    if (cpuVoltageMax > CpuControl.MinMultiplier)
                        CpuControl.MaxMultiplier = cpuVoltageMax;
                }
                catch { }
            }

            #endregion

            // Core lists are filled only after both bounds are settled.
            FillCoreLists();
        }

        /// <summary>
        /// Walks eight fixed rows, so CpuControl.StateEnabled must hold at least eight entries.
        /// Each row is enabled only when its Enable flag is set, both stored values parse as bytes
        /// and they pass the current bounds.
        /// </summary>
        private void LoadVoltageTable()
        {
            string tmpText;
            string tmpText1;
            byte tmpValue = 0;
            byte cpuV = 0;
            int i;
            bool invalid;

            #region Load CPUVoltage parameters to page

            for (i = 0; i < 8; i++)
            {
                // A row whose Enable key is missing or false is cleared and disabled without
                // reading its multiplier or voltage.
                CpuControl.StateEnabled[i] = SettingsStore.GetBool("CPUVoltage", "Enable" + Convert.ToString(i), false);

                if (!CpuControl.StateEnabled[i])
                {
                    ClearEnableChecks(i);
                    DisableRowControls(i);
                    continue;
                }

                tmpText = SettingsStore.GetString("CPUVoltage", "Multiplier" + Convert.ToString(i), "");
                tmpText1 = SettingsStore.GetString("CPUVoltage", "Value" + Convert.ToString(i), "");

                // Either value failing to parse marks the row invalid. The multiplier range is
                // inclusive, so with bounds 6–12 a multiplier of 12 passes and 13 fails. The
                // voltage must not exceed MaxVoltage.
                try
                {
                    tmpValue = Convert.ToByte(tmpText);
                    cpuV = Convert.ToByte(tmpText1);

                    if (tmpValue < CpuControl.MinMultiplier || tmpValue > CpuControl.MaxMultiplier)
                        invalid = true;
                    else
                        invalid = cpuV > CpuControl.MaxVoltage;
                }
                catch
                {
                    invalid = true;
                }

                // An invalid row is disabled only in memory and on the page; its stored Enable key
                // is not rewritten here.
                if (invalid)
                {
                    CpuControl.StateEnabled[i] = false;
                    ClearEnableChecks(i);
                    DisableRowControls(i);
                }
                else
                {
                    // The parsed values are applied to the row before SaveRowValues runs, and
                    // StateEnabled is set after the row is saved.
                    ApplyRowValues(i, cpuV, tmpValue);
                    SetEnableChecks(i);
                    EnableRowControls(i);
                    SaveRowValues(i);
                    CpuControl.StateEnabled[i] = true;
                    SetRowDisabledColor(i);
                }
            }

            #endregion

            // A stored custom-multiplier flag takes effect on the page only when row 0 is enabled,
            // in which case all controls are disabled. Otherwise the checkbox is shown unchecked,
            // although CpuControl.CustomMultiplier keeps the value read.
            CpuControl.CustomMultiplier = SettingsStore.GetBool("CPUVoltage", "CustomMultiplier", false);

            if (CpuControl.CustomMultiplier && CpuControl.StateEnabled[0])
            {
                CustomMultiplierCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
                DisableAllControls();
            }
            else
            {
                CustomMultiplierCheckBox.CheckState = System.Windows.Forms.CheckState.Unchecked;
                EnableAllControls();
            }

            // The custom-multiplier checkbox and label stay usable only while row 0 is enabled.
            SetControlsEnabled(CpuControl.StateEnabled[0]);
        }

        #endregion
    }
}
