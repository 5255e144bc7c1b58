/*
 * Discovers thermal zones, reads their settings and keeps a table of current temperatures in
 * static state. InitializeCoreZones finds zone entries through HardwareAccess under one of two
 * search paths and expands them with all nested child entries. It reads each zone's known settings
 * into a ThermalSettings, appends one zone per core when CoreSensor is enabled, and then calls
 * BuildCoreMap. BuildCoreMap lists the zones that yield a temperature and picks the hottest one as
 * current. RefreshTemperatures later re-reads only those listed zones, and ResetState returns
 * everything to the starting state.
 */
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Management;

namespace Notebook_Hardware_Control
{
    partial class ThermalController
    {
        public static bool IsInitialized = false;
        /// <summary>
        /// CoreTemperatures and CoreZoneIndices run in parallel: entry i holds the Celsius reading
        /// of zone CoreZoneIndices[i]. Both start with length one, so GetCurrentCoreTemperature
        /// returns 0 before initialization.
        /// </summary>
        public static int[] CoreTemperatures = new int[1];
        public static int[] CoreZoneIndices = new int[1];
        /// <summary>
        /// Index into CoreTemperatures, not into Zones; only BuildCoreMap and ResetState change it.
        /// </summary>
        public static int CurrentCoreIndex = 0;
        public const byte ReservedLimitA = 80;
        public static byte ReservedFlagA = 0;
        public const byte ReservedLimitB = 95;
        public const byte ReservedLimitC = 105;
        public const byte ReservedLimitD = 110;
        public static byte ReservedFlagB = 0;
        /// <summary>
        /// The first CoreSensor.ZoneCount entries are hardware zones and the entries after them are
        /// per-core zones.
        /// </summary>
        public static ThermalController.ThermalZone[] Zones = null;

        public static int GetCurrentCoreTemperature()
        {
            return CoreTemperatures[CurrentCoreIndex];
        }

        public static bool InitializeCoreZones()
        {
            bool found = false;
            // The second path is searched only when the first yields null or no entries. Either
            // result is expanded with nested children, so ZoneCount counts descendants too.
            HardwareAccess.Entry[] objects = FindObjects(new uint[] { ThermalKeys.SampleSeedA });
            if ((objects != null) && (objects.Length > 0))
            {
                objects = AppendChildren(objects);
                CoreSensor.ZoneCount = objects.Length;
                found = true;
            }
            if (!found)
            {
                objects = FindObjects(new uint[] { ThermalKeys.SampleSeedB });
                if ((objects != null) && (objects.Length > 0))
                {
                    objects = AppendChildren(objects);
                    CoreSensor.ZoneCount = objects.Length;
                    found = true;
                }
            }
            // Runs even when no hardware zones were found, so per-core readings alone are enough
            // to continue.
            CoreSensor.CaptureSamples();
            if (CoreSensor.Enabled)
            {
                found = true;
            }
            if (!found)
            {
                IsInitialized = false;
                return false;
            }
            // Each array element is a struct, so the assignments below write into the array slot
            // directly.
            Zones = new ThermalController.ThermalZone[CoreSensor.ZoneCount + CoreSensor.CoreCount];
            if (objects != null)
            {
                for (int zone = 0; zone < objects.Length; zone++)
                {
                    // Status holds the zone's own handle; ReadZoneTemperature treats zero as no
                    // hardware read.
                    Zones[zone].Status = objects[zone].Value;
                    Zones[zone].Label = ThermalKeys.DecodeFourCc(objects[zone].Key);
                    Zones[zone].Settings = new ThermalController.ThermalSettings();
                    // A zone whose first device info node has Value03 zero, or that has no
                    // entries, keeps default settings with every Status zero.
                    HardwareAccess.DeviceInfo[] nodes = HardwareAccess.GetDeviceInfo(Zones[zone].Status);
                    if (nodes[0].Value03 == 0u)
                    {
                        continue;
                    }
                    HardwareAccess.Entry[] methods = HardwareAccess.GetEntries(nodes[0].Value03, 0u, true, 524288u, 0);
                    if (methods == null)
                    {
                        continue;
                    }
                    // ThermalSettings is a class, so this local refers to the object stored in the
                    // zone and the reads below write through it.
                    ThermalSettings settings = Zones[zone].Settings;
                    uint zoneHandle = Zones[zone].Status;
                    for (int method = 0; method < methods.Length; method++)
                    {
                        uint handle = methods[method].Value;
                        // Entries whose key matches no case are ignored, and a key seen twice lets
                        // the later entry replace the earlier result. Each read uses the setting's
                        // own Key against the zone handle; the entry's handle is only recorded as
                        // Status when the read succeeds.
                        switch (methods[method].Key)
                        {
                            case ThermalKeys.ActiveCoolingKey:
                                settings.ActiveCoolingData.Status = ReadSetting(ref settings.ActiveCoolingData.Value, settings.ActiveCoolingData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.ActiveCoolingHysteresisKey:
                                settings.ActiveCoolingHysteresisData.Status = ReadSetting(ref settings.ActiveCoolingHysteresisData.Value, settings.ActiveCoolingHysteresisData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.HotTemperatureKey:
                                settings.HotTemperatureData.Status = ReadSetting(ref settings.HotTemperatureData.Value, settings.HotTemperatureData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.HotTemperatureHysteresisKey:
                                settings.HotTemperatureHysteresisData.Status = ReadSetting(ref settings.HotTemperatureHysteresisData.Value, settings.HotTemperatureHysteresisData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.PassiveCoolingKey:
                                settings.PassiveCoolingData.Status = ReadSetting(ref settings.PassiveCoolingData.Value, settings.PassiveCoolingData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.PassiveCoolingHysteresisKey:
                                settings.PassiveCoolingHysteresisData.Status = ReadSetting(ref settings.PassiveCoolingHysteresisData.Value, settings.PassiveCoolingHysteresisData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.CoreTemperatureKey:
                                settings.CoreTemperatureData.Status = ReadSetting(ref settings.CoreTemperatureData.Value, settings.CoreTemperatureData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.CoreTemperatureHysteresisKey:
                                settings.CoreTemperatureHysteresisData.Status = ReadSetting(ref settings.CoreTemperatureHysteresisData.Value, settings.CoreTemperatureHysteresisData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.SensorThresholdKey:
                                settings.SensorThresholdData.Status = ReadSetting(ref settings.SensorThresholdData.Value, settings.SensorThresholdData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.PollingFrequencyKey:
                                settings.PollingFrequencyData.Status = ReadSetting(ref settings.PollingFrequencyData.Value, settings.PollingFrequencyData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.CriticalTemperatureKey:
                                settings.CriticalTemperatureData.Status = ReadSetting(ref settings.CriticalTemperatureData.Value, settings.CriticalTemperatureData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.HotTemperatureEntryKey:
                                settings.HotTemperatureEntryData.Status = ReadSetting(ref settings.HotTemperatureEntryData.Value, settings.HotTemperatureEntryData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.ThermalRelativeKey:
                                settings.ThermalRelativeData.Status = ReadSetting(ref settings.ThermalRelativeData.Value, settings.ThermalRelativeData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.RelativeTemperatureKey:
                                settings.RelativeTemperatureData.Status = ReadSetting(ref settings.RelativeTemperatureData.Value, settings.RelativeTemperatureData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.PassiveConstantOneKey:
                                settings.PassiveConstantOneData.Status = ReadSetting(ref settings.PassiveConstantOneData.Value, settings.PassiveConstantOneData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.PassiveConstantTwoKey:
                                settings.PassiveConstantTwoData.Status = ReadSetting(ref settings.PassiveConstantTwoData.Value, settings.PassiveConstantTwoData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.ActualTemperatureKey:
                                settings.ActualTemperatureData.Status = ReadSetting(ref settings.ActualTemperatureData.Value, settings.ActualTemperatureData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.PassiveSamplingKey:
                                settings.PassiveSamplingData.Status = ReadSetting(ref settings.PassiveSamplingData.Value, settings.PassiveSamplingData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.SensorTripKey:
                                settings.SensorTripData.Status = ReadSetting(ref settings.SensorTripData.Value, settings.SensorTripData.Key, handle, zoneHandle);
                                break;
                            case ThermalKeys.ZonePollingKey:
                                settings.ZonePollingData.Status = ReadSetting(ref settings.ZonePollingData.Value, settings.ZonePollingData.Key, handle, zoneHandle);
                                break;
                        }
                    }
                }
            }
            // Per-core zones take the slots after the hardware zones and are labelled "Core 0",
            // "Core 1" and so on. Their Status stays zero, so only CoreSensor supplies their
            // readings.
            if (CoreSensor.Enabled)
            {
                int core = 0;
                for (int zone = CoreSensor.ZoneCount; zone < Zones.Length; zone++)
                {
                    Zones[zone].Status = 0u;
                    Zones[zone].Label = "Core " + core;
                    Zones[zone].Settings = new ThermalController.ThermalSettings();
                    Zones[zone].Settings.CoreReadingData.Celsius = CoreSensor.Temperatures[core];
                    Zones[zone].Settings.CoreReadingData.IsCore = true;
                    Zones[zone].Settings.CoreReadingData.CoreIndex = core;
                    core++;
                }
            }
            // Even with zones present, initialization fails if none of them can report a
            // temperature.
            if (!BuildCoreMap())
            {
                IsInitialized = false;
                return false;
            }
            IsInitialized = true;
            return true;
        }

        /// <summary>
        /// Counts measured zones first so both arrays are sized exactly, then fills them in zone
        /// order while tracking the hottest. For example, readings 45, 62, 62 give CurrentCoreIndex
        /// 1, since only a strictly higher value moves it. If no reading is above 0,
        /// CurrentCoreIndex keeps its previous value. When no zone is measured it returns false and
        /// clears IsInitialized, leaving the arrays as they were.
        /// </summary>
        public static bool BuildCoreMap()
        {
            int count = 0;
            for (int zone = 0; zone < Zones.Length; zone++)
            {
                if (IsMeasuredZone(zone))
                {
                    count++;
                }
            }
            if (count == 0)
            {
                IsInitialized = false;
                return false;
            }
            CoreTemperatures = new int[count];
            CoreZoneIndices = new int[count];
            int index = 0;
            int highest = 0;
            for (int zone = 0; zone < Zones.Length; zone++)
            {
                if (!IsMeasuredZone(zone))
                {
                    continue;
                }
                CoreZoneIndices[index] = zone;
                int temperature = ReadZoneTemperature(zone);
                CoreTemperatures[index] = temperature;
                if (highest < temperature)
                {
                    highest = temperature;
                    CurrentCoreIndex = index;
                }
                index++;
            }
            return true;
        }

        /// <summary>
        /// A zone counts as measured if its actual-temperature setting was read, it is redirected
        /// to a profile sensor, or it is a per-core zone.
        /// </summary>
        private static bool IsMeasuredZone(int zone)
        {
            return (Zones[zone].Settings.ActualTemperatureData.Status != 0u)
                || Zones[zone].Settings.ActualTemperatureData.UseProfile
                || Zones[zone].Settings.CoreReadingData.IsCore;
        }

        /// <summary>
        /// Restores the starting sizes of one so GetCurrentCoreTemperature keeps returning 0;
        /// CoreSensor state is left as it is.
        /// </summary>
        public static void ResetState()
        {
            IsInitialized = false;
            Zones = null;
            CoreTemperatures = new int[1];
            CoreZoneIndices = new int[1];
            CurrentCoreIndex = 0;
        }

        /// <summary>
        /// Resolves a key path to a handle, then lists the entries under its first device info
        /// node. Returns null when the query fails, the path is not found, no device info exists or
        /// that node's Value03 is zero.
        /// </summary>
        private static HardwareAccess.Entry[] FindObjects(uint[] path)
        {
            bool partialMatch = false;
            uint depth = 0u;
            bool found = false;
            uint handle = 0u;
            bool success = HardwareAccess.QueryStatus(path, ref partialMatch, ref depth, ref found, ref handle);
            if (success == false || !found)
            {
                return null;
            }
            HardwareAccess.DeviceInfo[] nodes = HardwareAccess.GetDeviceInfo(handle);
            if (nodes == null)
            {
                return null;
            }
            if (nodes[0].Value03 != 0u)
            {
                return HardwareAccess.GetEntries(nodes[0].Value03, 0u, true, 851968u, 0);
            }
            return null;
        }

        /// <summary>
        /// Appends every descendant of the given entries after them, depth first. The loop stops at
        /// the original count, and the recursive call expands deeper levels. For example, A with
        /// child A1 (which has child A2) and B with child B1 yields A, B, A1, A2, B1. Entries with
        /// Value03 zero or no children add nothing.
        /// </summary>
        private static HardwareAccess.Entry[] AppendChildren(HardwareAccess.Entry[] objects)
        {
            int count = objects.Length;
            for (int index = 0; index < count; index++)
            {
                HardwareAccess.DeviceInfo[] nodes = HardwareAccess.GetDeviceInfo(objects[index].Value);
                if (nodes[0].Value03 == 0u)
                {
                    continue;
                }
                HardwareAccess.Entry[] children = HardwareAccess.GetEntries(nodes[0].Value03, 0u, true, 851968u, 0);
                if (children == null)
                {
                    continue;
                }
                if (children.Length <= 0)
                {
                    continue;
                }
                children = AppendChildren(children);
                HardwareAccess.Entry[] merged = new HardwareAccess.Entry[objects.Length + children.Length];
                for (int position = 0; position < objects.Length; position++)
                {
                    merged[position] = objects[position];
                }
                int next = objects.Length;
                for (int position = 0; position < children.Length; position++)
                {
                    merged[next++] = children[position];
                }
                objects = merged;
            }

            return objects;
        }

        /// <summary>
        /// Returns the entry handle when the value was read and 0 otherwise, so a nonzero Status
        /// marks a setting whose Value was filled.
        /// </summary>
        private static uint ReadSetting(ref int value, uint key, uint handle, uint zoneHandle)
        {
            return (HardwareAccess.TryReadFlag(key, zoneHandle, ref value)) ? handle : 0u;
        }

        /// <summary>
        /// Refreshes the per-core samples first so core zones copy fresh values below. It expects a
        /// successful InitializeCoreZones, because it indexes Zones through CoreZoneIndices.
        /// CurrentCoreIndex is not recomputed here.
        /// </summary>
        public static void RefreshTemperatures()
        {
            int index = 0;
            if (CoreSensor.Enabled)
            {
                CoreSensor.RefreshSamples();
            }
            for (index = 0; index < CoreZoneIndices.Length; index++)
            {
                CoreTemperatures[index] = ReadZoneTemperature(CoreZoneIndices[index]);
            }
        }

        /// <summary>
        /// Tries the sources in order: profile sensor, per-core sample, hardware read. A profile
        /// zone whose device list is null or whose device is inactive falls through to the later
        /// sources, and a zone with none of them reads 0.
        /// </summary>
        private static int ReadZoneTemperature(int zone)
        {
            if (Zones[zone].Settings.ActualTemperatureData.UseProfile)
            {
                if (ProfileLoader.Devices != null)
                {
                    int device = Zones[zone].Settings.ActualTemperatureData.DeviceIndex;
                    int sensor = Zones[zone].Settings.ActualTemperatureData.SensorIndex;

                    if (ProfileLoader.Devices[device].IsActive)
                    {
                        return (int)ProfileLoader.Devices[device].Children[sensor].ValueField.GetValue(null);
                    }
                }
            }

            if (Zones[zone].Settings.CoreReadingData.IsCore)
            {
                // Also stores the sample in the zone's settings, so CoreReadingData holds the
                // latest core value.
                Zones[zone].Settings.CoreReadingData.Celsius = ThermalController.CoreSensor.Temperatures[Zones[zone].Settings.CoreReadingData.CoreIndex];
                return Zones[zone].Settings.CoreReadingData.Celsius;
            }

            if (Zones[zone].Status != 0)
            {
                // The raw reading is kept in ActualTemperatureData.Value in tenths of a kelvin and
                // converted on return; a failed read yields 0.
                if (HardwareAccess.TryReadFlag(Zones[zone].Settings.ActualTemperatureData.Key, Zones[zone].Status, ref Zones[zone].Settings.ActualTemperatureData.Value))
                {
                    return DeciKelvinToCelsius(Zones[zone].Settings.ActualTemperatureData.Value);
                }
                return 0;
            }

            return 0;
        }

        /// <summary>
        /// Uses integer division, which truncates toward zero: 3032 gives 30, 3037 gives 30, 2700
        /// gives -3.
        /// </summary>
        public static int DeciKelvinToCelsius(int deciKelvin)
        {
            return (deciKelvin - 2732) / 10;
        }
    }
}
