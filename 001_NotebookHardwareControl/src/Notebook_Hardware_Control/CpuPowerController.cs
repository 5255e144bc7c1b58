/*
 * Builds two parallel tables for the detected CPU: CodeTable holds multiplier values, and
 * StepTable holds matching levels bounded by CpuControl.MinVoltage and MaxVoltage. It then uses
 * them to pin the form's per-state controls and to write the AC and DC tooltips.
 * RefreshControlStates picks a fixed table by CpuControl.Family and MaxMultiplier, or falls back
 * to evenly spaced codes with linearly interpolated levels. The tooltip and lookup methods read
 * the tables it fills. The tooltip methods pick codes between each power source's thresholds, look
 * up levels through the enabled CpuControl states, and spread percent boundaries across them.
 * CheckAcSwitch and ApplyPendingChange share ChangePending and ShouldSwitch, and are meant to be
 * called in that order.
 */
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    internal class CpuPowerController
    {
        public const byte MaxPercent = 40;

        /// <summary>
        /// Multiplier values in ascending order, from the family tables or BuildLinearCodes. Every
        /// table built here has at most eight entries, one per state control on the form.
        /// </summary>
        public static byte[] CodeTable;
        /// <summary>
        /// Levels parallel to CodeTable, index for index. LockState uses each level directly as an
        /// item index in a voltage combo box.
        /// </summary>
        public static byte[] StepTable;
        /// <summary>
        /// Per-source arrays rebuilt by the tooltip methods. The array holding codes and the array
        /// holding percent boundaries are passed to BuildStepTooltip, which overwrites the percent
        /// array in place. On DC, DcPercentTable holds the codes and DcFrequencyTable the percents.
        /// </summary>
        public static byte[] AcFrequencyTable;
        public static byte[] AcOutputTable;
        public static byte[] AcPercentTable;
        public static byte[] DcPercentTable;
        public static byte[] DcOutputTable;
        public static byte[] DcFrequencyTable;

        /// <summary>
        /// Cleared by ApplyPendingChange once a switch is carried out, which makes later
        /// CheckAcSwitch calls return false until it is set again.
        /// </summary>
        public static bool ChangePending = false;
        /// <summary>
        /// Result of the latest CheckAcSwitch call, read by ApplyPendingChange.
        /// </summary>
        public static bool ShouldSwitch = false;
        /// <summary>
        /// When set, each tooltip shows just the two threshold codes instead of every code between
        /// them.
        /// </summary>
        public static bool IsInitialized = false;
        /// <summary>
        /// Compared directly with CodeTable entries, so these thresholds are multiplier codes, not
        /// percents.
        /// </summary>
        public static byte AcLowThreshold = 0;
        public static byte AcHighThreshold = 0;
        /// <summary>
        /// Used as the lowest and highest percent boundaries of the AC tooltip rows, not as codes.
        /// </summary>
        public static byte MinFrequency = 0;
        public static byte MaxFrequency = 0;
        /// <summary>
        /// Multiplied by form.DelayTimer.Interval to show the speed-up and slow-down delays in
        /// milliseconds.
        /// </summary>
        public static byte AcSpeedUpSteps = 0;
        public static byte AcSlowDownSteps = 0;
        public static string AcTooltipText = "";
        /// <summary>
        /// DC counterparts of the AC fields above, used the same way by UpdateDcTooltip.
        /// </summary>
        public static byte DcLowThreshold = 0;
        public static byte DcHighThreshold = 0;
        public static byte DcMinFrequency = 0;
        public static byte DcMaxFrequency = 0;
        public static byte DcSpeedUpSteps = 0;
        public static byte DcSlowDownSteps = 0;
        public static string DcTooltipText = "";

        /// <summary>
        /// A switch is due only while a change is pending and the policy for the current power
        /// source equals 3. BatteryMonitor.OnAcPower selects whether the AC or the DC policy
        /// value is checked.
        /// </summary>
        public static bool CheckAcSwitch()
        {
            // Reset first so that a true left from an earlier call cannot carry over when nothing
            // is pending.
            ShouldSwitch = false;
            if (ChangePending)
            {
                if (BatteryMonitor.OnAcPower)
                {
                    if (PowerPolicy.AcPolicyValue == 3)
                        ShouldSwitch = true;
                }
                else if (PowerPolicy.DcPolicyValue == 3)
                {
                    ShouldSwitch = true;
                }
            }
            return ShouldSwitch;
        }

        /// <summary>
        /// Loads the code and level tables for the detected family. Then, for each state whose box
        /// is unchecked, it copies the table entry into CpuControl and locks that state's controls.
        /// CoreDuo and Core2 share one loader; an unlisted family gets evenly spaced codes and
        /// interpolated levels.
        /// </summary>
        public static void RefreshControlStates(MainForm form)
        {
            switch (CpuControl.Family)
            {
                case CpuControl.CpuFamily.Banias:
                    LoadFamily1Tables();
                    break;
                case CpuControl.CpuFamily.Dothan:
                    LoadFamily2Tables();
                    break;
                case CpuControl.CpuFamily.Sonoma:
                    LoadFamily3Tables();
                    break;
                case CpuControl.CpuFamily.CoreDuo:
                case CpuControl.CpuFamily.Core2:
                    LoadFamily4Tables();
                    break;
                case CpuControl.CpuFamily.Pentium4:
                    LoadFamily6Tables();
                    break;
                case CpuControl.CpuFamily.MobilePentium4:
                    LoadFamily7Tables();
                    break;
                default:
                    BuildLinearCodes();
                    InterpolateSteps();
                    break;
            }

            // Indices past 7 have no control set and fall through the switch. The tables built
            // above stop at eight entries, so each index reached here has one.
            for (int i = 0; i < CodeTable.Length; i++)
            {
                switch (i)
                {
                    case 0:
                        LockState(i, form.Core0Enabled, form.Core0Multiplier, form.Core0Voltage);
                        break;
                    case 1:
                        LockState(i, form.Core1Enabled, form.Core1Multiplier, form.Core1Voltage);
                        break;
                    case 2:
                        LockState(i, form.Core2Enabled, form.Core2Multiplier, form.Core2Voltage);
                        break;
                    case 3:
                        LockState(i, form.Core3Enabled, form.Core3Multiplier, form.Core3Voltage);
                        break;
                    case 4:
                        LockState(i, form.Core4Enabled, form.Core4Multiplier, form.Core4Voltage);
                        break;
                    case 5:
                        LockState(i, form.Core5Enabled, form.Core5Multiplier, form.Core5Voltage);
                        break;
                    case 6:
                        LockState(i, form.Core6Enabled, form.Core6Multiplier, form.Core6Voltage);
                        break;
                    case 7:
                        LockState(i, form.Core7Enabled, form.Core7Multiplier, form.Core7Voltage);
                        break;
                }
            }
        }

        /// <summary>
        /// Only a fully unchecked box pins its state. Checked or indeterminate boxes leave the
        /// state and its combo boxes as they are.
        /// </summary>
        private static void LockState(int index, CheckBox enabledBox, ComboBox multiplierBox, ComboBox voltageBox)
        {
            if (enabledBox.CheckState != CheckState.Unchecked)
                return;
            // The state takes its level and its code from the same table index, which keeps
            // StateLevels and StateValues paired for FindStateLevel.
            CpuControl.StateLevels[index] = StepTable[index];
            CpuControl.StateValues[index] = CodeTable[index];
            // The multiplier list is indexed from MinMultiplier, so a code of 8 with MinMultiplier 6
            // selects item 2. The code must not be below MinMultiplier, or the index would be
            // negative.
            multiplierBox.SelectedIndex = CodeTable[index] - CpuControl.MinMultiplier;
            // The voltage box is indexed directly by the level value, not by an offset.
            voltageBox.SelectedIndex = StepTable[index];
            // Disabling both boxes keeps the user from choosing a value other than the table entry
            // just written into CpuControl.
            multiplierBox.Enabled = false;
            voltageBox.Enabled = false;
        }

        /// <summary>
        /// Stores the given codes as CodeTable, plus a zeroed StepTable of the same length that
        /// InterpolateSteps then fills. Used by the loaders that list codes but no levels.
        /// </summary>
        private static void SetCodes(params byte[] codes)
        {
            CodeTable = codes;
            StepTable = new byte[codes.Length];
        }

        /// <summary>
        /// Picks a fixed code list and level list by MaxMultiplier, and for 15 to 21 also by
        /// MaxVoltage. Fixed levels are kept only if all of them lie within CpuControl's voltage
        /// bounds. Otherwise the codes stay and InterpolateSteps recomputes the levels.
        /// </summary>
        private static void LoadFamily2Tables()
        {
            switch (CpuControl.MaxMultiplier)
            {
                case 10:
                    CodeTable = new byte[] { 6, 8, 9, 10 };
                    StepTable = new byte[] { 7, 11, 13, 15 };
                    break;
                case 11:
                    CodeTable = new byte[] { 6, 8, 9, 10, 11 };
                    StepTable = new byte[] { 7, 11, 12, 14, 15 };
                    break;
                case 14:
                    CodeTable = new byte[] { 6, 8, 9, 10, 11, 12, 13, 14 };
                    StepTable = new byte[] { 18, 20, 21, 22, 23, 25, 26, 26 };
                    break;
                case 15:
                    CodeTable = new byte[] { 6, 8, 10, 12, 15 };
                    // Levels end at the matching MaxVoltage. An unlisted MaxVoltage takes the
                    // default list, and the range check at the end then decides whether that list
                    // is kept.
                    switch (CpuControl.MaxVoltage)
                    {
                        case 36:
                            StepTable = new byte[] { 18, 22, 26, 30, 36 };
                            break;
                        case 38:
                            StepTable = new byte[] { 18, 23, 27, 32, 38 };
                            break;
                        case 39:
                            StepTable = new byte[] { 18, 23, 28, 32, 39 };
                            break;
                        default:
                            StepTable = new byte[] { 18, 23, 28, 33, 40 };
                            break;
                    }
                    break;
                case 16:
                    CodeTable = new byte[] { 6, 8, 10, 12, 14, 16 };
                    switch (CpuControl.MaxVoltage)
                    {
                        case 36:
                            StepTable = new byte[] { 18, 22, 26, 29, 33, 36 };
                            break;
                        case 38:
                            StepTable = new byte[] { 18, 22, 26, 30, 34, 38 };
                            break;
                        case 39:
                            StepTable = new byte[] { 18, 23, 27, 31, 35, 39 };
                            break;
                        default:
                            StepTable = new byte[] { 18, 23, 27, 32, 36, 40 };
                            break;
                    }
                    break;
                case 17:
                    CodeTable = new byte[] { 6, 8, 10, 12, 14, 17 };
                    switch (CpuControl.MaxVoltage)
                    {
                        case 36:
                            StepTable = new byte[] { 18, 22, 25, 28, 32, 36 };
                            break;
                        case 38:
                            StepTable = new byte[] { 18, 22, 26, 29, 33, 38 };
                            break;
                        case 39:
                            StepTable = new byte[] { 18, 22, 26, 30, 34, 39 };
                            break;
                        default:
                            StepTable = new byte[] { 18, 22, 26, 30, 34, 40 };
                            break;
                    }
                    break;
                case 18:
                    CodeTable = new byte[] { 6, 8, 10, 12, 14, 16, 18 };
                    switch (CpuControl.MaxVoltage)
                    {
                        case 36:
                            StepTable = new byte[] { 18, 21, 24, 27, 30, 33, 36 };
                            break;
                        case 38:
                            StepTable = new byte[] { 18, 22, 25, 28, 32, 35, 38 };
                            break;
                        case 39:
                            StepTable = new byte[] { 18, 22, 25, 29, 32, 36, 39 };
                            break;
                        default:
                            StepTable = new byte[] { 18, 22, 26, 29, 33, 37, 40 };
                            break;
                    }
                    break;
                case 20:
                    CodeTable = new byte[] { 6, 8, 10, 12, 14, 16, 18, 20 };
                    switch (CpuControl.MaxVoltage)
                    {
                        case 36:
                            StepTable = new byte[] { 18, 21, 24, 26, 29, 31, 34, 36 };
                            break;
                        case 38:
                            StepTable = new byte[] { 18, 21, 24, 27, 30, 33, 36, 38 };
                            break;
                        case 39:
                            StepTable = new byte[] { 18, 21, 24, 27, 30, 33, 36, 39 };
                            break;
                        default:
                            StepTable = new byte[] { 18, 22, 25, 28, 31, 34, 37, 40 };
                            break;
                    }
                    break;
                case 21:
                    CodeTable = new byte[] { 6, 8, 10, 12, 14, 16, 18, 21 };
                    switch (CpuControl.MaxVoltage)
                    {
                        case 38:
                            StepTable = new byte[] { 18, 21, 24, 26, 29, 32, 34, 38 };
                            break;
                        case 39:
                            StepTable = new byte[] { 18, 21, 24, 27, 30, 32, 35, 39 };
                            break;
                        case 41:
                            StepTable = new byte[] { 18, 22, 25, 28, 31, 34, 37, 41 };
                            break;
                        default:
                            StepTable = new byte[] { 18, 21, 24, 27, 30, 33, 36, 40 };
                            break;
                    }
                    break;
                default:
                    BuildLinearCodes();
                    InterpolateSteps();
                    // Returning here skips the range check, since the interpolated levels are
                    // already derived from the voltage bounds.
                    return;
            }
            // For example, MaxMultiplier 15 with MaxVoltage 37 takes the default list. Its last
            // level, 40, exceeds 37, so the levels are interpolated over the same codes.
            if (!StepsWithinRange())
                InterpolateSteps();
        }

        /// <summary>
        /// Same pattern as LoadFamily2Tables, keyed on MaxMultiplier. For 11 and 13, MaxVoltage
        /// chooses between two lists, and any MaxVoltage other than the one tested takes the second
        /// branch.
        /// </summary>
        private static void LoadFamily1Tables()
        {
            switch (CpuControl.MaxMultiplier)
            {
                case 9:
                    CodeTable = new byte[] { 6, 8, 9 };
                    StepTable = new byte[] { 9, 18, 19 };
                    break;
                case 10:
                    CodeTable = new byte[] { 6, 8, 9, 10 };
                    StepTable = new byte[] { 9, 17, 18, 19 };
                    break;
                case 11:
                    CodeTable = new byte[] { 6, 8, 9, 10, 11 };
                    if (CpuControl.MaxVoltage == 19)
                        StepTable = new byte[] { 9, 16, 17, 18, 19 };
                    else
                        StepTable = new byte[] { 16, 20, 25, 29, 30 };
                    break;
                case 12:
                    CodeTable = new byte[] { 6, 8, 9, 10, 11, 12 };
                    StepTable = new byte[] { 16, 19, 20, 25, 29, 30 };
                    break;
                case 13:
                    if (CpuControl.MaxVoltage == 30)
                    {
                        CodeTable = new byte[] { 6, 8, 9, 10, 11, 12, 13 };
                        StepTable = new byte[] { 16, 18, 19, 20, 25, 29, 30 };
                    }
                    else
                    {
                        CodeTable = new byte[] { 6, 8, 10, 12, 13 };
                        StepTable = new byte[] { 16, 35, 37, 41, 43 };
                    }
                    break;
                case 14:
                    CodeTable = new byte[] { 6, 8, 10, 12, 14 };
                    StepTable = new byte[] { 16, 30, 38, 46, 49 };
                    break;
                case 15:
                    CodeTable = new byte[] { 6, 8, 10, 12, 14, 15 };
                    StepTable = new byte[] { 16, 26, 33, 41, 47, 49 };
                    break;
                case 16:
                    CodeTable = new byte[] { 6, 8, 10, 12, 14, 16 };
                    StepTable = new byte[] { 16, 21, 29, 36, 45, 49 };
                    break;
                case 17:
                    CodeTable = new byte[] { 6, 8, 10, 12, 14, 17 };
                    StepTable = new byte[] { 16, 19, 26, 33, 38, 49 };
                    break;
                default:
                    BuildLinearCodes();
                    InterpolateSteps();
                    return;
            }
            if (!StepsWithinRange())
                InterpolateSteps();
        }

        /// <summary>
        /// Returns false at the first level above MaxVoltage or below MinVoltage; an empty table
        /// passes.
        /// </summary>
        private static bool StepsWithinRange()
        {
            for (int i = 0; i < StepTable.Length; i++)
            {
                if (StepTable[i] > CpuControl.MaxVoltage)
                    return false;
                if (StepTable[i] < CpuControl.MinVoltage)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Only the code list comes from the switch here: a BusClock other than 100 takes one set
        /// of lists and 100 the other. Levels always come from InterpolateSteps.
        /// </summary>
        private static void LoadFamily3Tables()
        {
            if (CpuControl.BusClock != 100u)
            {
                switch (CpuControl.MaxMultiplier)
                {
                    case 12:
                        SetCodes(6, 8, 9, 10, 11, 12);
                        break;
                    case 13:
                        SetCodes(6, 8, 9, 10, 11, 12, 13);
                        break;
                    case 14:
                        SetCodes(6, 8, 9, 10, 11, 12, 13, 14);
                        break;
                    case 15:
                        SetCodes(6, 8, 9, 10, 11, 12, 14, 15);
                        break;
                    case 16:
                        SetCodes(6, 8, 9, 10, 11, 12, 14, 16);
                        break;
                    case 17:
                        SetCodes(6, 8, 9, 10, 11, 13, 15, 17);
                        break;
                    default:
                        BuildLinearCodes();
                        break;
                }
            }
            else
            {
                switch (CpuControl.MaxMultiplier)
                {
                    case 10:
                        SetCodes(6, 8, 9, 10);
                        break;
                    case 11:
                        SetCodes(6, 8, 9, 10, 11);
                        break;
                    case 12:
                        SetCodes(6, 8, 9, 10, 11, 12);
                        break;
                    case 14:
                        SetCodes(6, 8, 10, 12, 14);
                        break;
                    case 15:
                        SetCodes(6, 8, 10, 12, 15);
                        break;
                    case 16:
                        SetCodes(6, 8, 10, 12, 14, 16);
                        break;
                    default:
                        BuildLinearCodes();
                        break;
                }
            }
            InterpolateSteps();
        }

        /// <summary>
        /// Codes run up by one from 6, except in the 14 list, which skips 13. Levels are always
        /// interpolated.
        /// </summary>
        private static void LoadFamily4Tables()
        {
            switch (CpuControl.MaxMultiplier)
            {
                case 8:
                    SetCodes(6, 7, 8);
                    break;
                case 9:
                    SetCodes(6, 7, 8, 9);
                    break;
                case 10:
                    SetCodes(6, 7, 8, 9, 10);
                    break;
                case 11:
                    SetCodes(6, 7, 8, 9, 10, 11);
                    break;
                case 12:
                    SetCodes(6, 7, 8, 9, 10, 11, 12);
                    break;
                case 13:
                    SetCodes(6, 7, 8, 9, 10, 11, 12, 13);
                    break;
                case 14:
                    SetCodes(6, 7, 8, 9, 10, 11, 12, 14);
                    break;
                default:
                    BuildLinearCodes();
                    break;
            }
            InterpolateSteps();
        }

        /// <summary>
        /// Code lists start at 14 and widen their gaps toward MaxMultiplier so that each holds
        /// eight entries. Levels are always interpolated.
        /// </summary>
        private static void LoadFamily6Tables()
        {
            switch (CpuControl.MaxMultiplier)
            {
                case 21:
                    SetCodes(14, 15, 16, 17, 18, 19, 20, 21);
                    break;
                case 23:
                    SetCodes(14, 15, 16, 17, 18, 20, 22, 23);
                    break;
                case 24:
                    SetCodes(14, 15, 16, 17, 18, 20, 22, 24);
                    break;
                case 25:
                    SetCodes(14, 15, 16, 18, 20, 22, 24, 25);
                    break;
                case 26:
                    SetCodes(14, 15, 16, 18, 20, 22, 24, 26);
                    break;
                default:
                    BuildLinearCodes();
                    break;
            }
            InterpolateSteps();
        }

        /// <summary>
        /// Code lists start at 12 and hold seven or eight entries. Levels are always interpolated.
        /// </summary>
        private static void LoadFamily7Tables()
        {
            switch (CpuControl.MaxMultiplier)
            {
                case 18:
                    SetCodes(12, 13, 14, 15, 16, 17, 18);
                    break;
                case 20:
                    SetCodes(12, 13, 14, 15, 16, 17, 18, 20);
                    break;
                case 21:
                    SetCodes(12, 13, 14, 15, 16, 18, 20, 21);
                    break;
                case 23:
                    SetCodes(12, 13, 14, 16, 18, 20, 22, 23);
                    break;
                case 24:
                    SetCodes(12, 13, 14, 16, 18, 20, 22, 24);
                    break;
                default:
                    BuildLinearCodes();
                    break;
            }
            InterpolateSteps();
        }

        /// <summary>
        /// Builds codes from MinMultiplier to MaxMultiplier along with a fresh zeroed StepTable. A
        /// span of 1 to 7 gives one entry per multiplier, and a wider span gives eight evenly
        /// spaced entries. When MaxMultiplier does not exceed MinMultiplier, it gives a single
        /// MinMultiplier entry.
        /// </summary>
        private static void BuildLinearCodes()
        {
            int span = CpuControl.MaxMultiplier - CpuControl.MinMultiplier;
            if (span > 7)
            {
                CodeTable = new byte[8];
                StepTable = new byte[8];
                CodeTable[0] = CpuControl.MinMultiplier;
                CodeTable[7] = CpuControl.MaxMultiplier;
                // Middle codes are Min plus i sevenths of the span, rounded half up by
                // RoundToByte. For Min 6 and Max 16 the step is about 1.43, giving 6, 7, 9, 10,
                // 12, 13, 15, 16.
                float step = span;
                step /= 7f;
                float current = CodeTable[0];
                for (int i = 1; i < 7; i++)
                {
                    current += step;
                    CodeTable[i] = RoundToByte(current);
                }
                return;
            }
            if (span <= 0)
            {
                CodeTable = new byte[1];
                StepTable = new byte[1];
                CodeTable[0] = CpuControl.MinMultiplier;
                return;
            }
            CodeTable = new byte[span + 1];
            StepTable = new byte[span + 1];
            CodeTable[0] = CpuControl.MinMultiplier;
            CodeTable[span] = CpuControl.MaxMultiplier;
            // For Min 6 and Max 9 this yields 6, 7, 8, 9.
            for (int i = 1; i < span; i++)
                CodeTable[i] = (byte)(CodeTable[0] + i);
        }

        /// <summary>
        /// Fills StepTable by linear interpolation, from MinVoltage at the first entry to
        /// MaxVoltage at the last, working in hundredths so it can round half up without floats. It
        /// walks every multiplier upward from MinMultiplier + 1, adding one step each time, and
        /// writes a level only when that multiplier equals the next middle code. Middle codes must
        /// therefore be ascending and lie strictly between MinMultiplier and MaxMultiplier.
        /// </summary>
        private static void InterpolateSteps()
        {
            int last = CodeTable.Length - 1;
            StepTable[0] = CpuControl.MinVoltage;
            // With a single entry, last is 0, so this MaxVoltage write replaces the MinVoltage
            // just written.
            StepTable[last] = CpuControl.MaxVoltage;
            uint span = (uint)CpuControl.MaxMultiplier - (uint)CpuControl.MinMultiplier;
            // Equal multipliers keep only the two end writes, and this return also avoids dividing
            // by zero below.
            if (span == 0u)
                return;
            uint range = (uint)CpuControl.MaxVoltage - (uint)CpuControl.MinVoltage;
            range *= 100u;
            // Integer division drops any remainder below one hundredth. For example, voltages 18
            // to 40 over multipliers 6 to 16 give a range of 2200 and a step of 220.
            uint step = range / span;
            uint value = CpuControl.MinVoltage * 100u;
            int index = 1;
            for (int multiplier = 1; multiplier < span; multiplier++)
            {
                value += step;
                // Multipliers missing from CodeTable still advance value, so each level reflects
                // the code's real distance from MinMultiplier. In the example, multiplier 7 is
                // skipped and code 8 gets the value 2240.
                if (CpuControl.MinMultiplier + multiplier != CodeTable[index])
                    continue;
                uint level = value / 100u;
                // Rounds half up: 2240 gives 22, while code 10 at 2680 gives 27.
                if (value % 100u > 49u)
                    level++;
                StepTable[index] = (byte)level;
                index++;
                // Stops before the last entry so that the MaxVoltage written above is kept.
                if (index >= last)
                    return;
            }
        }

        /// <summary>
        /// Acts only when the latest CheckAcSwitch returned true. ChangePending is cleared before
        /// the success check, so the next CheckAcSwitch reports no switch whether or not the policy
        /// was applied.
        /// </summary>
        public static void ApplyPendingChange()
        {
            if (ShouldSwitch)
            {
                ChangePending = false;
                if (PowerPolicy.Succeeded)
                    PowerPolicy.ApplyProcessorPolicy(true);
            }
        }

        /// <summary>
        /// True only when first is below second and both values are found in CodeTable. matches
        /// counts hits for the two values together; with distinct codes in the table, 2 means each
        /// was found once. With CodeTable 6, 8, 9, 10: (8, 10) gives 2 and true, (8, 11) gives 1
        /// and false, and (10, 8) fails at once.
        /// </summary>
        public static bool ContainsCodePair(byte first, byte second)
        {
            if (first >= second)
                return false;
            int matches = 0;
            for (int i = 0; i < CodeTable.Length; i++)
            {
                if (first == CodeTable[i])
                    matches++;
                if (second == CodeTable[i])
                    matches++;
            }
            return matches == 2;
        }

        /// <summary>
        /// Requires high to be at most 100 and at least 10 above low. The sum is computed as an
        /// int, so a low near 255 cannot wrap. With low 30, high 40 passes and high 39 fails.
        /// </summary>
        public static bool IsGapSafe(byte low, byte high)
        {
            if (high > 100)
            {
                return false;
            }
            return low + 10 <= high;
        }

        /// <summary>
        /// Scans the eight CpuControl states in order and returns the level of the first enabled
        /// state whose value equals code. If none matches, the caller's table level is returned.
        /// </summary>
        private static byte FindStateLevel(byte code, byte fallback)
        {
            for (int state = 0; state < 8; state++)
            {
                if (CpuControl.StateEnabled[state] && CpuControl.StateValues[state] == code)
                    return CpuControl.StateLevels[state];
            }
            return fallback;
        }

        /// <summary>
        /// Rebuilds the AC arrays and tooltip. With IsInitialized set it keeps just the two
        /// threshold codes; otherwise it keeps every code from AcLowThreshold to AcHighThreshold
        /// inclusive. Each output entry is the matching enabled state's level or else the table
        /// level.
        /// </summary>
        public static void UpdateAcTooltip(MainForm form)
        {
            if (IsInitialized)
            {
                AcPercentTable = new byte[2];
                AcFrequencyTable = new byte[2];
                AcOutputTable = new byte[2];
                AcFrequencyTable[0] = AcLowThreshold;
                AcFrequencyTable[1] = AcHighThreshold;
                // Each threshold's output is found by its position in CodeTable. A threshold
                // absent from the table leaves its output at 0, and equal thresholds fill only the
                // first slot because of the else.
                for (int i = 0; i < CodeTable.Length; i++)
                {
                    if (CodeTable[i] == AcLowThreshold)
                        AcOutputTable[0] = FindStateLevel(AcLowThreshold, StepTable[i]);
                    else if (CodeTable[i] == AcHighThreshold)
                        AcOutputTable[1] = FindStateLevel(AcHighThreshold, StepTable[i]);
                }
            }
            else
            {
                // The counting pass sizes the arrays to the codes that fall within the AC
                // thresholds. If none qualify, the arrays are empty and the tooltip lists no
                // steps.
                int count = 0;
                for (int i = 0; i < CodeTable.Length; i++)
                {
                    if (CodeTable[i] >= AcLowThreshold && CodeTable[i] <= AcHighThreshold)
                        count++;
                }
                AcPercentTable = new byte[count];
                AcFrequencyTable = new byte[count];
                AcOutputTable = new byte[count];
                count = 0;
                for (int i = 0; i < CodeTable.Length; i++)
                {
                    if (CodeTable[i] >= AcLowThreshold && CodeTable[i] <= AcHighThreshold)
                    {
                        AcFrequencyTable[count] = CodeTable[i];
                        AcOutputTable[count] = FindStateLevel(CodeTable[i], StepTable[i]);
                        count++;
                    }
                }
            }
            // AcFrequencyTable goes in as the codes, and AcPercentTable, still zeroed, goes in as
            // the percents that BuildStepTooltip fills in.
            AcTooltipText = BuildStepTooltip("Custom dynamic switching steps on AC:\n   - - - - - - - - - - - - - - - - - - - - - - - - - - -\n   Switching delay for speed up:  ", AcSpeedUpSteps, AcSlowDownSteps, form.DelayTimer.Interval, AcFrequencyTable, AcPercentTable, MinFrequency, MaxFrequency);
            form.toolTip.SetToolTip(form.PrimaryActionBox, AcTooltipText);
        }

        /// <summary>
        /// Mirror of UpdateAcTooltip for DC. The differences are that DcPercentTable carries the
        /// codes and DcFrequencyTable the percents, and the result goes on SecondaryActionBox.
        /// </summary>
        public static void UpdateDcTooltip(MainForm form)
        {
            if (IsInitialized)
            {
                DcFrequencyTable = new byte[2];
                DcPercentTable = new byte[2];
                DcOutputTable = new byte[2];
                DcPercentTable[0] = DcLowThreshold;
                DcPercentTable[1] = DcHighThreshold;
                for (int i = 0; i < CodeTable.Length; i++)
                {
                    if (CodeTable[i] == DcLowThreshold)
                        DcOutputTable[0] = FindStateLevel(DcLowThreshold, StepTable[i]);
                    else if (CodeTable[i] == DcHighThreshold)
                        DcOutputTable[1] = FindStateLevel(DcHighThreshold, StepTable[i]);
                }
            }
            else
            {
                // The counting pass sizes the three arrays to the codes between the DC thresholds,
                // inclusive. With none in range they are empty and only the delay header is shown.
                int count = 0;
                for (int i = 0; i < CodeTable.Length; i++)
                {
                    if (CodeTable[i] >= DcLowThreshold && CodeTable[i] <= DcHighThreshold)
                        count++;
                }
                DcFrequencyTable = new byte[count];
                DcPercentTable = new byte[count];
                DcOutputTable = new byte[count];
                count = 0;
                for (int i = 0; i < CodeTable.Length; i++)
                {
                    if (CodeTable[i] >= DcLowThreshold && CodeTable[i] <= DcHighThreshold)
                    {
                        DcPercentTable[count] = CodeTable[i];
                        DcOutputTable[count] = FindStateLevel(CodeTable[i], StepTable[i]);
                        count++;
                    }
                }
            }
            // Here DcPercentTable is passed as the codes and DcFrequencyTable as the percents,
            // which BuildStepTooltip fills between DcMinFrequency and DcMaxFrequency.
            DcTooltipText = BuildStepTooltip("Custom dynamic switching steps on DC:\n   - - - - - - - - - - - - - - - - - - - - - - - - - - -\n   Switching delay for speed up:  ", DcSpeedUpSteps, DcSlowDownSteps, form.DelayTimer.Interval, DcPercentTable, DcFrequencyTable, DcMinFrequency, DcMaxFrequency);
            form.toolTip.SetToolTip(form.SecondaryActionBox, DcTooltipText);
        }

        /// <summary>
        /// Builds a delay header, then one row per code that maps a percent range to that code's
        /// MHz. The percents array is overwritten in place with the row boundaries, so the caller's
        /// array keeps them. The ends are set to lowPercent and highPercent, and the middle
        /// boundaries are spread evenly between them.
        /// </summary>
        private static string BuildStepTooltip(string title, byte speedUpSteps, byte slowDownSteps, int interval, byte[] codes, byte[] percents, byte lowPercent, byte highPercent)
        {
            // Each delay is the step count times the timer interval; for example, 3 speed-up steps
            // at 500 gives 1500ms.
            string header = title + speedUpSteps * interval + "ms\n   Switching delay for slow down:  " + slowDownSteps * interval + "ms\n   - - - - - - - - - - - - - - - - - - - - - - - - - - -";
            int last = percents.Length - 1;
            // Empty tables yield only the header, which also keeps the index writes below in
            // range.
            if (last < 0)
                return header;
            percents[0] = lowPercent;
            percents[last] = highPercent;
            string firstLine = "";
            string middleLines = "";
            string lastLine = "";
            // The 0% row is left out when the low boundary is 0, since it would have no range; in
            // that case the first code gets no row.
            if (percents[0] != 0)
                firstLine = "\n   0%   -   " + (percents[0] - 1) + "%    -->    " + CpuControl.ToMhz(codes[0] * (int)CpuControl.BusClock) + "MHz  (" + codes[0] + "x)";
            // With one code, last is 0 and highPercent has already replaced lowPercent, so that
            // code fills both the 0% row and this one.
            lastLine = "\n   " + percents[last] + "%   -   100%    -->    " + CpuControl.ToMhz(codes[last] * (int)CpuControl.BusClock) + "MHz  (" + codes[last] + "x)";
            if (last > 1)
            {
                // Example with lowPercent 20, highPercent 80 and four codes: the step is 30,
                // setting boundaries 50 and 80. The rows are 0 to 19% for codes[0], 20 to 49% for
                // codes[1], 50 to 79% for codes[2] and 80 to 100% for codes[3].
                float step = highPercent - lowPercent;
                step /= last - 1;
                float current = lowPercent + step;
                for (int i = 1; i < last; i++)
                {
                    percents[i] = RoundToByte(current);
                    middleLines = middleLines + "\n   " + percents[i - 1] + "%   -   " + (percents[i] - 1) + "%    -->    " + CpuControl.ToMhz(codes[i] * (int)CpuControl.BusClock) + "MHz  (" + codes[i] + "x)";
                    current += step;
                }
            }
            return header + firstLine + middleLines + lastLine;
        }

        /// <summary>
        /// Rounds a non-negative value half up. The cast truncates, so 7.5 becomes 8 and 7.49
        /// becomes 7.
        /// </summary>
        private static byte RoundToByte(float value)
        {
            float fraction = value - (byte)value;
            if (fraction >= 0.5f)
                return (byte)(value + 1f);
            return (byte)value;
        }
    }
}
