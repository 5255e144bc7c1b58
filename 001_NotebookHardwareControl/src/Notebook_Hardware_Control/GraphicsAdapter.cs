namespace Notebook_Hardware_Control
{
    /// <summary>
    /// The graphics card found on the PCI bus (DeviceConfigurator) and the ATI settings that go
    /// with it: whether the ATI driver gives its clocks, and whether the tray shows them.
    /// </summary>
    public static class GraphicsAdapter
    {
        public enum VendorKind
        {
            None,
            Ati,
            Nvidia
        }

        public static VendorKind Vendor = VendorKind.None;

        /// <summary>ATI/ShowClockTray: the ATI clocks in the tray tooltip.</summary>
        public static bool ShowClockTray;

        public static bool IsAti
        {
            get { return Vendor == VendorKind.Ati; }
        }

        /// <summary>The ATI driver reports the engine and memory clocks (ClockControl).</summary>
        public static bool HasClockInfo
        {
            get { return ClockControl.ClockInfoAvailable; }
        }
    }
}
