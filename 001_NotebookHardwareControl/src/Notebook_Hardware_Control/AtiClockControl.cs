namespace Notebook_Hardware_Control
{
    /// <summary>
    /// The engine (XClk) and memory (MClk) clocks of an ATI MOBILITY RADEON, set in its clock
    /// control register: the PLL registers behind CLOCK_CNTL_INDEX/CLOCK_CNTL_DATA of the card's
    /// I/O ports (State.PortBase, found by DeviceConfigurator). Clocks are in 10 kHz (50025 is
    /// 500.25 MHz). Clock 01 is used on AC power, clock 02 on battery, while OverrideActive.
    /// </summary>
    public static class AtiClockControl
    {
        private const uint ClockCntlIndex = 0x08;
        private const uint ClockCntlData = 0x0C;
        private const uint PllWriteEnable = 0x80;
        // PLL registers: the reference and feedback dividers, and the engine and memory clock controls.
        private const uint MSpllRefFbDiv = 0x0A;
        private const uint SclkCntl = 0x0D;
        private const uint MclkCntl = 0x12;
        // The crystal of the PLLs, 27 MHz.
        private const uint ReferenceClock = 2700;
        private static readonly uint[] PostDividers = { 1, 2, 4, 8, 3, 1, 1, 1 };

        public static bool DataLoaded;

        public static class State
        {
            public static ushort VendorId;
            public static ushort DeviceId;
            public static uint PortBase;
            public static uint DefaultXClk;
            public static uint DefaultMClk;
            public static uint MinXClk;
            public static uint MaxXClk;
            public static uint MinMClk;
            public static uint MaxMClk;
        }

        public static class Targets
        {
            public static bool OverrideActive;
            public static bool UseClock01;
            public static bool UseClock02;
            public static uint Clock01XClk;
            public static uint Clock01MClk;
            public static uint Clock02XClk;
            public static uint Clock02MClk;
        }

        private static uint dividers;
        private static uint engineClock;
        private static uint memoryClock;
        private static uint appliedXClk;
        private static uint appliedMClk;

        /// <summary>Takes the clocks the card runs at as its defaults.</summary>
        public static void Initialize()
        {
            if (!DataLoaded)
                return;
            if (!RefreshFanState())
            {
                DataLoaded = false;
                return;
            }
            State.DefaultXClk = engineClock;
            State.DefaultMClk = memoryClock;
            State.MinXClk = engineClock / 2;
            State.MaxXClk = engineClock + engineClock / 5;
            State.MinMClk = memoryClock / 2;
            State.MaxMClk = memoryClock + memoryClock / 5;
            appliedXClk = engineClock;
            appliedMClk = memoryClock;
        }

        /// <summary>Reads the clock control register; false when the card does not answer.</summary>
        public static bool RefreshFanState()
        {
            uint sclk = 0, mclk = 0;
            if (!DataLoaded || !ReadPll(MSpllRefFbDiv, ref dividers) || !ReadPll(SclkCntl, ref sclk) || !ReadPll(MclkCntl, ref mclk))
                return false;
            uint reference = dividers & 0xFF;
            if (reference == 0)
                return false;
            engineClock = 2 * ReferenceClock * ((dividers >> 16) & 0xFF) / (reference * PostDividers[sclk & 7]);
            memoryClock = 2 * ReferenceClock * ((dividers >> 8) & 0xFF) / (reference * PostDividers[mclk & 7]);
            return true;
        }

        /// <summary>
        /// Sets the clocks for the power source (the defaults when no override applies); without
        /// force only when they differ from the clocks last set.
        /// </summary>
        public static void ApplyFanPolicy(bool force)
        {
            if (!DataLoaded)
                return;
            uint xclk = State.DefaultXClk, mclk = State.DefaultMClk;
            if (Targets.OverrideActive)
            {
                if (BatteryMonitor.OnAcPower)
                {
                    if (Targets.UseClock01)
                    {
                        xclk = Targets.Clock01XClk;
                        mclk = Targets.Clock01MClk;
                    }
                }
                else if (Targets.UseClock02)
                {
                    xclk = Targets.Clock02XClk;
                    mclk = Targets.Clock02MClk;
                }
            }
            if (!force && xclk == appliedXClk && mclk == appliedMClk)
                return;
            if (!RefreshFanState())
                return;
            uint sclkCntl = 0, mclkCntl = 0;
            ReadPll(SclkCntl, ref sclkCntl);
            ReadPll(MclkCntl, ref mclkCntl);
            uint reference = dividers & 0xFF;
            uint engineDivider = xclk * reference * PostDividers[sclkCntl & 7] / (2 * ReferenceClock);
            uint memoryDivider = mclk * reference * PostDividers[mclkCntl & 7] / (2 * ReferenceClock);
            uint value = (dividers & 0xFF0000FF) | (engineDivider & 0xFF) << 16 | (memoryDivider & 0xFF) << 8;
            if (WritePll(MSpllRefFbDiv, value))
            {
                appliedXClk = xclk;
                appliedMClk = mclk;
            }
        }

        private static bool ReadPll(uint register, ref uint value)
        {
            return DeviceControl.WritePortValue(State.PortBase + ClockCntlIndex, register & 0x3F)
                && DeviceControl.ReadPortValue(State.PortBase + ClockCntlData, ref value);
        }

        private static bool WritePll(uint register, uint value)
        {
            return DeviceControl.WritePortValue(State.PortBase + ClockCntlIndex, (register & 0x3F) | PllWriteEnable)
                && DeviceControl.WritePortValue(State.PortBase + ClockCntlData, value)
                && DeviceControl.WritePortValue(State.PortBase + ClockCntlIndex, register & 0x3F);
        }
    }
}
