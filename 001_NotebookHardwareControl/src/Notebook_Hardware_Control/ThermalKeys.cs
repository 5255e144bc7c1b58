/*
 * Holds the 32-bit keys that name thermal entries and settings, and turns a key into its
 * four-character label. Each setting key equals the Key in the matching ThermalSettings class,
 * which lets InitializeCoreZones match entries by key.
 */
namespace Notebook_Hardware_Control
{
    partial class ThermalController
    {
        public class ThermalKeys
        {
            /// <summary>
            /// Search paths for FindObjects; B is tried only when A finds nothing.
            /// </summary>
            public const uint SampleSeedA = 0x5F5A545F;
            public const uint SampleSeedB = 0x5F42535F;
            public const uint CriticalTemperatureKey = 0x5452435F;
            public const uint HotTemperatureEntryKey = 0x544F485F;
            public const uint ThermalRelativeKey = 0x5653505F;
            public const uint RelativeTemperatureKey = 0x5654525F;
            public const uint PassiveConstantOneKey = 0x3143545F;
            public const uint PassiveConstantTwoKey = 0x3243545F;
            public const uint ActualTemperatureKey = 0x504D545F;
            public const uint PassiveSamplingKey = 0x5053545F;
            public const uint SensorTripKey = 0x5453545F;
            public const uint ZonePollingKey = 0x505A545F;
            public const uint ActiveCoolingKey = 0x3043415F;
            public const uint ActiveCoolingHysteresisKey = 0x3143415F;
            public const uint HotTemperatureKey = 0x3243415F;
            public const uint HotTemperatureHysteresisKey = 0x3343415F;
            public const uint PassiveCoolingKey = 0x3443415F;
            public const uint PassiveCoolingHysteresisKey = 0x3543415F;
            public const uint CoreTemperatureKey = 0x3643415F;
            public const uint CoreTemperatureHysteresisKey = 0x3743415F;
            public const uint SensorThresholdKey = 0x3843415F;
            public const uint PollingFrequencyKey = 0x3943415F;

            /// <summary>
            /// Takes the bytes from lowest to highest as characters, so 0x44434241 gives "ABCD".
            /// </summary>
            public static string DecodeFourCc(uint code)
            {
                return string.Concat("", (char)(byte)code, (char)(byte)(code >> 8), (char)(byte)(code >> 16), (char)(byte)(code >> 24));
            }
        }
    }
}
