using System;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// CPU state and control. The constructor finds the processor kind by CPUID (ᇌ) and takes
    /// the CpuPerformanceControl that fits it (ᆮ); that control decodes MSR 0x198 into the
    /// figures below. StateLevels/StateValues hold the voltage ID and multiplier of the eight
    /// user states, ᇃ which of them are on.
    /// </summary>
    public class CpuControl
    {
        /// <summary>Processor kinds; ᇌ == 0 means no voltage control.</summary>
        public enum CpuFamily
        {
            None,
            ᇡ, // Pentium M Banias
            ᇢ, // Pentium M Dothan
            ᇣ, // Pentium M Sonoma (Dothan, 533 MHz FSB)
            ᇤ, // Core Solo / Core Duo
            ᇥ, // Core 2
            ᇦ, // Pentium 4 (90 nm), Pentium D, Xeon
            ᇧ  // Mobile Pentium 4
        }

        /// <summary>The model within CpuFamily.ᇦ.</summary>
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

        public static CpuFamily ᇌ = CpuFamily.None;
        public static ProcessorType processorType = ProcessorType.None;
        public static string ᆳ = "";

        // MSR 0x198: multiplier range ᆹ..ᆺ, voltage ID range ᆻ..ᆼ, current voltage ID ᆽ and multiplier ᆾ.
        public static byte ᆹ;
        public static byte ᆺ;
        public static byte ᆻ;
        public static byte ᆼ;
        public static byte ᆽ;
        public static byte ᆾ;

        // Per processor: voltage IDs, multipliers and the raw MSR words (Vista path).
        public static byte[] ᆿ = new byte[1];
        public static byte[] ᇀ = new byte[1];
        public static uint[] ᇁ = new uint[1];
        public static uint[] ᇂ = new uint[1];

        // The eight user states.
        public static bool[] ᇃ = new bool[8];
        public static byte[] StateLevels = new byte[8];
        public static byte[] StateValues = new byte[8];
        public static bool ᆸ;
        // Custom multiplier: state 0 is held.
        public static bool ᇄ;

        // Clock at the lowest multiplier, bus clock and FSB in MHz.
        public static uint ᇅ;
        public static uint ᇆ;
        public static uint ᇇ;

        // Effective clock (after clock modulation, MSR 0x19A) and the clock of the multiplier.
        public static uint ᆯ;
        public static uint ᆰ;

        public static bool ClockMonitoringSupported;

        private static CpuPerformanceControl control;

        public CpuPerformanceControl ᆮ
        {
            get { return control; }
        }

        public CpuControl()
        {
            ᇌ = Detect();
            if (ᇌ == CpuFamily.None)
                return;
            control = CpuPerformanceControl.GetInstance();
            ClockMonitoringSupported = true;
            ᇏ();
        }

        /// <summary>Clock at the highest multiplier.</summary>
        public static uint ᆱ
        {
            get { return ToMhz(ᆺ * (int)ᇆ); }
        }

        /// <summary>
        /// Multiplier times bus clock, with the bus clock taken as its full value: 133 is 133 1/3
        /// and 166 is 166 2/3 MHz.
        /// </summary>
        public static uint ToMhz(int clock)
        {
            if (ᇆ == 0)
                return (uint)clock;
            double bus = ᇆ;
            if (ᇆ % 100 == 33)
                bus += 1.0 / 3.0;
            else if (ᇆ % 100 == 66)
                bus += 2.0 / 3.0;
            return (uint)Math.Round(clock * bus / ᇆ);
        }

        public static string VoltageSpecText
        {
            get
            {
                if (control == null)
                    return "";
                return control.convertNumberVoltage(ᆻ) + " - " + control.convertNumberVoltage(ᆼ);
            }
        }

        /// <summary>The voltage specifications exist for the Pentium M kinds.</summary>
        public static bool HasVoltageSpecLink
        {
            get { return ᇌ == CpuFamily.ᇡ || ᇌ == CpuFamily.ᇢ || ᇌ == CpuFamily.ᇣ; }
        }

        /// <summary>
        /// Called once the ranges are decoded: sizes the per-processor arrays and sets every
        /// user state to the highest voltage ID and multiplier.
        /// </summary>
        public static void _ᇓ()
        {
            int count = MsrAccess.ProcessorCount;
            ᆿ = new byte[count];
            ᇀ = new byte[count];
            ᇁ = new uint[count];
            ᇂ = new uint[count];
            for (int i = 0; i < StateLevels.Length; i++)
            {
                StateLevels[i] = ᆼ;
                StateValues[i] = ᆺ;
            }
        }

        /// <summary>Reads the current state and clocks.</summary>
        public static void ᇏ()
        {
            if (control == null)
                return;
            if (OsDetector.CurrentOsVersion >= OsDetector.WindowsVersion.WindowsVista)
                control.getCurrentPerformanceStateVista();
            else
                control.getCurrentPerformanceState();
            ᆰ = ToMhz(ᆾ * (int)ᇆ);
            ᆯ = ᆰ;
            uint low = 0, high = 0;
            // Clock modulation on: bits 1-3 give the duty cycle in eighths.
            if (MsrAccess.TryGetResult(0x19A, ref low, ref high) && (low & 0x10) != 0 && (low & 0x0E) != 0)
                ᆯ = ᆰ * ((low & 0x0E) >> 1) / 8;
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
            if (ᇄ)
            {
                if (ᆾ != StateValues[0] || ᆽ != StateLevels[0])
                    control.setTargetPerformanceState(StateLevels[0], StateValues[0]);
                return;
            }
            for (int i = 0; i < StateValues.Length; i++)
            {
                if (ᇃ[i] && StateValues[i] == ᆾ)
                {
                    if (StateLevels[i] != ᆽ)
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
                        return CpuFamily.ᇡ;
                    case 13u:
                        return cpu.Stepping >= 8u ? CpuFamily.ᇣ : CpuFamily.ᇢ;
                    case 14u:
                        return CpuFamily.ᇤ;
                    case 15u:
                    case 22u:
                    case 23u:
                        return CpuFamily.ᇥ;
                }
                return CpuFamily.None;
            }
            if (cpu.Family != 15u)
                return CpuFamily.None;
            string brand = cpu.BrandString;
            if (cpu.Model < 3u)
                return brand.IndexOf("Mobile", StringComparison.Ordinal) >= 0 ? CpuFamily.ᇧ : CpuFamily.None;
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
            return CpuFamily.ᇦ;
        }
    }
}
