/*
 * Shows one shared ComboBox, modeCombo, as an inline value picker placed over a label on the form.
 * Each picker method closes any picker already open, moves modeCombo onto its label, fills it with
 * the allowed values, preselects the current setting, stores a code for the edited setting in
 * pendingStep, and then calls AttachSelectorHandlers. pendingStep is the shared state: zero means
 * no picker is open, and its value decides which tab page holds the combo. A changed selection
 * goes to ApplyPendingCommand, while clicks on surrounding panels or the combo losing focus go to
 * CancelPendingCommand.
 */
namespace Notebook_Hardware_Control
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public partial class MainForm : Form
    {
        /// <summary>
        /// Builds the picker for MinFrequency (onAc) or DcMinFrequency. The choices are capped
        /// below the matching maximum, so the chosen minimum stays under the current maximum by at
        /// least ن.
        /// </summary>
        private void RefreshSampleList(bool onAc)
        {
            byte upperLimit;
            byte currentValue;
            if (onAc)
            {
                upperLimit = CpuPowerController.MaxFrequency;
                currentValue = CpuPowerController.MinFrequency;
            }
            else
            {
                upperLimit = CpuPowerController.DcMaxFrequency;
                currentValue = CpuPowerController.DcMinFrequency;
            }
            // A picker is already open, so unhook it first. DetachSelectorHandlers reads
            // pendingStep to find the tab page that holds the combo, so pendingStep must be reset
            // only after that call.
            if (pendingStep != 0)
            {
                DetachSelectorHandlers();
                pendingStep = 0;
            }
            if (onAc)
            {
                modeCombo.Top = canvasPanel.Top + ࢪ.Top;
                modeCombo.Left = canvasPanel.Left + ࢪ.Left;
            }
            else
            {
                modeCombo.Top = canvasPanel.Top + ࢡ.Top;
                modeCombo.Left = canvasPanel.Left + ࢡ.Left;
            }
            // Raises the combo slightly so it sits over the label's text rather than below it. The
            // label's own position is offset by its container's position to get where the combo
            // goes.
            modeCombo.Top -= 4;
            modeCombo.Width = 45;
            modeCombo.Items.Clear();
            int selectedIndex = 0;
            // The items run from 1 up to upperLimit minus ن inclusive. Item i therefore sits at
            // index i - 1.
            int lastValue = upperLimit - ن;
            for (int value = 1; value <= lastValue; value++)
            {
                modeCombo.Items.Add(value);
                // The last matching value wins. If the current minimum is outside the listed
                // range, the first item stays selected.
                if (value == currentValue)
                {
                    selectedIndex = value - 1;
                }
            }
            // The selection is set before AttachSelectorHandlers subscribes SelectedIndexChanged,
            // so preselecting the current value does not trigger ApplyPendingCommand.
            modeCombo.SelectedIndex = selectedIndex;
            // This code tells the rest of the form which setting the open picker edits. Codes 3
            // and 13 stand for the AC and DC minimum.
            if (onAc)
            {
                pendingStep = 3;
            }
            else
            {
                pendingStep = 13;
            }
            AttachSelectorHandlers();
        }
        private void OnCaptureStartClick(object sender, EventArgs e)
        {
            RefreshCaptureOptions(true);
        }
        private void OnCaptureStopClick(object sender, EventArgs e)
        {
            RefreshCaptureOptions(false);
        }
        /// <summary>
        /// Mirror of RefreshSampleList for MaxFrequency or DcMaxFrequency. The choices start at the
        /// current minimum plus ن and end at 100, so the maximum cannot be set at or below the
        /// minimum.
        /// </summary>
        private void RefreshCaptureOptions(bool onAc)
        {
            byte currentValue;
            byte lowerLimit;
            if (onAc)
            {
                currentValue = CpuPowerController.MaxFrequency;
                lowerLimit = CpuPowerController.MinFrequency;
            }
            else
            {
                currentValue = CpuPowerController.DcMaxFrequency;
                lowerLimit = CpuPowerController.DcMinFrequency;
            }
            if (pendingStep != 0)
            {
                DetachSelectorHandlers();
                pendingStep = 0;
            }
            if (onAc)
            {
                modeCombo.Top = canvasPanel.Top + ࢩ.Top;
                modeCombo.Left = canvasPanel.Left + ࢩ.Left;
            }
            else
            {
                modeCombo.Top = canvasPanel.Top + ࢠ.Top;
                modeCombo.Left = canvasPanel.Left + ࢠ.Left;
            }
            modeCombo.Top -= 4;
            modeCombo.Width = 45;
            modeCombo.Items.Clear();
            int selectedIndex = 0;
            // Items start at firstValue, so the index is the value minus firstValue. For example,
            // if firstValue is 30 and the current maximum is 75, index 45 is selected.
            int firstValue = lowerLimit + ن;
            for (int value = firstValue; value <= 100; value++)
            {
                modeCombo.Items.Add(value);
                if (value == currentValue)
                {
                    selectedIndex = value - firstValue;
                }
            }
            modeCombo.SelectedIndex = selectedIndex;
            if (onAc)
            {
                pendingStep = 4;
            }
            else
            {
                pendingStep = 14;
            }
            AttachSelectorHandlers();
        }
        private void OnFilterAllClick(object sender, EventArgs e)
        {
            ApplyFilterMode(0);
        }
        private void OnFilterOneClick(object sender, EventArgs e)
        {
            ApplyFilterMode(1);
        }
        private void OnFilterTwoClick(object sender, EventArgs e)
        {
            ApplyFilterMode(2);
        }
        private void OnFilterThreeClick(object sender, EventArgs e)
        {
            ApplyFilterMode(3);
        }
        /// <summary>
        /// Opens a picker for one of four step counts. Mode 0 is AcSpeedUpSteps, 1 is
        /// AcSlowDownSteps, 2 is DcSpeedUpSteps, and any other value takes the default branch,
        /// DcSlowDownSteps.
        /// </summary>
        private void ApplyFilterMode(int mode)
        {
            if (pendingStep != 0)
            {
                DetachSelectorHandlers();
                pendingStep = 0;
            }
            switch (mode)
            {
                case 0:
                    modeCombo.Top = canvasPanel.Top + LongLabel.Top;
                    modeCombo.Left = canvasPanel.Left + LongLabel.Left;
                    break;
                case 1:
                    modeCombo.Top = canvasPanel.Top + StartLabel.Top;
                    modeCombo.Left = canvasPanel.Left + StartLabel.Left;
                    break;
                case 2:
                    modeCombo.Top = canvasPanel.Top + MediumLabel.Top;
                    modeCombo.Left = canvasPanel.Left + MediumLabel.Left;
                    break;
                default:
                    modeCombo.Top = canvasPanel.Top + ShortLabel.Top;
                    modeCombo.Left = canvasPanel.Left + ShortLabel.Left;
                    break;
            }
            modeCombo.Top -= 4;
            modeCombo.Width = 60;
            modeCombo.Items.Clear();
            // Adds 41 entries, each a step count times DelayTimer.Interval. With an interval of
            // 250 the list reads 0, 250, …, 10000, so an entry's index equals its step count.
            for (int step = 0; step <= 40; step++)
            {
                modeCombo.Items.Add(step * DelayTimer.Interval);
            }
            // Because index equals step count, the stored step count is used directly as
            // SelectedIndex. Codes 5, 6, 15 and 16 mark which of the four counts is open.
            switch (mode)
            {
                case 0:
                    modeCombo.SelectedIndex = (int)CpuPowerController.AcSpeedUpSteps;
                    pendingStep = 5;
                    break;
                case 1:
                    modeCombo.SelectedIndex = (int)CpuPowerController.AcSlowDownSteps;
                    pendingStep = 6;
                    break;
                case 2:
                    modeCombo.SelectedIndex = (int)CpuPowerController.DcSpeedUpSteps;
                    pendingStep = 15;
                    break;
                default:
                    modeCombo.SelectedIndex = (int)CpuPowerController.DcSlowDownSteps;
                    pendingStep = 16;
                    break;
            }
            AttachSelectorHandlers();
        }
        private void OnAcModulationClick(object sender, EventArgs e)
        {
            ShowModulationPicker(true);
        }
        private void OnDcModulationClick(object sender, EventArgs e)
        {
            ShowModulationPicker(false);
        }
        /// <summary>
        /// Opens a picker for PerfStateHelper.AcModulation or DcModulation. This combo is
        /// positioned relative to pageGroup, not canvasPanel.
        /// </summary>
        private void ShowModulationPicker(bool onAc)
        {
            if (pendingStep != 0)
            {
                DetachSelectorHandlers();
                pendingStep = 0;
            }
            if (onAc)
            {
                modeCombo.Top = pageGroup.Top + AcThrottleLabel.Top;
                modeCombo.Left = pageGroup.Left + AcThrottleLabel.Left;
            }
            else
            {
                modeCombo.Top = pageGroup.Top + DcThrottleLabel.Top;
                modeCombo.Left = pageGroup.Left + DcThrottleLabel.Left;
            }
            modeCombo.Top -= 4;
            modeCombo.Left -= 4;
            modeCombo.Width = 60;
            modeCombo.Items.Clear();
            // Lists eight levels in 12.5 percent steps, from "100%" down to "12.5%".
            float percent = 100f;
            for (int i = 0; i < 8; i++)
            {
                modeCombo.Items.Add(percent + "%");
                percent -= 12.5f;
            }
            // Steps the ratio down from 1 by 0.125 until it is no longer above the stored
            // modulation, counting the steps as the index. For example, 0.8 gives 1, then 0.875,
            // then 0.75, which selects index 2, "75%". A value between two levels selects the next
            // level below it.
            int selectedIndex = 0;
            float ratio = 1f;
            if (onAc)
            {
                while (ratio > PerfStateHelper.AcModulation)
                {
                    ratio -= 0.125f;
                    selectedIndex++;
                }
                modeCombo.SelectedIndex = selectedIndex;
                pendingStep = 100;
            }
            else
            {
                while (ratio > PerfStateHelper.DcModulation)
                {
                    ratio -= 0.125f;
                    selectedIndex++;
                }
                modeCombo.SelectedIndex = selectedIndex;
                pendingStep = 101;
            }
            AttachSelectorHandlers();
        }
        private void OnTrackZeroClick(object sender, EventArgs e)
        {
            ApplyTrackSelection(0);
        }
        private void OnTrackOneClick(object sender, EventArgs e)
        {
            ApplyTrackSelection(1);
        }
        private void OnTrackTwoClick(object sender, EventArgs e)
        {
            ApplyTrackSelection(2);
        }
        private void OnTrackThreeClick(object sender, EventArgs e)
        {
            ApplyTrackSelection(3);
        }
        /// <summary>
        /// Opens one of four level pickers placed relative to ࢳ. The current level and the list of
        /// choices come from ProfileLoader.BrightnessControl when IsAvailable is true; otherwise
        /// they come from CpuDriver's LoadLevel fields and SensorBuffer. Codes 150 to 153 send the
        /// combo to tab page 5.
        /// </summary>
        private void ApplyTrackSelection(byte track)
        {
            if (pendingStep != 0)
            {
                DetachSelectorHandlers();
                pendingStep = 0;
            }
            // Stays 0 if the track is not 0 to 3. In that case pendingStep also stays 0 and the
            // combo is not moved.
            int currentLevel = 0;
            switch (track)
            {
                case 0:
                    modeCombo.Top = ࢳ.Top + AcLabel.Top;
                    modeCombo.Left = ࢳ.Left + AcLabel.Left;
                    if (ProfileLoader.BrightnessControl.IsAvailable)
                    {
                        currentLevel = ProfileLoader.BrightnessControl.AcLevel;
                    }
                    else
                    {
                        currentLevel = CpuDriver.LoadLevelHigh;
                    }
                    pendingStep = 150;
                    break;
                case 1:
                    modeCombo.Top = ࢳ.Top + BrightnessFullLabel.Top;
                    modeCombo.Left = ࢳ.Left + BrightnessFullLabel.Left;
                    if (ProfileLoader.BrightnessControl.IsAvailable)
                    {
                        currentLevel = ProfileLoader.BrightnessControl.BatteryLevel;
                    }
                    else
                    {
                        currentLevel = CpuDriver.LoadLevelFull;
                    }
                    pendingStep = 151;
                    break;
                case 2:
                    modeCombo.Top = ࢳ.Top + BrightnessHalfLabel.Top;
                    modeCombo.Left = ࢳ.Left + BrightnessHalfLabel.Left;
                    if (ProfileLoader.BrightnessControl.IsAvailable)
                    {
                        currentLevel = ProfileLoader.BrightnessControl.DimLevel;
                    }
                    else
                    {
                        currentLevel = CpuDriver.LoadLevelMid;
                    }
                    pendingStep = 152;
                    break;
                case 3:
                    modeCombo.Top = ࢳ.Top + BrightnessDcLabel.Top;
                    modeCombo.Left = ࢳ.Left + BrightnessDcLabel.Left;
                    if (ProfileLoader.BrightnessControl.IsAvailable)
                    {
                        currentLevel = ProfileLoader.BrightnessControl.BrightLevel;
                    }
                    else
                    {
                        currentLevel = CpuDriver.LoadLevelIdle;
                    }
                    pendingStep = 153;
                    break;
            }
            modeCombo.Top -= 4;
            modeCombo.Left -= 4;
            modeCombo.Width = 60;
            modeCombo.Items.Clear();
            int selectedIndex = 0;
            // The selection is found by matching the raw stored level against the table entries,
            // not against the displayed text. The last matching entry wins, and if nothing matches
            // the first item stays selected.
            if (ProfileLoader.BrightnessControl.IsAvailable)
            {
                for (int level = 0; level < ProfileLoader.BrightnessControl.LevelCount; level++)
                {
                    modeCombo.Items.Add(ProfileLoader.BrightnessControl.FormatLevelPercent(level));
                    if (currentLevel == ProfileLoader.BrightnessControl.LevelTable[level])
                    {
                        selectedIndex = level;
                    }
                }
            }
            else
            {
                // This fallback list has SensorBufferSize entries, each shown through
                // FormatLoadPercent.
                for (int index = 0; index < CpuDriver.SensorBufferSize; index++)
                {
                    modeCombo.Items.Add(CpuDriver.FormatLoadPercent(CpuDriver.SensorBuffer[index]));
                    if (currentLevel == CpuDriver.SensorBuffer[index])
                    {
                        selectedIndex = index;
                    }
                }
            }
            modeCombo.SelectedIndex = selectedIndex;
            AttachSelectorHandlers();
        }
        /// <summary>
        /// Sets the look of modeCombo. DropDown style lets the user type into the box as well as
        /// choose from the list.
        /// </summary>
        private void ConfigureSelectorAppearance()
        {
            modeCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            modeCombo.Font = new System.Drawing.Font("Verdana", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            modeCombo.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(128)))), ((int)(((byte)(255)))));
        }
        /// <summary>
        /// Must run after pendingStep is set, because pendingStep decides whether the combo is
        /// added to tab page 5 (codes 150 to 153) or tab page 1 (every other code).
        /// </summary>
        private void AttachSelectorHandlers()
        {
            if (pendingStep >= 150 && pendingStep <= 153)
            {
                MainTabs.TabPages[5].Controls.Add(modeCombo);
            }
            else
            {
                MainTabs.TabPages[1].Controls.Add(modeCombo);
            }
            modeCombo.BringToFront();
            // Focus is given to the combo so that its LostFocus event can later close the picker.
            modeCombo.Focus();
            // A click on any of these surrounding containers counts as leaving the picker and
            // calls CancelPendingCommand.
            brandPicture.Click += CancelPendingCommand;
            ThrottleGroupBox.Click += CancelPendingCommand;
            pageGroup.Click += CancelPendingCommand;
            contentPanel.Click += CancelPendingCommand;
            canvasPanel.Click += CancelPendingCommand;
            powerPlanPanel.Click += CancelPendingCommand;
            powerPlanStateGroup.Click += CancelPendingCommand;
            ࡼ.Click += CancelPendingCommand;
            ࢳ.Click += CancelPendingCommand;
            ݣ.Click += CancelPendingCommand;
            topPanel.Click += CancelPendingCommand;
            sidePanel.Click += CancelPendingCommand;
            modeCombo.LostFocus += CancelPendingCommand;
            // Subscribed last, after SelectedIndex is already set, so only a selection made by the
            // user reaches ApplyPendingCommand.
            modeCombo.SelectedIndexChanged += ApplyPendingCommand;
        }
        /// <summary>
        /// Unsubscribes the picker's handlers and removes modeCombo from its tab page. Callers must
        /// run this while pendingStep still holds the open picker's code, because that code picks
        /// the tab page to remove the combo from.
        /// </summary>
        private void DetachSelectorHandlers()
        {
            brandPicture.Click -= CancelPendingCommand;
            ThrottleGroupBox.Click -= CancelPendingCommand;
            pageGroup.Click -= CancelPendingCommand;
            ࢳ.Click -= CancelPendingCommand;
            ݣ.Click -= CancelPendingCommand;
            topPanel.Click -= CancelPendingCommand;
            sidePanel.Click -= CancelPendingCommand;
            modeCombo.LostFocus -= CancelPendingCommand;
            modeCombo.SelectedIndexChanged -= ApplyPendingCommand;
            // Uses the same 150 to 153 range as AttachSelectorHandlers, so the combo is removed
            // from the same tab page it was added to.
            if (pendingStep >= 150 && pendingStep <= 153)
            {
                MainTabs.TabPages[5].Controls.Remove(modeCombo);
            }
            else
            {
                MainTabs.TabPages[1].Controls.Remove(modeCombo);
            }
        }
    }
}
