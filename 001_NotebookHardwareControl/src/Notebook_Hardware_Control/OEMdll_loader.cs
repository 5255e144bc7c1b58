/*
 * Holds shared static platform-bridge flags and identifiers; ClockControl.Initialize sets
 * AtiGraphics when clock data is readable.
 */
using System;
using System.Management;

namespace Notebook_Hardware_Control
{
    public class OemBridge
    {
        public static bool AtiGraphics, DllLoaded = false;
        public static BridgeType Type;
        public static ushort VendorId,DeviceId;
    public enum BridgeType
    {
        None,
        Standard,
        Extended
    }
    }
}
