using System;
using System.Management;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// The display brightness through Windows (WMI WmiMonitorBrightness), used when the ACPI
    /// brightness control of the profile is not available. SensorBuffer holds the levels the
    /// display offers (percent); LoadLevelHigh is the level on AC, LoadLevelFull, LoadLevelMid and
    /// LoadLevelIdle the levels on a full, half and empty battery.
    /// </summary>
    public static class CpuDriver
    {
        public static bool IsSupported;
        public static byte[] SensorBuffer = new byte[0];
        public static int SensorBufferSize;
        // The highest and the lowest level.
        public static byte ScaleFactor;
        public static byte HighestSample;
        public static byte LoadLevelHigh;
        public static byte LoadLevelFull;
        public static byte LoadLevelMid;
        public static byte LoadLevelIdle;

        private static int powerState;

        /// <summary>Reads the levels of the display; IsSupported tells whether there are any.</summary>
        public static void TryReadSensorData()
        {
            IsSupported = false;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM WmiMonitorBrightness"))
                {
                    foreach (ManagementObject monitor in searcher.Get())
                    {
                        byte[] levels = (byte[])monitor["Level"];
                        int count = (int)(uint)monitor["Levels"];
                        if (levels == null || count < 1)
                            continue;
                        SensorBuffer = levels;
                        SensorBufferSize = Math.Min(count, levels.Length);
                        HighestSample = SensorBuffer[0];
                        ScaleFactor = SensorBuffer[SensorBufferSize - 1];
                        IsSupported = true;
                        return;
                    }
                }
            }
            catch
            {
            }
        }

        public static string FormatLoadPercent(byte level)
        {
            return level + "%";
        }

        /// <summary>
        /// Sets the level of the power source and battery charge: AC, above 66 %, 33 % or less,
        /// else half. Without force the level is set only when that state changes.
        /// </summary>
        public static void SetStressMode(bool force)
        {
            if (!IsSupported)
                return;
            if (force)
                powerState = 0;
            int state;
            byte level;
            if (BatteryMonitor.OnAcPower)
            {
                state = 1;
                level = LoadLevelHigh;
            }
            else if (BatteryMonitor.CurrentStatus.Percent > 66)
            {
                state = 2;
                level = LoadLevelFull;
            }
            else if (BatteryMonitor.CurrentStatus.Percent <= 33)
            {
                state = 4;
                level = LoadLevelIdle;
            }
            else
            {
                state = 3;
                level = LoadLevelMid;
            }
            if (powerState == state)
                return;
            powerState = state;
            SetLevel(level);
        }

        private static void SetLevel(byte level)
        {
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM WmiMonitorBrightnessMethods"))
                {
                    foreach (ManagementObject monitor in searcher.Get())
                    {
                        monitor.InvokeMethod("WmiSetBrightness", new object[] { (uint)1, level });
                    }
                }
            }
            catch
            {
            }
        }
    }
}
