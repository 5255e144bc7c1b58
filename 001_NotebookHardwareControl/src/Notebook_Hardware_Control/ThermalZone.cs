/*
 * Holds one zone's label, its hardware handle (zero for per-core zones, which skips hardware
 * reads) and its settings.
 */
using Notebook_Hardware_Control;

namespace Notebook_Hardware_Control
{
    partial class ThermalController
    {
        public struct ThermalZone
        {
            public string Label;
            public uint Status;
            public ThermalSettings Settings;
        }
    }
}
