/*
 * Walks every PCI bus, device and function number in order, reading each function's configuration
 * space, and stops at the first display-class function from a vendor matched below. An ATI match
 * sets the adapter kind and fills the shared clock-control state with the vendor ID, device ID and
 * I/O port base, then marks that state loaded. An NVIDIA match sets only the adapter kind. If
 * nothing matches, no shared state is touched.
 */
namespace Notebook_Hardware_Control
{
    public class DeviceConfigurator
    {
        public static void ConfigureDevice()
        {
            bool found = false;
            for (ushort bus = 0; bus <= 255; bus++)
            {
                for (ushort device = 0; device <= 31; device++)
                {
                    for (ushort function = 0; function <= 7; function++)
                    {
                        // Offset 0 holds the vendor ID in the low 16 bits and the device ID in the
                        // high 16, split below.
                        uint id = ReadConfig(bus, device, function, 0);
                        uint vendor = id & 0xFFFF;
                        if (vendor == 0x1002)
                        {
                            if (IsDisplayController(bus, device, function))
                            {
                                GraphicsAdapter.Vendor = GraphicsAdapter.VendorKind.Ati;
                                AtiClockControl.State.VendorId = (ushort)id;
                                AtiClockControl.State.DeviceId = (ushort)(id >> 16);
                                // Offset 24 is the third base address register; clearing the low
                                // byte drops its flag bits, leaving a 256-aligned base.
                                AtiClockControl.State.PortBase = ReadConfig(bus, device, function, 24);
                                AtiClockControl.State.PortBase &= 0xFFFFFF00;
                                AtiClockControl.DataLoaded = true;
                                found = true;
                            }
                        }
                        else if (vendor == 0x10DE || vendor == 0x12D2)
                        {
                            if (IsDisplayController(bus, device, function))
                            {
                                GraphicsAdapter.Vendor = GraphicsAdapter.VendorKind.Nvidia;
                                found = true;
                            }
                        }
                        // The first match ends the whole scan, so a later adapter is never
                        // considered.
                        if (found)
                        {
                            return;
                        }
                    }
                }
            }
        }

        private static bool IsDisplayController(uint bus, uint device, uint function)
        {
            uint classCode = ReadConfig(bus, device, function, 8);
            // The top byte of the dword at offset 8 is the PCI base class, where 3 means display
            // controller.
            classCode >>= 24;
            return classCode == 3;
        }

        private static uint ReadConfig(uint bus, uint device, uint function, uint offset)
        {
            uint value = 0;
            if (!DeviceControl.ReadIndexedValue(bus, device, function, offset, ref value))
            {
                // A failed read yields all ones, so the vendor becomes 0xFFFF and the class 0xFF,
                // matching nothing.
                return uint.MaxValue;
            }
            return value;
        }
    }
}
