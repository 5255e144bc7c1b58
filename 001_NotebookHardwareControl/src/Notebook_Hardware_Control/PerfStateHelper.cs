/*
 * Holds the clock-modulation codes chosen for AC and battery power, and writes the code matching
 * the current power source to register 0x19a. SetModulationStep only stores a code and its duty
 * fraction for one power source. Nothing reaches the hardware until SetPerformanceLimit is called.
 */
namespace Notebook_Hardware_Control
{
    public class PerfStateHelper
    {
        public static bool ServiceEnabled = false;

        /// <summary>
        /// Both codes start at 0x02, the step-0 code, with fractions of 1.00 to match.
        /// </summary>
        public static byte AcModulationCode = 2;

        public static byte DcModulationCode = 2;

        public static float AcModulation = 1.00f;

        public static float DcModulation = 1.00f;

        public static bool SetPerformanceLimit()
        {
            // The battery code is the default and is replaced only when BatteryMonitor reports AC
            // power.
            uint a = DcModulationCode;
            if (BatteryMonitor.OnAcPower)
            {
                a = AcModulationCode;
            }
            return MsrAccess.TryWriteBits(0x19a, a, 0, 0x1e, 0x00);
        }

        public static bool SetModulationStep(byte step, bool onAc)
        {
            byte code;
            float fraction;
            bool known = true;

            // Step n from 1 to 7 gives code 0x20 - 2n and fraction (8 - n) / 8; for example, step
            // 3 gives 0x1a and 0.625. Step 0 uses 0x02 with fraction 1.00.
            switch (step)
            {
                case 0:
                    code = 0x02;
                    fraction = 1.00f;
                    break;
                case 1:
                    code = 0x1e;
                    fraction = 0.875f;
                    break;
                case 2:
                    code = 0x1c;
                    fraction = 0.75f;
                    break;
                case 3:
                    code = 0x1a;
                    fraction = 0.625f;
                    break;
                case 4:
                    code = 0x18;
                    fraction = 0.5f;
                    break;
                case 5:
                    code = 0x16;
                    fraction = 0.375f;
                    break;
                case 6:
                    code = 0x14;
                    fraction = 0.25f;
                    break;
                case 7:
                    code = 0x12;
                    fraction = 0.125f;
                    break;
                default:
                    // An unknown step still overwrites the chosen power source with the step-0
                    // values. Only the false return tells the caller that the step was rejected.
                    code = 0x02;
                    fraction = 1.00f;
                    known = false;
                    break;
            }

            if (onAc)
            {
                AcModulationCode = code;
                AcModulation = fraction;
            }
            else
            {
                DcModulationCode = code;
                DcModulation = fraction;
            }
            return known;
        }
    }
}
