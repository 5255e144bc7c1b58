using System;
using System.Runtime.InteropServices;

namespace Notebook_Hardware_Control
{
    public class PowerModeController
    {
        /// <summary>
        /// Only TryReadLevels sets this flag; SyncLevels reads and writes levels without updating
        /// it.
        /// </summary>
        public static bool lastReadSucceeded = false;
        public static bool autoApply = false;
        /// <summary>
        /// Holds the last levels read. A failed or out-of-range read keeps the previous values, so
        /// these start as the defaults below.
        /// </summary>
        public static PowerModeController.PowerLevel batteryLevel = PowerLevel.LevelOne;
        public static PowerModeController.PowerLevel acLevel = PowerLevel.LevelThree;
        /// <summary>
        /// Applied only by SyncLevels, and only while autoApply is true.
        /// </summary>
        public static PowerModeController.PowerLevel targetBatteryLevel = PowerLevel.LevelOne;
        public static PowerModeController.PowerLevel targetAcLevel = PowerLevel.LevelThree;

        /// <summary>
        /// Checks for nvcpl.dll in the system directory before any native call. If the file is
        /// missing, it returns false and leaves the levels as they were.
        /// </summary>
        public static bool TryReadLevels()
        {
            if (!(System.IO.File.Exists(System.Environment.SystemDirectory + @"\nvcpl.dll"))) { lastReadSucceeded = false; return false; }

            lastReadSucceeded = PowerModeController.NativePowerApi.TryGetLevels(ref batteryLevel, ref acLevel);

            return lastReadSucceeded;
        }

        /// <summary>
        /// Has no file check and relies on TryGetLevels turning a load failure into false. For
        /// example, with a read of battery 1 and AC 2 and targets of 1 and 3, it writes 1 and 3 and
        /// then reads again.
        /// </summary>
        public static void SyncLevels()
        {

            if (PowerModeController.NativePowerApi.TryGetLevels(ref batteryLevel, ref acLevel))
            {
                 if (autoApply)
                 {
                
                    if (!(batteryLevel == targetBatteryLevel && acLevel == targetAcLevel))
                    {
                        // The second read's result is ignored. If it fails, the fields keep the
                        // values read before the write.
                        if (PowerModeController.NativePowerApi.TrySetLevels(targetBatteryLevel, targetAcLevel)) { PowerModeController.NativePowerApi.TryGetLevels(ref batteryLevel, ref acLevel); }
                    }
                
                }
            }


        }

        public class NativePowerApi
        {
            [DllImport("nvcpl.dll")]
            private static extern bool nvGetPwrMzrLevel(ref uint pdwBatteryLevel, ref uint pdwACLevel);

            [DllImport("nvcpl.dll")]
            private static extern bool nvSetPwrMzrLevel(ref uint pdwBatteryLevel, ref uint pdwACLevel);

            /// <summary>
            /// Assigns both refs together and only when both raw values are within 1 to 3.
            /// Otherwise it returns false and leaves the refs untouched; a raw AC value of 0 gives
            /// false. Any exception, such as the library failing to load, also yields false.
            /// </summary>
            public static bool TryGetLevels(ref PowerModeController.PowerLevel batteryValue, ref PowerModeController.PowerLevel acValue)
            {
                bool succeeded = false;
                try
                {
                    uint acRaw = 0u;
                    uint batteryRaw = 0u;
                    succeeded = nvGetPwrMzrLevel(ref batteryRaw, ref acRaw);
                    if (succeeded)
                    {
                        if (acRaw >= 1u && acRaw <= 3u && batteryRaw >= 1u && batteryRaw <= 3u)
                        {
                            acValue = (PowerModeController.PowerLevel)(int)acRaw;
                            batteryValue = (PowerModeController.PowerLevel)(int)batteryRaw;
                        }
                        else
                        {
                            succeeded = false;
                        }
                    }
                }
                catch { succeeded = false; }
                return succeeded;
            }

            /// <summary>
            /// Sends the enum's numeric values with no range check and maps any exception to false.
            /// </summary>
            public static bool TrySetLevels(PowerModeController.PowerLevel batteryValue, PowerModeController.PowerLevel acValue)
            {
                bool succeeded;
                uint acRaw, batteryRaw = default;
                try
                {
                    acRaw = (uint)(int)acValue;
                    batteryRaw = (uint)(int)batteryValue;
                    succeeded = nvSetPwrMzrLevel(ref batteryRaw, ref acRaw);    
                }
                catch
                {
                    succeeded = false;
                }
                return succeeded;
            }
        }

        /// <summary>
        /// These numbers are the raw values exchanged with the native calls.
        /// </summary>
        public enum PowerLevel
        {
            LevelOne = 1,
            LevelTwo = 2,
            LevelThree = 3
        }
    }
}
