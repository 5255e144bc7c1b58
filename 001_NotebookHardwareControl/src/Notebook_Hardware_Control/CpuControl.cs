using System;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// CPU state and control. The constructor finds the processor kind by CPUID (Family) and takes
    /// the CpuPerformanceControl that fits it (Driver); that control decodes MSR 0x198 into the
    /// figures below. StateLevels/StateValues hold the voltage ID and multiplier of the eight
    /// user states, StateEnabled which of them are on.
    /// </summary>
    public class CpuControl
    {
        /// <summary>Processor kinds; Family == 0 means no voltage control.</summary>
        public enum CpuFamily
        {
            None,
            Banias, // Pentium M Banias
            Dothan, // Pentium M Dothan
            Sonoma, // Pentium M Sonoma (Dothan, 533 MHz FSB)
            CoreDuo, // Core Solo / Core Duo
            Core2, // Core 2
            Pentium4, // Pentium 4 (90 nm), Pentium D, Xeon
            MobilePentium4  // Mobile Pentium 4
        }

        /// <summary>The model within CpuFamily.Pentium4.</summary>
        public enum ProcessorType
        {
            None,
            MobilePentium4,
            PentiumD,
            Pentium4_6x1,
            Pentium4HT,
            Xeon,
            XeonDualCore
        }

        public static CpuFamily Family = CpuFamily.None;
        public static ProcessorType processorType = ProcessorType.None;
        public static string ProcessorName = "";

        // MSR 0x198: multiplier range MinMultiplier..MaxMultiplier, voltage ID range MinVoltage..MaxVoltage, current voltage ID CurrentVoltage and multiplier CurrentMultiplier.
        public static byte MinMultiplier;
        public static byte MaxMultiplier;
        public static byte MinVoltage;
        public static byte MaxVoltage;
        public static byte CurrentVoltage;
        public static byte CurrentMultiplier;

        // Per processor: voltage IDs, multipliers and the raw MSR words (Vista path).
        public static byte[] CoreVoltages = new byte[1];
        public static byte[] CoreMultipliers = new byte[1];
        public static uint[] RegisterLow = new uint[1];
        public static uint[] RegisterHigh = new uint[1];

        // The eight user states.
        public static bool[] StateEnabled = new bool[8];
        public static byte[] StateLevels = new byte[8];
        public static byte[] StateValues = new byte[8];
        public static bool AnyStateEnabled;
        // Custom multiplier: state 0 is held.
        public static bool CustomMultiplier;

        // Clock at the lowest multiplier, bus clock and FSB in MHz.
        public static uint BaseFrequency;
        public static uint BusClock;
        public static uint FsbClock;

        // Effective clock (after clock modulation, MSR 0x19A) and the clock of the multiplier.
        public static uint CurrentClock;
        public static uint MultiplierClock;

        public static bool ClockMonitoringSupported;

        private static CpuPerformanceControl control;

        public CpuPerformanceControl Driver
        {
            get { return control; }
        }

        public CpuControl()
        {
            Family = Detect();
            if (Family == CpuFamily.None)
                return;
            control = CpuPerformanceControl.GetInstance();
            ClockMonitoringSupported = true;
            ReadState();
        }

        /// <summary>Clock at the highest multiplier.</summary>
        public static uint MaxFrequency
        {
            get { return ToMhz(MaxMultiplier * (int)BusClock); }
        }

        /// <summary>
        /// Multiplier times bus clock, with the bus clock taken as its full value: 133 is 133 1/3
        /// and 166 is 166 2/3 MHz.
        /// </summary>
        public static uint ToMhz(int clock)
        {
            if (BusClock == 0)
                return (uint)clock;
            double bus = BusClock;
            if (BusClock % 100 == 33)
                bus += 1.0 / 3.0;
            else if (BusClock % 100 == 66)
                bus += 2.0 / 3.0;
            return (uint)Math.Round(clock * bus / BusClock);
        }

        public static string VoltageSpecText
        {
            get
            {
                if (control == null)
                    return "";
                return control.convertNumberVoltage(MinVoltage) + " - " + control.convertNumberVoltage(MaxVoltage);
            }
        }

        /// <summary>The voltage specifications exist for the Pentium M kinds.</summary>
        public static bool HasVoltageSpecLink
        {
            get { return Family == CpuFamily.Banias || Family == CpuFamily.Dothan || Family == CpuFamily.Sonoma; }
        }

        /// <summary>
        /// Called once the ranges are decoded: sizes the per-processor arrays and sets every
        /// user state to the highest voltage ID and multiplier.
        /// </summary>
        public static void InitializeStates()
        {
            int count = MsrAccess.ProcessorCount;
            CoreVoltages = new byte[count];
            CoreMultipliers = new byte[count];
            RegisterLow = new uint[count];
            RegisterHigh = new uint[count];
            for (int i = 0; i < StateLevels.Length; i++)
            {
                StateLevels[i] = MaxVoltage;
                StateValues[i] = MaxMultiplier;
            }
        }

        /// <summary>Reads the current state and clocks.</summary>
        public static void ReadState()
        {
            if (control == null)
                return;
            if (OsDetector.CurrentOsVersion >= OsDetector.WindowsVersion.WindowsVista)
                control.getCurrentPerformanceStateVista();
            else
                control.getCurrentPerformanceState();
            MultiplierClock = ToMhz(CurrentMultiplier * (int)BusClock);
            CurrentClock = MultiplierClock;
            uint low = 0, high = 0;
            // Clock modulation on: bits 1-3 give the duty cycle in eighths.
            if (MsrAccess.TryGetResult(0x19A, ref low, ref high) && (low & 0x10) != 0 && (low & 0x0E) != 0)
                CurrentClock = MultiplierClock * ((low & 0x0E) >> 1) / 8;
        }

        /// <summary>Starts the polling of the user states.</summary>
        public void Start()
        {
            HardwareMonitor.PollPending = true;
        }

        /// <summary>
        /// Keeps the user states: with custom multiplier state 0 is held; otherwise, when the
        /// current multiplier is the multiplier of a state that is on, that state's voltage ID is
        /// set.
        /// </summary>
        public void Poll()
        {
            if (control == null)
                return;
            control.getCurrentPerformanceState();
            if (CustomMultiplier)
            {
                if (CurrentMultiplier != StateValues[0] || CurrentVoltage != StateLevels[0])
                    control.setTargetPerformanceState(StateLevels[0], StateValues[0]);
                return;
            }
            for (int i = 0; i < StateValues.Length; i++)
            {
                if (StateEnabled[i] && StateValues[i] == CurrentMultiplier)
                {
                    if (StateLevels[i] != CurrentVoltage)
                        control.setTargetPerformanceState(StateLevels[i], StateValues[i]);
                    return;
                }
            }
        }

        /// <summary>Finds the processor kind from CPUID.</summary>
        private static CpuFamily Detect()
        {
            SystemInfo.Read();
            SystemInfo.CpuId cpu = SystemInfo.HardwareInfo;
            if (cpu.VendorId != 1u || !cpu.Eist)
                return CpuFamily.None;
            if (cpu.Family == 6u)
            {
                switch (cpu.Model)
                {
                    case 9u:
                        return CpuFamily.Banias;
                    case 13u:
                        return cpu.Stepping >= 8u ? CpuFamily.Sonoma : CpuFamily.Dothan;
                    case 14u:
                        return CpuFamily.CoreDuo;
                    case 15u:
                    case 22u:
                    case 23u:
                        return CpuFamily.Core2;
                }
                return CpuFamily.None;
            }
            if (cpu.Family != 15u)
                return CpuFamily.None;
            string brand = cpu.BrandString;
            if (cpu.Model < 3u)
                return brand.IndexOf("Mobile", StringComparison.Ordinal) >= 0 ? CpuFamily.MobilePentium4 : CpuFamily.None;
            if (brand.IndexOf("Mobile", StringComparison.Ordinal) >= 0)
                processorType = ProcessorType.MobilePentium4;
            else if (brand.IndexOf("Xeon", StringComparison.Ordinal) >= 0)
                processorType = cpu.Cores > 1 ? ProcessorType.XeonDualCore : ProcessorType.Xeon;
            else if (cpu.Cores > 1)
                processorType = ProcessorType.PentiumD;
            else if (cpu.Model >= 6u)
                processorType = ProcessorType.Pentium4_6x1;
            else
                processorType = ProcessorType.Pentium4HT;
            return CpuFamily.Pentium4;
        }
    }
}
