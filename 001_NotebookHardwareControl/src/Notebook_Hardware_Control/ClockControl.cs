/*
 * Detects and controls a graphics driver's power-saving feature and reads its clock values through
 * native calls into atipdlxx.dll. Initialize must run first. It probes the feature, the clock data
 * and the number of performance states, and records the results in the static flags at the bottom
 * of the class and in Clocks. Apply later sends the requested on/off setting and the AC, DC and
 * low-battery state choices to the driver, then refreshes Clocks. The nested AtiPowerPlay class
 * wraps each native call and keeps a swappable table that turns state indexes into driver values.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace Notebook_Hardware_Control
{
    public class ClockControl
    {
        /// <summary>
        /// Returns false at once when atiadlxx.dll is absent from the system directory, and then
        /// leaves every other flag at its prior value. Otherwise Available ends true if either the
        /// power-saving option or the clock data could be read.
        /// </summary>
        public static bool Initialize()
        {
            if(!System.IO.File.Exists(Environment.SystemDirectory + "\\atiadlxx.dll"))
            {
                Available = false;
                return false;
            }

            Available = false;
            PowerPlaySupported = AtiPowerPlay.ReadPowerPlay(ref PowerPlayEnabled);
            ClockInfoAvailable = AtiPowerPlay.ReadClockInfo();
            // Performance states are probed only when the power-saving option could be read.
            // ReadPowerCaps stores the count even when it reports no support.
            if (PowerPlaySupported)
                PerformanceStatesSupported = AtiPowerPlay.ReadPowerCaps(ref PerformanceStateCount);
            if (ClockInfoAvailable)
            {
                OemBridge.AtiGraphics = true;
                // Each limit is the current clock plus a fifth, using integer division: 500 gives
                // 500 + 100 = 600, and 499 gives 499 + 99 = 598.
                Clocks.EngineClockLimit = Clocks.EngineClock + Clocks.EngineClock / 5u;
                Clocks.MemoryClockLimit = Clocks.MemoryClock + Clocks.MemoryClock / 5u;
            }
            if (PowerPlaySupported || ClockInfoAvailable)
                Available = true;
            return Available;
        }

        /// <summary>
        /// Changes nothing in the driver unless Initialize detected the feature and Enabled is set.
        /// When PowerPlayRequested is set, the feature is switched on and AcState, DcState and
        /// LowBatteryState are sent if state control is supported; otherwise the feature is
        /// switched off.
        /// </summary>
        public static void Apply()
        {
            if (PowerPlaySupported && Enabled)
            {
                if (PowerPlayRequested)
                {
                    AtiPowerPlay.SetPowerPlay(true, ref PowerPlayEnabled);
                    if (PerformanceStatesSupported)
                        AtiPowerPlay.SetPerformanceStates(AcState, DcState, LowBatteryState);
                }
                else AtiPowerPlay.SetPowerPlay(false, ref PowerPlayEnabled);
            }
            // Re-reads the clocks after any change, so Clocks holds the driver's current values.
            if (ClockInfoAvailable) AtiPowerPlay.ReadClockInfo();
        }

        /// <summary>
        /// Static wrappers around the driver's power functions. Every native call runs in a try
        /// block, so a missing library or entry point gives a failure result instead of an
        /// exception.
        /// </summary>
        public class AtiPowerPlay
        {
            [DllImport("atipdlxx.dll", EntryPoint = "ATIDL_GetPowerOptions")]
            private static extern int ATIDL_GetPowerOptions(int index, byte[] data);

            [DllImport("atipdlxx.dll", EntryPoint = "ATIDL_SetPowerOptions")]
            private static extern int ATIDL_SetPowerOptions(int index, byte[] data);

            [DllImport("atipdlxx.dll", EntryPoint = "ATIDL_GetClockInfo")]
            private static extern int ATIDL_GetClockInfo(int index, uint[] data);

            [DllImport("atipdlxx.dll", EntryPoint = "ATIDL_GetPowerCaps")]
            private static extern int ATIDL_GetPowerCaps(int index, byte[] data);

            [DllImport("atipdlxx.dll", EntryPoint = "ATIDL_SetPowerSavingPreference")]
            private static extern int ATIDL_SetPowerSavingPreference(int index, int powerSource, uint performanceState, int data);

            [DllImport("atipdlxx.dll", EntryPoint = "ATIDL_GetPowerSavingPreference")]
            private static extern int ATIDL_GetPowerSavingPreference(int index, int powerSource, ref uint performanceState, ref uint data);

            /// <summary>
            /// Driver power-source codes in the order AC, DC, low battery, matching how the read
            /// and write methods below use indexes 0, 1 and 2.
            /// </summary>
            private static readonly int[] PowerSources= { 1, 2, 3 };
            /// <summary>
            /// Fills Clocks from a ten-value buffer only when the call returns 0. On failure Clocks
            /// keeps its previous values.
            /// </summary>
            public static bool ReadClockInfo()
            {
                uint[] data = new uint[10];
                // The first element is set to 40, which is the byte size of the ten-element uint
                // buffer.
                data[0] = 40;
                int result;

                try
                { result = ATIDL_GetClockInfo(0, data); }
                catch
                { result = -1; }

                if (result == 0)
                {
                    ClockControl.Clocks.EngineClock = data[2];
                    ClockControl.Clocks.EngineClockMin = data[3];
                    ClockControl.Clocks.EngineClockMax = data[4];
                    ClockControl.Clocks.MemoryClock = data[6];
                    ClockControl.Clocks.MemoryClockMin = data[7];
                    ClockControl.Clocks.MemoryClockMax = data[8];
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Reads the option block, changes byte 4 only if it differs from the request, and
            /// writes the block back. On success, state holds the resulting setting. If the read or
            /// the write fails, state keeps its old value and false is returned.
            /// </summary>
            public static bool SetPowerPlay(bool enable, ref bool state)
            {
                byte[] options = new byte[16];
                // The first byte is set to the buffer length, 16.
                options[0] = 16;
                int result;

                try
                { result = ATIDL_GetPowerOptions(0, options); }
                catch
                { result = -1; }

                if (result != 0)
                    return false;

                if (options[4] == 0)
                {
                    if (enable)
                    {
                        options[4] = 1;
                        if (!WritePowerOptions(options))
                            return false;
                        state = true;
                    }
                    else
                        state = false;
                }
                else
                {
                    if (enable)
                        state = true;
                    else
                    {
                        options[4] = 0;
                        if (!WritePowerOptions(options))
                            return false;
                        state = false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Sends the modified option block. Returns true only when the driver returns 0.
            /// </summary>
            private static bool WritePowerOptions(byte[] options)
            {
                int result;

                try
                { result = ATIDL_SetPowerOptions(0, options); }
                catch
                { result = -1; }

                if (result != 0)
                    return false;
                else
                    return true;
            }

            /// <summary>
            /// Reports through state whether byte 4 of the option block is nonzero. State is left
            /// untouched when the read fails.
            /// </summary>
            public static bool ReadPowerPlay(ref bool state)
            {
                byte[] options = new byte[16];
                options[0] = 16;
                int result;

                try
                { result = ATIDL_GetPowerOptions(0, options); }
                catch
                { result = -1; }

                if (result != 0)
                    return false;

                if (options[4] == 0)
                    state = false;
                else
                    state = true;
                return true;
            }

            /// <summary>
            /// Stores byte 4 of the capability block in stateCount whenever the call succeeds.
            /// Returns true only for more than one state, so a count of 0 or 1 means no state
            /// control.
            /// </summary>
            public static bool ReadPowerCaps(ref byte stateCount)
            {
                byte[] caps = new byte[16];
                caps[0] = 16;
                int result;

                try
                { result = ATIDL_GetPowerCaps(0, caps); }
                catch
                { result = -1; }

                if (result != 0)
                    return false;
                stateCount = caps[4];
                if (stateCount > 1)
                    return true;
                return false;
            }

            /// <summary>
            /// Reads the driver value for AC, DC and low battery in turn and converts each one to
            /// an index with FindStateIndex. Stops at the first failing call or unknown value. An
            /// unknown value resets that output to 0, and outputs filled earlier keep their new
            /// values.
            /// </summary>
            public static bool ReadPerformanceStates(ref int acState, ref int dcState, ref int lowBatteryState)
            {
                uint state = 0;
                uint flags = 0;
                int result = -1;
                try
                {
                    result = ATIDL_GetPowerSavingPreference(0, PowerSources[0], ref state, ref flags);
                    if (result != 0)
                        return false;
                    // A lookup here can switch stateTable as a side effect, which changes how
                    // later indexes map to driver values.
                    acState = FindStateIndex(state);
                    if (acState == -1)
                    {
                        acState = 0;
                        return false;
                    }

                    result = ATIDL_GetPowerSavingPreference(0, PowerSources[1], ref state, ref flags);
                    if (result != 0)
                        return false;
                    dcState = FindStateIndex(state);
                    if (dcState == -1)
                    {
                        dcState = 0;
                        return false;
                    }

                    result = ATIDL_GetPowerSavingPreference(0, PowerSources[2], ref state, ref flags);
                    if (result != 0)
                        return false;
                    lowBatteryState = FindStateIndex(state);
                    if (lowBatteryState == -1)
                    {
                        lowBatteryState = 0;
                        return false;
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Searches the active table, then switches to the other variant and searches once
            /// more. The switch is kept even when both searches miss. Example: with {1, 3, 2}
            /// active, value 4 is not found, so the table becomes {1, 4, 2} and index 1 is
            /// returned.
            /// </summary>
            private static int FindStateIndex(uint state)
            {
                bool swapped = false;
                while (true)
                {
                    for (int index = 0; index < stateTable.Length; index++)
                    {
                        if (state == stateTable[index])
                            return index;
                    }
                    if (swapped)
                        return -1;
                    SwapStateTable();
                    swapped = true;
                }
            }

            /// <summary>
            /// The two known mappings from index to driver value differ only at index 1.
            /// </summary>
            private static readonly uint[] StateTableA = { 1, 4, 2 };
            private static readonly uint[] StateTableB = { 1, 3, 2 };
            /// <summary>
            /// The active table starts with the same values as StateTableB, matching the starting
            /// stateTableVariant of 2.
            /// </summary>
            private static uint[] stateTable = { 1, 3, 2 };
            /// <summary>
            /// Toggles between the two variants: variant 1 selects StateTableA and variant 2
            /// selects StateTableB.
            /// </summary>
            private static void SwapStateTable()
            {
                if (stateTableVariant == 1)
                {
                    stateTableVariant = 2;
                    stateTable = StateTableB;
                }
                else
                {
                    stateTableVariant = 1;
                    stateTable = StateTableA;
                }
            }
            private static int stateTableVariant = 2;

            /// <summary>
            /// Tries once with the active table and, on failure, toggles the table and tries again.
            /// The table stays toggled after the second attempt whatever its outcome.
            /// </summary>
            public static bool SetPerformanceStates(int acState, int dcState, int lowBatteryState)
            {
                bool success = TrySetPerformanceStates(acState, dcState, lowBatteryState);
                if (!success)
                {
                    SwapStateTable();
                    success = TrySetPerformanceStates(acState, dcState, lowBatteryState);
                }
                return success;
            }

            /// <summary>
            /// Reads the current indexes first and writes only the sources whose requested index
            /// differs, stopping at the first write the driver rejects. Each state indexes the
            /// three-entry stateTable, so it must be 0 to 2.
            /// </summary>
            private static bool TrySetPerformanceStates(int acState, int dcState, int lowBatteryState)
            {
                int currentAc = 0, currentDc = 0, currentLowBattery = 0;
                if (!ReadPerformanceStates(ref currentAc, ref currentDc, ref currentLowBattery))
                    return false;

                if (acState != currentAc)
                {
                    if (ATIDL_SetPowerSavingPreference(0, PowerSources[0], stateTable[acState], 0) != 0)
                        return false;
                }
                if (dcState != currentDc)
                {
                    if (ATIDL_SetPowerSavingPreference(0, PowerSources[1], stateTable[dcState], 0) != 0)
                        return false;
                }
                if (lowBatteryState != currentLowBattery)
                {
                    if (ATIDL_SetPowerSavingPreference(0, PowerSources[2], stateTable[lowBatteryState], 0) != 0)
                        return false;
                }
                return true;
            }

        }

        /// <summary>
        /// Clock values copied from the driver, plus the limits Initialize derives from them.
        /// </summary>
        public struct ClockInfo
        {
            public uint EngineClock;
            public uint EngineClockMin;
            public uint EngineClockMax;
            public uint MemoryClock;
            public uint MemoryClockMin;
            public uint MemoryClockMax;
            public uint EngineClockLimit;
            public uint MemoryClockLimit;
        }
        /// <summary>
        /// Initialize sets the detection flags. Enabled, PowerPlayRequested and the three state
        /// indexes are only read in this class, and they steer Apply.
        /// </summary>
        public static bool Available = false, PowerPlaySupported = false, Enabled = false, PerformanceStatesSupported = false;
        public static byte PerformanceStateCount, AcState, DcState, LowBatteryState;
        public static bool ClockInfoAvailable = false, PowerPlayEnabled = false, PowerPlayRequested = false;
        public static ClockInfo Clocks;
    }
}
