namespace Notebook_Hardware_Control
{
    public class PerfStateHelper
    {
        public static bool ServiceEnabled = false;

        public static byte MaxVidIndex = 2;

        public static byte MinVidIndex = 2;

        public static float MaxVoltage = 1.00f;

        public static float MinVoltage = 1.00f;

        public static bool SetPerformanceLimit()
        {
            uint a = MinVidIndex;
            if (BatteryMonitor.NeedsRefresh)
            {
                a = MaxVidIndex;
            }
            return MsrAccess.TryWriteBits(0x19a, a, 0, 0x1e, 0x00);
        }

        public static bool CalculateVidStep(byte step, bool maximum)
        {
            byte vid;
            float voltage;
            bool known = true;

            switch (step)
            {
                case 0:
                    vid = 0x02;
                    voltage = 1.00f;
                    break;
                case 1:
                    vid = 0x1e;
                    voltage = 0.875f;
                    break;
                case 2:
                    vid = 0x1c;
                    voltage = 0.75f;
                    break;
                case 3:
                    vid = 0x1a;
                    voltage = 0.625f;
                    break;
                case 4:
                    vid = 0x18;
                    voltage = 0.5f;
                    break;
                case 5:
                    vid = 0x16;
                    voltage = 0.375f;
                    break;
                case 6:
                    vid = 0x14;
                    voltage = 0.25f;
                    break;
                case 7:
                    vid = 0x12;
                    voltage = 0.125f;
                    break;
                default:
                    vid = 0x02;
                    voltage = 1.00f;
                    known = false;
                    break;
            }

            if (maximum)
            {
                MaxVidIndex = vid;
                MaxVoltage = voltage;
            }
            else
            {
                MinVidIndex = vid;
                MinVoltage = voltage;
            }
            return known;
        }
    }
}
