/*
 * Reads and writes the performance-state registers of Pentium 4, Pentium D and Xeon processors
 * through MsrAccess, keeping the results in the static CpuControl state. The constructor first
 * samples the current state, then reads the multiplier and voltage limits from IA32_PERF_STATUS
 * and fills in CpuControl's ranges, clocks and display name. The get methods decode a register's
 * low byte as a voltage ID and the next byte as a multiplier, either for one processor or for each
 * core. The set methods pack the same layout into IA32_PERF_CTL. A voltage index selects an entry
 * in two parallel 62-entry tables, one of display strings and one of floats, and the last index
 * also stands for the regulator-off reading.
 */
using System;
using Notebook_Hardware_Control;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// Pentium 4 Mobile/Intel Pentium D Multiplier Change Class
    /// </summary>
    internal sealed class IntelCpuVoltageControl : CpuPerformanceControl
    {
        #region variables

        // CPU Strings
        private const string MobilePentium4HT = "Mobile Pentium 4 Hyper-Threading";
        private const string MobilePentium4_90nm = "Mobile Pentium 4, 90nm";
        private const string PentiumD = "Intel Pentium D Processor";
        private const string Pentium4_6x1 = "Intel Pentium 4 6x1 Sequence";
        private const string Pentium4HT = "Intel Pentium 4 Hyper-Threading";
        /// <summary>
        /// Both Xeon names belong to processor type Xeon; the constructor picks one by checking
        /// Em64t.
        /// </summary>
        private const string Xeon = "Intel Xeon Processor";
        private const string Xeon64 = "64-bit Intel Xeon Processor";
        private const string XeonDualCore = "Intel Xeon Processor Dual-Core";

        // Voltage VR OFF Flag
        bool voltageVROFF;

        /// <summary>
        /// Returns the field's own array reference, so a caller that changes an element changes the
        /// table this class formats from.
        /// </summary>
        public override string[] VoltageTable
        {
            get { return _voltageStrings; }
        }

        /// <summary>
        /// A field initializer runs before the constructor body, so MainForm.Instance must already
        /// exist when this class is constructed, because the constructor may report errors through
        /// it.
        /// </summary>
        MainForm mainController = MainForm.Instance;

        #region Voltage ID Table

        /// <summary>
        /// Voltage ID String Table
        /// </summary>
        public string[] _voltageStrings ={
        "0.8375V",
        "0.8500V",
        "0.8625V",
        "0.8750V",
        "0.8875V",
        "0.9000V",
        "0.9125V",
        "0.9250V",
        "0.9375V",
        "0.9500V",
        "0.9625V",
        "0.9750V",
        "0.9875V",
        "1.0000V",
        "1.0125V",
        "1.0250V",
        "1.0375V",
        "1.0500V",
        "1.0625V",
        "1.0750V",
        "1.0875V",
        "1.1000V",
        "1.1125V",
        "1.1250V",
        "1.1375V",
        "1.1500V",
        "1.1625V",
        "1.1750V",
        "1.1875V",
        "1.2000V",
        "1.2125V",
        "1.2250V",
        "1.2375V",
        "1.2500V",
        "1.2625V",
        "1.2750V",
        "1.2875V",
        "1.3000V",
        "1.3125V",
        "1.3250V",
        "1.3375V",
        "1.3500V",
        "1.3625V",
        "1.3750V",
        "1.3875V",
        "1.4000V",
        "1.4125V",
        "1.4250V",
        "1.4375V",
        "1.4500V",
        "1.4625V",
        "1.4750V",
        "1.4875V",
        "1.5000V",
        "1.5125V",
        "1.5250V",
        "1.5375V",
        "1.5500V",
        "1.5625V",
        "1.5750V",
        "1.5875V",
        "1.6000V",
    };

            /// <summary>
            /// Corresponding Voltages
            /// </summary>
        public float[] _voltageValues =
            {
	            0.8375f,
                0.85f,
                0.8625f,
                0.875f,
                0.8875f, 
                0.9f, 
                0.9125f,
                0.925f,
                0.9375f, 
                0.95f, 
                0.9625f,
                0.975f, 
                0.9875f, 
                1f, 
                1.0125f,
                1.025f, 
                1.0375f, 
                1.05f, 
                1.0625f, 
                1.075f, 
                1.0875f, 
                1.1f, 
                1.1125f, 
                1.125f, 
                1.1375f, 
                1.15f, 
                1.1625f, 
                1.175f, 
                1.1875f, 
                1.2f, 
                1.2125f, 
                1.225f, 
                1.2375f, 
                1.25f, 
                1.2625f,
                1.275f, 
                1.2875f, 
                1.3f, 
                1.3125f, 
                1.325f, 
                1.3375f, 
                1.35f, 
                1.3625f,
                1.375f, 
                1.3875f, 
                1.4f, 
                1.4125f, 
                1.425f, 
                1.4375f, 
                1.45f, 
                1.4625f, 
                1.475f, 
                1.4875f, 
                1.5f, 
                1.5125f, 
                1.525f, 
                1.5375f, 
                1.55f, 
                1.5625f, 
                1.575f, 
                1.5875f, 
                1.6f };

        #endregion

        // MSR Voltage ID Table
        private byte[] voltageIdCodes = new byte[] { };

        // Voltage ID to voltage table index
        private byte[] voltageIdIndex = new byte[] { };

        #endregion

        public IntelCpuVoltageControl()
        {
            uint read1 = 0;
            uint read2 = 0;
            byte ratio = 0;

            // Core clock ratio
            if (MsrAccess.TryGetResult(0x2Cu, ref read1, ref read2))
                ratio = (byte)read1;

            // Sets CurrentMultiplier and CurrentVoltage before the limits below are read. Its
            // error path uses mainController, which is already assigned at this point.
            getCurrentPerformanceState();

            read1 = 0;
            read2 = 0;

            // Get the value of IA32_PERF_STATUS MSR.
            if (!MsrAccess.TryGetResult(0x198u, ref read1, ref read2))
            {
                // If the status register cannot be read, an error is shown and the application is
                // shut down.
                mainController.ShowError(
                    string.Intern(
                        Literals.StringUnpacker.Unpack("", 896901175)));
                mainController.Shutdown();
            }

            if (CpuControl.processorType == CpuControl.ProcessorType.MobilePentium4)
            {
                CpuControl.MinMultiplier = 14;
                // The high register word holds the maximum multiplier in bits 8 to 15, the minimum
                // voltage in bits 16 to 23 and the maximum voltage in bits 0 to 7. For example,
                // read2 = 0x00281A30 gives MaxMultiplier 26, MinVoltage 40 and MaxVoltage 48.
                CpuControl.MaxMultiplier = (byte)(read2 >> 8);
                CpuControl.MinVoltage = (byte)(read2 >> 16);
                CpuControl.MaxVoltage = (byte)read2;
                CpuControl.InitializeStates();

                if (ratio != 0 && ratio <= CpuControl.MaxMultiplier)
                    CpuControl.MinMultiplier = ratio;

                // The Mobile Pentium 4 clocks are fixed values; the desktop branch instead derives
                // its base frequency from the multiplier.
                CpuControl.BaseFrequency = 1860u;
                CpuControl.BusClock = 133u;
                CpuControl.FsbClock = 533u;

                if (SystemInfo.HardwareInfo.HyperThreading)
                    CpuControl.ProcessorName = MobilePentium4HT;
                else
                    CpuControl.ProcessorName = MobilePentium4_90nm;
            }
            else if (CpuControl.processorType == CpuControl.ProcessorType.PentiumD ||
                CpuControl.processorType == CpuControl.ProcessorType.Pentium4_6x1 ||
                CpuControl.processorType == CpuControl.ProcessorType.Pentium4HT ||
                CpuControl.processorType == CpuControl.ProcessorType.Xeon ||
                CpuControl.processorType == CpuControl.ProcessorType.XeonDualCore)
            {
                CpuControl.MinMultiplier = 14;
                CpuControl.MaxMultiplier = (byte)(read2 >> 8);
                CpuControl.MinVoltage = (byte)(read2 >> 16);
                CpuControl.MaxVoltage = (byte)read2;
                CpuControl.InitializeStates();

                if (ratio != 0 && ratio <= CpuControl.MaxMultiplier)
                    CpuControl.MinMultiplier = ratio;

                // The base frequency follows the final MinMultiplier, so it must be computed after
                // the ratio override. A multiplier of 14 gives 14 × 200 = 2800 MHz.
                CpuControl.BaseFrequency = CpuControl.MinMultiplier * 200u;
                CpuControl.BusClock = 200u;
                CpuControl.FsbClock = 800u;

                if (CpuControl.processorType == CpuControl.ProcessorType.PentiumD)
                    CpuControl.ProcessorName = PentiumD;
                else if (CpuControl.processorType == CpuControl.ProcessorType.Pentium4_6x1)
                    CpuControl.ProcessorName = Pentium4_6x1;
                else if (CpuControl.processorType == CpuControl.ProcessorType.Pentium4HT)
                    CpuControl.ProcessorName = Pentium4HT;
                else if (CpuControl.processorType == CpuControl.ProcessorType.Xeon)
                {
                    if (!SystemInfo.HardwareInfo.Em64t)
                        CpuControl.ProcessorName = Xeon;
                    else
                        CpuControl.ProcessorName = Xeon64;
                }
                else
                {
                    CpuControl.ProcessorName = XeonDualCore;

                    // A maximum multiplier of 16 or more switches the dual-core Xeon to a 166 MHz
                    // bus. Truncation toward zero turns 14 × 166.666 = 2333.32 into 2333.
                    if (CpuControl.MaxMultiplier >= 16)
                    {
                        CpuControl.BaseFrequency = (uint)(CpuControl.MinMultiplier * 166.666f);
                        CpuControl.BusClock = 166u;
                        CpuControl.FsbClock = 666u;
                    }
                }
            }

            // This runs for every processor type, including types matched by neither branch. In
            // that case ProcessorName keeps whatever value it already had before the clock text is
            // appended.
            CpuControl.ProcessorName = CpuControl.ProcessorName + " " + CpuControl.MaxFrequency +
                "MHz (" + CpuControl.FsbClock + "MHz FSB)";
        }

        /// <summary>
        /// Get Performance State used on Windows XP / Windows 2000
        /// </summary>
        public override void getCurrentPerformanceState()
        {
            uint read1 = 0;
            uint read2 = 0;

            // Get the value of IA32_PERF_STATUS MSR. 
            if (!MsrAccess.TryGetResult(0x198u, ref read1, ref read2))
            {
                mainController.ShowError(
                    string.Intern(
                        Literals.StringUnpacker.Unpack("", 1705195107)));
                mainController.Shutdown();
            }

            // Retreive the least significant 8bit
            byte leastsignificant = (byte)read1;

            // Multiplier
            CpuControl.CurrentMultiplier = (byte)(read1 >> 8);

            // Voltage VR Output OFF, Pentium 4 Based
            if (leastsignificant == 31 || leastsignificant > 62)
            {
                // The flag is read later by convertNumberVoltage, which shows the off text for the
                // top index only while the flag is set.
                voltageVROFF = true;
                // Sets the current voltage to the last table index, 61, which convertNumberVoltage
                // treats as the off marker while voltageVROFF is true.
                CpuControl.CurrentVoltage = (byte)
                     (_voltageStrings.Length - 1);
                return;
            }

            voltageVROFF = false;

            // Voltage ID
            CpuControl.CurrentVoltage = voltageIdIndex[leastsignificant];
        }

        /// <summary>
        /// Get Performance State used on Windows Vista
        /// </summary>
        public override void getCurrentPerformanceStateVista()
        {
            // Fills RegisterLow and RegisterHigh with one IA32_PERF_STATUS value per processor.
            // The loop below relies on CoreMultipliers and CoreVoltages having at least
            // RegisterLow.Length entries.
            if (!MsrAccess.TryCopyState(
                0x198u,
                ref CpuControl.RegisterLow,
                ref CpuControl.RegisterHigh))
            {
                mainController.ShowError(
                    string.Intern(
                        Literals.StringUnpacker.Unpack("", 1621503690)));
                mainController.Shutdown();
            }

            // Reset to zero so the loop can track the highest multiplier. If every core reads
            // zero, CurrentMultiplier stays 0 and CurrentVoltage keeps its previous value.
            CpuControl.CurrentMultiplier = 0;

            // Processor Loop
            for (int processors = 0; processors < CpuControl.RegisterLow.Length; processors++)
            {
                byte leastsignificant = (byte)CpuControl.RegisterLow[processors];

                // Multiplier
                CpuControl.CoreMultipliers[processors] =
                      (byte)(CpuControl.RegisterLow[processors] >> 8);

                // Voltage VR Output OFF, Pentium 4 Based
                if (leastsignificant == 31 || leastsignificant > 62)
                {
                    // voltageVROFF is a single flag shared by all cores, so after the loop it
                    // reflects the last core processed, not the reported one.
                    voltageVROFF = true;
                    CpuControl.CoreVoltages[processors] =
                        (byte)(_voltageStrings.Length - 1);
                }
                else
                {
                    voltageVROFF = false;

                    // Voltage ID
                    CpuControl.CoreVoltages[processors] =
                         voltageIdIndex[leastsignificant];
                }

                // Report the processor with the highest multiplier
                if (CpuControl.CurrentMultiplier < CpuControl.CoreMultipliers[processors])
                {
                    CpuControl.CurrentMultiplier = CpuControl.CoreMultipliers[processors];
                    CpuControl.CurrentVoltage = CpuControl.CoreVoltages[processors];
                }
            }
        }

        /// <summary>
        /// Set Target P-State
        /// </summary>
        public override void setTargetPerformanceState(byte Voltage, byte Multiplier)
        {
            uint msrvalue;

            #region Perform Calculation

            byte Voltagecalc = new byte();

            // Voltage
            if (Voltage >= voltageIdCodes.Length)
                Voltagecalc = voltageIdCodes[voltageIdCodes.Length - 1];
            else Voltagecalc = voltageIdCodes[(byte)Voltage];

            // The voltage code goes in bits 0 to 7 and the multiplier in bits 8 to 15. For
            // example, code 0x20 with multiplier 14 gives 0x0E20, and the high 32 bits are written
            // as zero.
            msrvalue = (uint)Voltagecalc | ((uint)Multiplier << 8);

            #endregion

            // IA32_PERF_CTL
            if (!MsrAccess.TryPublish(0x199u, msrvalue, 0))
            {
                mainController.ShowError(
                    string.Intern(
                        Literals.StringUnpacker.Unpack("", 702787458)));
                mainController.Shutdown();
            }
        }

        public override string convertNumberVoltage(byte number)
        {
            // Index 61, the top of the table, also lands here, so 1.6000V and the regulator-off
            // state share that index and only voltageVROFF tells them apart.
            if (number >= _voltageStrings.Length - 1)
            {
                if (voltageVROFF)
                    return "VR output off";

                return _voltageStrings[_voltageStrings.Length - 1];
            }

            return 
                _voltageStrings[number];
        }

        public override float convertNumberVoltageFloat(byte number)
        {
            // Indexes at or past the last entry return 1.6f. There is no separate off case here,
            // so the numeric view of an off regulator reads as 1.6 V.
            if (number >= _voltageValues.Length - 1) return _voltageValues[_voltageValues.Length - 1];
            return _voltageValues[number];
        }

        public override void setTargetPerformanceStateVista(byte[] Voltage, byte[] Multiplier)
        {
            byte Voltagecalc = new byte();

            // The loop runs over Multiplier.Length, so Voltage, RegisterLow and RegisterHigh must
            // each have at least that many entries. Nothing is written until every core's value
            // has been packed.
            for (int processors = 0; processors < Multiplier.Length; processors++)
            {
                #region Perform Calculation

                // Voltage
                if (Voltage[processors] >= voltageIdCodes.Length)
                    Voltagecalc = voltageIdCodes[voltageIdCodes.Length - 1];
                else Voltagecalc = voltageIdCodes[(byte)Voltage[processors]];

                CpuControl.RegisterLow[processors] =
                    (uint)Voltagecalc | ((uint)Multiplier[processors] << 8);
                CpuControl.RegisterHigh[processors] = 0;

                #endregion
            }

            // IA32_PERF_CTL
            if (!MsrAccess.TryStoreState(
                0x199u, 
                CpuControl.RegisterLow, 
                CpuControl.RegisterHigh))
            {
                mainController.ShowError(
                    string.Intern(
                    Literals.StringUnpacker.Unpack("", 395498920)));
                mainController.Shutdown();
            }
        }
    }
}
