/*
 * Holds, for one thermal zone, a record for each known setting. Each record is created with its
 * own key so InitializeCoreZones can read it. Status is the entry handle when the value was read
 * and zero otherwise, and Value is the raw number returned. CurrentTemperature also carries a
 * redirect to a profile sensor, and CoreReading holds the per-core sample for zones built from
 * CoreSensor.
 */
using Notebook_Hardware_Control;

namespace Notebook_Hardware_Control
{
    partial class ThermalController
    {
        public class ThermalSettings
        {
            private const string ActiveCoolingCaption = "Active Cooling Temperature ";
            private const string CriticalCaption = "Critical Temperature";
            private const string HotCaption = "Hot Temperature";
            private const string PassiveCoolingCaption = "Passive Cooling Temperature";
            private const string RelativeCaption = "Relative Temperature Values";
            private const string PassiveConstantCaption = "Thermal constant for Passive cooling ";
            private const string ActualCaption = "Actual Temperature";
            private const string PassiveSamplingCaption = "Thermal sampling period for Passive cooling";
            private const string SensorThresholdCaption = "Temperature Sensor Threshold";
            private const string PollingCaption = "Thermal Zone Polling frequency";
            private const string CoreCaption = "Actual Core Temperature";
            /// <summary>
            /// Each field is filled by the switch case whose ThermalKeys constant shares its name.
            /// For example, HotTemperatureKey fills HotTemperatureData even though its type is
            /// ActiveCooling2.
            /// </summary>
            public ActiveCooling0 ActiveCoolingData = new ActiveCooling0();
            public ActiveCooling1 ActiveCoolingHysteresisData = new ActiveCooling1();
            public ActiveCooling2 HotTemperatureData = new ActiveCooling2();
            public ActiveCooling3 HotTemperatureHysteresisData = new ActiveCooling3();
            public ActiveCooling4 PassiveCoolingData = new ActiveCooling4();
            public ActiveCooling5 PassiveCoolingHysteresisData = new ActiveCooling5();
            public ActiveCooling6 CoreTemperatureData = new ActiveCooling6();
            public ActiveCooling7 CoreTemperatureHysteresisData = new ActiveCooling7();
            public ActiveCooling8 SensorThresholdData = new ActiveCooling8();
            public ActiveCooling9 PollingFrequencyData = new ActiveCooling9();
            public CriticalTemperature CriticalTemperatureData = new CriticalTemperature();
            public HotTemperature HotTemperatureEntryData = new HotTemperature();
            public PassiveTemperature ThermalRelativeData = new PassiveTemperature();
            public RelativeTemperature RelativeTemperatureData = new RelativeTemperature();
            public ThermalConstant1 PassiveConstantOneData = new ThermalConstant1();
            public ThermalConstant2 PassiveConstantTwoData = new ThermalConstant2();
            public CurrentTemperature ActualTemperatureData = new CurrentTemperature();
            public SamplingPeriod PassiveSamplingData = new SamplingPeriod();
            public SensorThreshold SensorTripData = new SensorThreshold();
            public PollingPeriod ZonePollingData = new PollingPeriod();
            public CoreReading CoreReadingData = new CoreReading();

            /// <summary>
            /// Key must stay equal to ThermalKeys.ActiveCoolingKey, because ReadSetting reads with
            /// this Key while the switch matches on the constant; the same holds for every record
            /// below.
            /// </summary>
            public class ActiveCooling0
            {
                public uint Key = 0x3043415F;
                public string Name = "2bb6b8c4ab7";
                public string Caption = "bdb6f69ca98";
                /// <summary>
                /// Nonzero only after a successful read; it holds the entry handle, not the value.
                /// </summary>
                public uint Status;
                /// <summary>
                /// Raw value as returned by HardwareAccess.TryReadFlag; only the actual-temperature
                /// value is converted anywhere in this code.
                /// </summary>
                public int Value;
            }

            public class ActiveCooling1
            {
                public uint Key = 0x3143415F;
                public string Name = "a86266bcfa0";
                public string Caption = "40012e3126e";
                public uint Status;
                public int Value;
            }

            public class ActiveCooling2
            {
                public uint Key = 0x3243415F;
                public string Name = "f601671fb47";
                public string Caption = "beab0489af0";
                public uint Status;
                public int Value;
            }

            public class ActiveCooling3
            {
                public uint Key = 0x3343415F;
                public string Name = "10ec712a6e7";
                public string Caption = "4383c48b4c1";
                public uint Status;
                public int Value;
            }

            public class ActiveCooling4
            {
                public uint Key = 0x3443415F;
                public string Name = "63c7eb5ce63";
                public string Caption = "a1f31dd7b78";
                public uint Status;
                public int Value;
            }

            public class ActiveCooling5
            {
                public uint Key = 0x3543415F;
                public string Name = "19e2b79eec3";
                public string Caption = "a008ca40c8b";
                public uint Status;
                public int Value;
            }

            /// <summary>
            /// Stored in CoreTemperatureData and keyed by CoreTemperatureKey; it is separate from
            /// the per-core sample in CoreReadingData.
            /// </summary>
            public class ActiveCooling6
            {
                public uint Key = 0x3643415F;
                public string Name = "1d9546f5f42";
                public string Caption = "496896c3ca4";
                public uint Status;
                public int Value;
            }

            public class ActiveCooling7
            {
                public uint Key = 0x3743415F;
                public string Name = "6d746f65988";
                public string Caption = "f99d75086b4";
                public uint Status;
                public int Value;
            }

            public class ActiveCooling8
            {
                public uint Key = 0x3843415F;
                public string Name = "0e73abb3250";
                public string Caption = "5368f1ca537";
                public uint Status;
                public int Value;
            }

            public class ActiveCooling9
            {
                public uint Key = 0x3943415F;
                public string Name = "7527e8b4471";
                public string Caption = "69d37abcb43";
                public uint Status;
                public int Value;
            }

            public class CriticalTemperature
            {
                public uint Key = 0x5452435F;
                public string Name = "212b85d7b06";
                public string Caption = "Critical Temperature";
                public uint Status;
                public int Value;
            }

            /// <summary>
            /// Stored in HotTemperatureEntryData under HotTemperatureEntryKey, separate from
            /// HotTemperatureData.
            /// </summary>
            public class HotTemperature
            {
                public uint Key = 0x544F485F;
                public string Name = "2e103bdf27b";
                public string Caption = "Hot Temperature";
                public uint Status;
                public int Value;
            }

            /// <summary>
            /// Stored in ThermalRelativeData under ThermalRelativeKey.
            /// </summary>
            public class PassiveTemperature
            {
                public uint Key = 0x5653505F;
                public string Name = "274dd1b0ff2";
                public string Caption = "5d119e6c578";
                public uint Status;
                public int Value;
            }

            public class RelativeTemperature
            {
                public uint Key = 0x5654525F;
                public string Name = "6e661185717";
                public string Caption = "Relative Temperature Values";
                public uint Status;
                public int Value;
            }

            /// <summary>
            /// ThermalConstant1 and ThermalConstant2 differ only in key and caption and go to
            /// PassiveConstantOneData and PassiveConstantTwoData.
            /// </summary>
            public class ThermalConstant1
            {
                public uint Key = 0x3143545F;
                public string Name = "39e0982da1a";
                public string Caption = "Thermal constant for Passive cooling 1";
                public uint Status;
                public int Value;
            }

            public class ThermalConstant2
            {
                public uint Key = 0x3243545F;
                public string Name = "0af6528cb5f";
                public string Caption = "Thermal constant for Passive cooling 2";
                public uint Status;
                public int Value;
            }

            /// <summary>
            /// The only setting that yields a zone temperature; a nonzero Status or a set
            /// UseProfile makes the zone count as measured in BuildCoreMap.
            /// </summary>
            public class CurrentTemperature
            {
                public uint Key = 0x504D545F;
                public string Name = "6b3ce5346e6";
                public string Caption = "Actual Temperature";
                public uint Status;
                /// <summary>
                /// Last raw reading in tenths of a kelvin; DeciKelvinToCelsius converts it when
                /// ReadZoneTemperature returns it.
                /// </summary>
                public int Value;
                /// <summary>
                /// When set, ReadZoneTemperature first reads
                /// ProfileLoader.Devices[DeviceIndex].Children[SensorIndex], and reads the hardware
                /// only if that list is null or the device is inactive.
                /// </summary>
                public bool UseProfile;
                /// <summary>
                /// Indices into ProfileLoader.Devices and that device's Children, used only when
                /// UseProfile is set.
                /// </summary>
                public int DeviceIndex;
                public int SensorIndex;
            }

            public class SamplingPeriod
            {
                public uint Key = 0x5053545F;
                public string Name = "2c69ba2ec61";
                public string Caption = "Thermal sampling period for Passive cooling";
                public uint Status;
                public int Value;
            }

            /// <summary>
            /// Stored in SensorTripData under SensorTripKey, separate from SensorThresholdData,
            /// which is an ActiveCooling8.
            /// </summary>
            public class SensorThreshold
            {
                public uint Key = 0x5453545F;
                public string Name = "6ac40af8a90";
                public string Caption = "Temperature Sensor Threshold";
                public uint Status;
                public int Value;
            }

            /// <summary>
            /// Stored in ZonePollingData under ZonePollingKey, separate from PollingFrequencyData,
            /// which is an ActiveCooling9.
            /// </summary>
            public class PollingPeriod
            {
                public uint Key = 0x505A545F;
                public string Name = "10105f3fc1d";
                public string Caption = "Thermal Zone Polling frequency";
                public uint Status;
                public int Value;
            }

            /// <summary>
            /// Filled only for the zones appended per core; ReadZoneTemperature checks IsCore
            /// before any hardware read.
            /// </summary>
            public class CoreReading
            {
                public string Caption = CoreCaption;
                /// <summary>
                /// Copy of CoreSensor.Temperatures[CoreIndex], refreshed on each
                /// ReadZoneTemperature call for this zone.
                /// </summary>
                public int Celsius;
                /// <summary>
                /// Position of this core in CoreSensor.Temperatures, counting from 0 in the order
                /// the zones were appended.
                /// </summary>
                public int CoreIndex;
                public bool IsCore;
            }
        }
    }
}
