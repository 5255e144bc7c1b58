/*
 * Reads one status value per core through MsrAccess.TryCopyState and turns each into a Celsius
 * reading kept in static state that ThermalController reads. CaptureSamples must run first. It
 * enables the sensor only when the vendor, family and register-flag checks pass, sizes the buffers
 * to the core count, picks TjMax and takes a first sample. It disables the sensor again if that
 * sample fails or any core reads 100 or more. RefreshSamples then re-reads the values and
 * recomputes Temperatures in place.
 */
using Notebook_Hardware_Control;

namespace Notebook_Hardware_Control
{
    partial class ThermalController
    {
        public class CoreSensor
        {
            public static bool Enabled = false;
            public static byte[] Temperatures = new byte[2];
            public static int CoreCount = 0;
            public static int ZoneCount = 0;
            public static byte TjMax = 100;
            /// <summary>
            /// Per-core buffers filled by MsrAccess.TryCopyState. They are allocated only in
            /// CaptureSamples, so RefreshSamples depends on it having run.
            /// </summary>
            private static uint[] rawStatus;
            private static uint[] rawAux;

            public static void RefreshSamples()
            {
                // When the copy fails, Temperatures keeps its previous values.
                if (MsrAccess.TryCopyState(412u, ref rawStatus, ref rawAux))
                {
                    _UpdateTemperatures();
                }
            }

            private static void _UpdateTemperatures()
            {
                for (int i = 0; i < CoreCount; i++)
                {
                    // A clear top bit marks the value as not valid, so that core reports 0.
                    if ((rawStatus[i] & 0x80000000) == 0)
                    {
                        Temperatures[i] = 0;
                        continue;
                    }
                    // Shifts and masks rawStatus in place, so after an update the buffer no longer
                    // holds the raw value. For example, 0x80280000 gives 0x28 = 40, and with TjMax
                    // 100 the core reads 60.
                    rawStatus[i] = rawStatus[i] >> 16;
                    rawStatus[i] = rawStatus[i] & 0x7F;
                    Temperatures[i] = (byte)(TjMax - ((byte)rawStatus[i]));
                    // A value above TjMax wraps the byte subtraction: TjMax 85 minus 90 gives 251,
                    // which is clamped to 100 here and then counts as invalid in CaptureSamples.
                    if (Temperatures[i] > 100)
                    {
                        Temperatures[i] = 100;
                    }
                }
            }

            public static void CaptureSamples()
            {
                if (SystemInfo.HardwareInfo.VendorId == 1u)
                {
                    if (SystemInfo.HardwareInfo.Family >= 6u)
                    {
                        SystemInfo.RegisterAccessor.WriteRegister(6u);
                        if ((SystemInfo.RegisterAccessor.RegisterValue & 1) != 0)
                        {
                            Enabled = true;
                        }
                    }
                }
                if (!Enabled)
                {
                    return;
                }
                CoreCount = MsrAccess.CoreCount;
                rawStatus = new uint[CoreCount];
                rawAux = new uint[CoreCount];
                uint low = 0;
                uint high = 0;
                // TjMax drops to 85 only when this read succeeds with bit 30 of the low word set;
                // otherwise it keeps its current value.
                if (DeviceControl.ReadMemoryPair(238u, ref low, ref high, DeviceControl.DeviceHandle))
                {
                    if ((low & 0x40000000) != 0)
                    {
                        TjMax = 85;
                    }
                }
                if (!MsrAccess.TryCopyState(412u, ref rawStatus, ref rawAux))
                {
                    CoreCount = 0;
                    Enabled = false;
                    return;
                }
                Temperatures = new byte[CoreCount];
                _UpdateTemperatures();
                // Any core at 100 or more, including clamped wrap-around values, disables the
                // sensor for all cores.
                bool invalid = false;
                for (int i = 0; i < Temperatures.Length; i++)
                {
                    if (Temperatures[i] >= 100)
                    {
                        invalid = true;
                    }
                }
                if (invalid)
                {
                    CoreCount = 0;
                    Enabled = false;
                }
            }
        }
    }
}
