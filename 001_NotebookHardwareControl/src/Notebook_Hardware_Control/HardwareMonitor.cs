namespace Notebook_Hardware_Control
{
    /// <summary>
    /// The CPU figures while the window or the clock graph shows them. PollPending is set once
    /// the CPU control has started (CpuControl.Start), so the poll loop keeps the user states.
    /// </summary>
    public static class HardwareMonitor
    {
        public static bool PollPending;
        public static bool StatusFlagA;
        public static bool StatusFlagB;
        public static bool StatusFlagC;

        public static void Update()
        {
            CpuControl.ReadState();
        }
    }
}
