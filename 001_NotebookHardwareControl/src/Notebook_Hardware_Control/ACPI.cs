/*
 * Finds the hardware profile that matches this computer, compiles its C# source into a library
 * when the library is missing or older than the source, loads it, and turns the public nested
 * types of its product class into device entries that are started, refreshed and closed through
 * reflection. TryLoad drives the chain: LoadProductAssembly calls FindProfileSource, which matches
 * an XML file name against the board, system and product makers and then calls ReadProfileXml and
 * CompileSource. InitializeDevices then fills Devices, and HardwareBridge binds the driver methods
 * before BindCallbacks wires the bridge delegates. All state is static and shared: Devices,
 * IsReady, IsUpdatePending, the PollScheduler timer and the BrightnessControl levels. ApplyDevice,
 * TickDevices and ProcessDevices assume TryLoad has succeeded.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Microsoft.CSharp;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// All members are static, so only one profile can be loaded at a time; Reset clears most of
    /// the state between loads.
    /// </summary>
    internal static class ProfileLoader
    {
        /// <summary>
        /// C# source appended to every compiled profile so that profile code can call a class named
        /// ACPI. Its _int stores a type and resolves each name in the given array with GetMethod
        /// into _mInfo. It returns -1 if any name is not found and -2 on an exception. The nested
        /// classes forward to _mInfo by fixed positions 0 to 21, so whatever calls _int must pass
        /// the names in that order. _getFieldFlags puts an access-size code in the low bits and ORs
        /// in 0x10 for Lock, 0x20 for WriteAsOnes and 0x40 for WriteAsZeros; "DWordAcc", "Lock",
        /// "WriteAsZeros" gives 3 | 0x10 | 0x40 = 0x53.
        /// </summary>
        private const string AcpiWrapperSource = "public static class ACPI{public static System.Type _Type = null;public static System.Reflection.MethodInfo[] _mInfo = null;public static int _int(System.Type _T, string[] _s){try{_Type = _T;_mInfo = new System.Reflection.MethodInfo[_s.Length];for (int i = 0; i < _s.Length; i++){_mInfo[i] = _Type.GetMethod(_s[i]);if (_mInfo[i] == null){return -1;}}return 0;}catch{return -2;}}public static class METHOD{public static bool Call(string method){return (bool)_mInfo[0].Invoke(_Type, new System.Object[] {method});}public static bool GetValue(string method, ref int value){object[] args = new object[] {method, value};bool result = (bool)_mInfo[1].Invoke(_Type, args);value = (int)args[1];return result;}public static bool SetValue(string method, int value){return (bool)_mInfo[2].Invoke(_Type, new System.Object[] {method, value});}public static bool SetValueWithReturn(string method, int value, ref int returnValue){object[] args = new object[] {method, value, returnValue};bool result = (bool)_mInfo[3].Invoke(_Type, args);returnValue = (int)args[2];return result;}public static bool Call(string method, int[] InArgument, int InArgumentCount, ref int[] OutArgument, int OutArgumentCount){object[] args = new object[] {method, InArgument, InArgumentCount, OutArgument, OutArgumentCount};bool result = (bool)_mInfo[4].Invoke(_Type, args);OutArgument = (int[])args[3];return result;}public static byte[] ReadData(string method){return (byte[])_mInfo[20].Invoke(_Type, new System.Object[] {method});}public static bool WriteData(string method, int index, int dataLength, byte[] data){return (bool)_mInfo[21].Invoke(_Type, new System.Object[] {method, index, dataLength, data});}}public static class PACKAGE{public static bool Read(string name, string path, ref int value){object[] args = new object[] {name, path, value};bool result = (bool)_mInfo[5].Invoke(_Type, args);value = (int)args[2];return result;}public static bool Write(string name, string path, int value){return (bool)_mInfo[6].Invoke(_Type, new System.Object[] {name, path, value});}public static bool Read(string method, string name, string path, ref int value){object[] args = new object[] {method, name, value, 2, 0, path};bool result = (bool)_mInfo[18].Invoke(_Type, args);value = (int)args[2];return result;}public static bool Write(string method, string name, string path, int value){return (bool)_mInfo[19].Invoke(_Type, new System.Object[] {method, name, value, 2, 0, path});}}public static class BUFFER{public static bool Read(string name, int index, ref byte value){object[] args = new object[] {name, index, value};bool result = (bool)_mInfo[7].Invoke(_Type, args);value = (byte)args[2];return result;}public static bool Write(string name, int index, byte value){return (bool)_mInfo[8].Invoke(_Type, new System.Object[] {name, index, value});}public static bool Read(string method, string name, int index, ref byte value){int ivalue = (int)value;object[] args = new object[] {method, name, ivalue, 1, index, null};bool result = (bool)_mInfo[18].Invoke(_Type, args);value = (byte)((int)args[2]);return result;}public static bool Write(string method, string name, int index, byte value){return (bool)_mInfo[19].Invoke(_Type, new System.Object[] {method, name, (int)value, 1, index, null});}}public static class NAME{public static bool Read(string name, ref int value){object[] args = new object[] {name, value};bool result = (bool)_mInfo[9].Invoke(_Type, args);value = (int)args[1];return result;}public static bool Write(string name, int value){return (bool)_mInfo[10].Invoke(_Type, new System.Object[] {name, value});}public static bool Read(string method, string name, ref int value){object[] args = new object[] {method, name, value, 0, 0, null};bool result = (bool)_mInfo[18].Invoke(_Type, args);value = (int)args[2];return result;}public static bool Write(string method, string name, int value){return (bool)_mInfo[19].Invoke(_Type, new System.Object[] {method, name, value, 0, 0, null});}}public static class FIELD{public static bool Read(string name, ref int value){object[] args = new object[] {name, value};bool result = (bool)_mInfo[11].Invoke(_Type, args);value = (int)args[1];return result;}public static bool Write(string name, int value){return (bool)_mInfo[12].Invoke(_Type, new System.Object[] {name, value});}public static bool WriteAdvanced(string name, int value, string function){return (bool)_mInfo[13].Invoke(_Type, new System.Object[] {name, value, function});}private static byte _getFieldFlags(string accessType, string lockRule, string updateRule){byte fieldFlags = 1;if (accessType == \"AnyAcc\"){fieldFlags = 0;}else if (accessType == \"WordAcc\"){fieldFlags = 2;}else if (accessType == \"DWordAcc\"){fieldFlags = 3;}else if (accessType == \"QWordAcc\"){fieldFlags = 4;}else if (accessType == \"BufferAcc\"){fieldFlags = 5;}if (lockRule == \"Lock\"){fieldFlags |= 0x10;}if (updateRule == \"WriteAsOnes\"){fieldFlags |= 0x20;}else if (updateRule == \"WriteAsZeros\"){fieldFlags |= 0x40;}return fieldFlags;}public static bool ReadByOffset(string name, ref int value, int offset, byte dataSize, string accessType, string lockRule, string updateRule){byte fieldFlags = _getFieldFlags(accessType, lockRule, updateRule);object[] args = new object[] {name, value, offset, dataSize, fieldFlags};bool result = (bool)_mInfo[14].Invoke(_Type, args);value = (int)args[1];return result;}public static bool ReadByOffset(string name, ref int value, int offset, byte dataSize){object[] args = new object[] {name, value, offset, dataSize, (byte)0x01};bool result = (bool)_mInfo[14].Invoke(_Type, args);value = (int)args[1];return result;}public static bool ReadByOffsetAdvanced(string name, ref int value, int offset, byte dataSize, string accessType, string lockRule, string updateRule, string function){byte fieldFlags = _getFieldFlags(accessType, lockRule, updateRule);object[] args = new object[] {name, value, offset, dataSize, fieldFlags, function};bool result = (bool)_mInfo[15].Invoke(_Type, args);value = (int)args[1];return result;}public static bool ReadByOffsetAdvanced(string name, ref int value, int offset, byte dataSize, string function){object[] args = new object[] {name, value, offset, dataSize, (byte)0x01, function};bool result = (bool)_mInfo[15].Invoke(_Type, args);value = (int)args[1];return result;}public static bool WriteByOffset(string name, int value, int offset, byte dataSize, string accessType, string lockRule, string updateRule){byte fieldFlags = _getFieldFlags(accessType, lockRule, updateRule);return (bool)_mInfo[16].Invoke(_Type, new System.Object[] {name, value, offset, dataSize, fieldFlags});}public static bool WriteByOffset(string name, int value, int offset, byte dataSize){return (bool)_mInfo[16].Invoke(_Type, new System.Object[] {name, value, offset, dataSize, (byte)0x01});}public static bool WriteByOffsetAdvanced(string name, int value, int offset, byte dataSize, string accessType, string lockRule, string updateRule, string function){byte fieldFlags = _getFieldFlags(accessType, lockRule, updateRule);return (bool)_mInfo[17].Invoke(_Type, new System.Object[] {name, value, offset, dataSize, fieldFlags, function});}public static bool WriteByOffsetAdvanced(string name, int value, int offset, byte dataSize, string function){return (bool)_mInfo[17].Invoke(_Type, new System.Object[] {name, value, offset, dataSize, (byte)0x01, function});}}}";

        /// <summary>
        /// TryLoad returns false at once while this is false.
        /// </summary>
        public static bool IsLoadRequested = false;
        /// <summary>
        /// Set by FindProfileSource to the base name of the matching XML file; it then also serves
        /// as the required XML root name and as the type name looked up in the loaded assembly.
        /// </summary>
        public static string ManufacturerName = null;
        public static string ProductName = null;
        /// <summary>
        /// The "file" attribute of the matched Model element, relative to the profile directory;
        /// the output library path is derived from it by dropping its last three characters.
        /// </summary>
        public static string ConfigFileName = null;
        /// <summary>
        /// Name of the nested type inside the manufacturer class that holds the device types; it is
        /// matched case-insensitively.
        /// </summary>
        public static string ProductClassName = null;
        /// <summary>
        /// True only after every step of TryLoad has succeeded; ProcessDevices does nothing while
        /// it is false.
        /// </summary>
        public static bool IsReady = false;
        /// <summary>
        /// Set to true whenever a profile init, refresh, child read or high-speed refresh method
        /// returns false; in this class only Reset sets it back to false.
        /// </summary>
        public static bool IsUpdatePending = false;
        private static HardwareBridge bridge = null;
        /// <summary>
        /// One entry per public nested type of the product class, in GetNestedTypes order.
        /// PollScheduler.ActiveIndices and the thermal zones store indices into this array, so it
        /// must not be reordered while those are in use.
        /// </summary>
        public static DeviceEntry[] Devices = null;
        /// <summary>
        /// Keywords rejected as whole words anywhere in the comment-stripped profile source.
        /// </summary>
        private static readonly string[] removeOperator = { "using", "namespace", "extern" };
        private static readonly string[] commonOperator = { "Boolean ", "Byte", "SByte", "UInt16", "UInt32", "UInt64", "UIntPtr", "Int16", "Int32", "Int64", "IntPtr", "Single", "Double", "Decimal", "Char", "String", "Object", "DateTime", "BitConverter", "Array", "Buffer", "TimeSpan" };
        /// <summary>
        /// Prefixes rejected as plain substrings anywhere in the comment-stripped profile source.
        /// </summary>
        private static readonly string[] nameSpaceOperator = { "Microsoft.", "MS.", "System." };

        /// <summary>
        /// Load the dll file that contains the execute programs
        /// </summary>
        public static bool TryLoad()
        {
            // Cleared first, so any failed step below leaves IsReady false; Devices may still hold
            // entries if the failure comes after InitializeDevices.
            IsReady = false;
            if (IsLoadRequested)
            {
                Assembly assembly = null;
                Type productType = null;
                // The order matters: the assembly and product type must exist before devices are
                // read, and callbacks are bound only after the bridge has bound its driver
                // methods.
                if (LoadProductAssembly(ref assembly, ref productType))
                {
                    if (InitializeDevices(productType))
                    {
                        bridge = new HardwareBridge();
                        if (bridge.BindDriverMethod(assembly))
                        {
                            BindCallbacks();
                            IsReady = true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        public static void Reset()
        {
            // The timer is stopped before Devices is set to null, so no high-speed tick can run
            // against a cleared array. ConfigFileName, ProductClassName and the thermal zones are
            // not cleared here.
            PollScheduler.StopTimer();
            BrightnessControl.ResetState();
            ManufacturerName = null;
            ProductName = null;
            IsReady = false;
            IsUpdatePending = false;
            Devices = null;
        }

        public static void StartPolling()
        {
            // Each device is applied with starting set to true. That keeps the timer disabled
            // until every high-speed device has joined, so the interval is already the smallest
            // one when it starts. Inactive devices are skipped without calling close.
            for (int i = 0; i < Devices.Length; i++)
            {
                ApplyDevice(i, true);
            }
            if (PollScheduler.IsRunning)
            {
                // The single enable after all devices have joined; ApplyDevice never enables it on
                // this path.
                PollScheduler.Timer.Enabled = true;
            }
        }

        /// <summary>
        /// Starts an active device or stops an inactive one. When starting is true, ApplyDevice
        /// leaves the timer disabled and does nothing for inactive devices. Because DeviceEntry is
        /// a struct, every access goes through Devices[index] so that writes land in the array
        /// element and not in a copy.
        /// </summary>
        public static void ApplyDevice(int index, bool starting)
        {
            if (Devices[index].IsActive)
            {
                if (Devices[index].HasInitialisation)
                {
                    // The initialisation flag is true while the child readers and init run, and it
                    // is set back to false afterwards, so profile code can tell the start-up calls
                    // from later ones.
                    Devices[index].InitialisationField.SetValue(null, true);
                }
                if (Devices[index].HasChildren)
                {
                    // Only children with an accessor that has a read method are run; each one's
                    // failure sets IsUpdatePending but does not stop the rest.
                    for (int child = 0; child < Devices[index].Children.Length; child++)
                    {
                        if (Devices[index].Children[child].HasAccessor && Devices[index].Children[child].Accessor.HasMethod)
                        {
                            ApplyChildDevice(index, child);
                        }
                    }
                }
                if (Devices[index].HasInit)
                {
                    bool initResult = (bool)Devices[index].InitMethod.Invoke(null, null);
                    // An entry is logged when logging is on, either for every call or only for
                    // failures when ShowOnlyErrors is set; the same test is used for every logged
                    // call in this file.
                    if (DebuggerWindow.DebugLog.IsLoggingEnabled && (!DebuggerWindow.DebugLog.ShowOnlyErrors || !initResult))
                    {
                        DebuggerWindow.DebugLog.AddEntry(DebuggerWindow.DebugLog.EntryKind.Operation22, initResult, ToDottedName(Devices[index].InitMethod.ReflectedType.FullName), null, 0, 0, 0);
                    }
                    if (!initResult)
                    {
                        IsUpdatePending = true;
                    }
                }
                if (Devices[index].HasInitialisation)
                {
                    Devices[index].InitialisationField.SetValue(null, false);
                }
                // Devices without a high-speed refresh method end here; the rest are added to the
                // shared timer.
                if (!Devices[index].HasHighspeedRefresh)
                {
                    return;
                }
                // The first high-speed device creates the timer with its own interval and becomes
                // the only entry in ActiveIndices.
                if (!PollScheduler.IsRunning)
                {
                    PollScheduler.Timer = new System.Windows.Forms.Timer();
                    PollScheduler.Timer.Interval = Devices[index].HighspeedInterval;
                    PollScheduler.Timer.Tick += new EventHandler(PollScheduler.OnTimerTick);
                    PollScheduler.ActiveIndices = new int[1];
                    PollScheduler.ActiveIndices[0] = index;
                    PollScheduler.IsRunning = true;
                    PollScheduler.CurrentIndex = -1;
                    PollScheduler.IsArmed = false;
                    // A device switched on at runtime starts the timer right away; during
                    // StartPolling the timer is enabled later.
                    if (!starting)
                    {
                        PollScheduler.Timer.Enabled = true;
                    }
                }
                else
                {
                    // Later devices are appended by copying into an array one slot longer. Nothing
                    // checks for an index that is already present, so applying the same active
                    // device twice lists it twice.
                    int[] previous = PollScheduler.ActiveIndices;
                    PollScheduler.ActiveIndices = new int[previous.Length + 1];
                    for (int i = 0; i < previous.Length; i++)
                    {
                        PollScheduler.ActiveIndices[i] = previous[i];
                    }
                    PollScheduler.ActiveIndices[PollScheduler.ActiveIndices.Length - 1] = index;
                    int interval = Devices[index].HighspeedInterval;
                    // The shared interval only goes down: with devices at 250 and then 100, the
                    // timer runs every 100. Removing a device never raises it again.
                    if (interval < PollScheduler.Timer.Interval)
                    {
                        PollScheduler.Timer.Interval = interval;
                    }
                }
            }
            else
            {
                // At start-up an inactive device has not been started, so there is nothing to
                // close.
                if (starting)
                {
                    return;
                }
                if (Devices[index].HasClose)
                {
                    bool closeResult = (bool)Devices[index].CloseMethod.Invoke(null, null);
                    if (DebuggerWindow.DebugLog.IsLoggingEnabled && (!DebuggerWindow.DebugLog.ShowOnlyErrors || !closeResult))
                    {
                        DebuggerWindow.DebugLog.AddEntry(DebuggerWindow.DebugLog.EntryKind.Operation23, closeResult, ToDottedName(Devices[index].CloseMethod.ReflectedType.FullName), null, 0, 0, 0);
                    }
                }
                if (Devices[index].HasHighspeedRefresh)
                {
                    // Removing the last high-speed device stops and disposes the whole timer
                    // instead of leaving it with an empty list.
                    if (PollScheduler.ActiveIndices.Length <= 1)
                    {
                        PollScheduler.StopTimer();
                        return;
                    }
                    // Builds a list one shorter that holds every entry except this index; the
                    // order of the others is kept.
                    int[] remaining = new int[PollScheduler.ActiveIndices.Length - 1];
                    int target = 0;
                    for (int i = 0; i < PollScheduler.ActiveIndices.Length; i++)
                    {
                        if (PollScheduler.ActiveIndices[i] != index)
                        {
                            remaining[target] = PollScheduler.ActiveIndices[i];
                            target++;
                        }
                    }
                    PollScheduler.ActiveIndices = remaining;
                }
            }
        }

        /// <summary>
        /// Each call advances the counter of every active device that has a refresh method, and the
        /// method runs once the counter reaches RefreshCount. With RefreshCount 3 the counter goes
        /// 1, 2, 3, and on the third call it is reset to 0 and refresh runs, so the method runs on
        /// every third call.
        /// </summary>
        public static void TickDevices()
        {
            for (int i = 0; i < Devices.Length; i++)
            {
                if (Devices[i].IsActive && Devices[i].HasRefresh)
                {
                    Devices[i].RefreshCounter++;
                    if (Devices[i].RefreshCounter >= Devices[i].RefreshCount)
                    {
                        Devices[i].RefreshCounter = 0;
                        bool result = (bool)Devices[i].RefreshMethod.Invoke(null, null);
                        if (DebuggerWindow.DebugLog.IsLoggingEnabled && (!DebuggerWindow.DebugLog.ShowOnlyErrors || !result))
                        {
                            DebuggerWindow.DebugLog.AddEntry(DebuggerWindow.DebugLog.EntryKind.Operation24, result, ToDottedName(Devices[i].RefreshMethod.ReflectedType.FullName), null, 0, 0, 0);
                        }
                        if (!result)
                        {
                            IsUpdatePending = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops the high-speed timer, then calls close on each active device that has one.
        /// suppressLog skips logging. IsReady and Devices are left as they are.
        /// </summary>
        public static void ProcessDevices(bool suppressLog)
        {
            if (!IsReady)
            {
                return;
            }
            PollScheduler.StopTimer();
            for (int i = 0; i < Devices.Length; i++)
            {
                if (Devices[i].IsActive && Devices[i].HasClose)
                {
                    bool result = (bool)Devices[i].CloseMethod.Invoke(null, null);
                    if (!suppressLog && DebuggerWindow.DebugLog.IsLoggingEnabled && (!DebuggerWindow.DebugLog.ShowOnlyErrors || !result))
                    {
                        DebuggerWindow.DebugLog.AddEntry(DebuggerWindow.DebugLog.EntryKind.Operation23, result, ToDottedName(Devices[i].CloseMethod.ReflectedType.FullName), null, 0, 0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Runs the child's parameterless read method; ApplyDevice checks HasMethod too, but this
        /// method is public and checks it again itself.
        /// </summary>
        public static void ApplyChildDevice(int index, int child)
        {
            if (Devices[index].Children[child].Accessor.HasMethod)
            {
                bool result = (bool)Devices[index].Children[child].Accessor.ReadMethod.Invoke(null, null);
                if (DebuggerWindow.DebugLog.IsLoggingEnabled && (!DebuggerWindow.DebugLog.ShowOnlyErrors || !result))
                {
                    DebuggerWindow.DebugLog.AddEntry(DebuggerWindow.DebugLog.EntryKind.Operation25, result, ToDottedName(Devices[index].Children[child].Accessor.ReadMethod.ReflectedType.FullName), null, 0, 0, 0);
                }
                if (!result)
                {
                    IsUpdatePending = true;
                }
            }
        }

        /// <summary>
        /// Nested type full names use '+' between levels, so "Maker+Model+Fan" becomes
        /// "Maker.Model.Fan" for log entries and messages.
        /// </summary>
        public static string ToDottedName(string name)
        {
            return name.Replace("+", ".");
        }

        private static bool InitializeDevices(Type productType)
        {
            // Only public nested types count as devices; a product class with none fails the load.
            Type[] deviceTypes = productType.GetNestedTypes(BindingFlags.Public);
            if (deviceTypes.Length == 0)
            {
                return false;
            }
            Devices = new DeviceEntry[deviceTypes.Length];
            for (int index = 0; index < deviceTypes.Length; index++)
            {
                Type deviceType = deviceTypes[index];
                // A device type with this particular name, compared case-insensitively, also
                // supplies the brightness settings; it is still added as an ordinary device.
                if (string.Compare(deviceType.Name, string.Intern(Literals.StringUnpacker.Unpack("", 991688649)), true) == 0)
                {
                    BrightnessControl.Initialize(deviceType);
                }
                Devices[index].DeviceName = deviceType.Name;
                // Optional fields fall back to defaults: the type name for the description and 0
                // for the icon.
                if (!TryGetStringField("description", deviceType, ref Devices[index].DescriptionText))
                {
                    Devices[index].DescriptionText = deviceType.Name;
                }
                if (!TryGetIntField("icon", deviceType, ref Devices[index].IconIndex))
                {
                    Devices[index].IconIndex = 0;
                }
                bool isThermalZone = false;
                // Read now but acted on only after the children are final, because the thermal
                // zone stores a child index.
                TryGetBoolField("thermal_zone", deviceType, ref isThermalZone);
                if (!TryGetBoolField("default_enable", deviceType, ref Devices[index].DefaultEnable))
                {
                    Devices[index].DefaultEnable = false;
                }
                bool fieldValue = false;
                // The enable field is kept so that the IsActive setter can write the device's
                // state back into the profile; the value read here is discarded. Its FieldInfo may
                // be set even when the check fails, so HasEnableSetter is the value to test.
                Devices[index].HasEnableSetter = TryGetBoolFieldInfo("enable", deviceType, ref fieldValue, ref Devices[index].EnableField);
                // init, close, refresh and highspeed_refresh must be public static, take no
                // parameters and return bool; anything else leaves the matching Has flag false.
                Devices[index].HasInit = TryGetMethod(deviceType, "init", ref Devices[index].InitMethod, new Type[0], typeof(bool));
                Devices[index].HasInitialisation = TryGetBoolFieldInfo("initialisation", deviceType, ref fieldValue, ref Devices[index].InitialisationField);
                Devices[index].HasClose = TryGetMethod(deviceType, "close", ref Devices[index].CloseMethod, new Type[0], typeof(bool));
                bool found = TryGetIntField(string.Intern(Literals.StringUnpacker.Unpack("", 370827357)), deviceType, ref Devices[index].RefreshCount);
                // A missing refresh count, or one below 1, becomes 1, so refresh runs on every
                // TickDevices call.
                if (!found || Devices[index].RefreshCount < 1)
                {
                    Devices[index].RefreshCount = 1;
                }
                Devices[index].RefreshCounter = 0;
                Devices[index].HasRefresh = TryGetMethod(deviceType, "refresh", ref Devices[index].RefreshMethod, new Type[0], typeof(bool));
                found = TryGetIntField("highspeed_refresh_interval", deviceType, ref Devices[index].HighspeedInterval);
                // A missing or non-positive high-speed interval becomes 100, used as the Windows
                // Forms timer interval in milliseconds.
                if (!found || Devices[index].HighspeedInterval < 1)
                {
                    Devices[index].HighspeedInterval = 100;
                }
                Devices[index].HasHighspeedRefresh = TryGetMethod(deviceType, "highspeed_refresh", ref Devices[index].HighspeedRefreshMethod, new Type[0], typeof(bool));
                // Public nested types of a device are candidate value children; those that fail
                // ReadValueDescriptor are dropped.
                Type[] valueTypes = deviceType.GetNestedTypes(BindingFlags.Public);
                if (valueTypes.Length == 0)
                {
                    Devices[index].HasChildren = false;
                }
                else
                {
                    Devices[index].Children = new ValueDescriptor[valueTypes.Length];
                    bool[] valid = new bool[valueTypes.Length];
                    int invalidCount = 0;
                    for (int i = 0; i < valueTypes.Length; i++)
                    {
                        valid[i] = ReadValueDescriptor(valueTypes[i], ref Devices[index].Children[i]);
                        if (!valid[i])
                        {
                            invalidCount++;
                        }
                    }
                    // Invalid children are removed and the order of the rest is kept: with four
                    // candidates and one invalid, Children ends up with three. If all are invalid,
                    // Children is set to null and HasChildren to false.
                    if (invalidCount == 0)
                    {
                        Devices[index].HasChildren = true;
                    }
                    else if (invalidCount < valueTypes.Length)
                    {
                        ValueDescriptor[] validChildren = new ValueDescriptor[valueTypes.Length - invalidCount];
                        int target = 0;
                        for (int i = 0; i < valueTypes.Length; i++)
                        {
                            if (valid[i])
                            {
                                validChildren[target] = Devices[index].Children[i];
                                target++;
                            }
                        }
                        Devices[index].Children = validChildren;
                        Devices[index].HasChildren = true;
                    }
                    else
                    {
                        Devices[index].HasChildren = false;
                        Devices[index].Children = null;
                    }
                }
                // Thermal registration comes last so that the child index it stores refers to the
                // compacted Children array.
                if (isThermalZone)
                {
                    RegisterThermalDevice(index);
                }
            }
            return true;
        }

        /// <summary>
        /// A value child needs a bool marker field that is true, and a public static int field
        /// named like the type itself (case-insensitive) that is not a constant. The unit and the
        /// accessor are optional. A failed accessor only clears HasAccessor and does not reject the
        /// value. On rejection the descriptor may be partly filled, but InitializeDevices drops it.
        /// </summary>
        private static bool ReadValueDescriptor(Type valueType, ref ValueDescriptor descriptor)
        {
            bool isValue = false;
            if (!TryGetBoolField(string.Intern(Literals.StringUnpacker.Unpack("", 812898855)), valueType, ref isValue))
            {
                return false;
            }
            if (!isValue)
            {
                return false;
            }
            descriptor.OwnerName = valueType.Name;
            if (!TryGetStringField("description", valueType, ref descriptor.DisplayName))
            {
                descriptor.DisplayName = valueType.Name;
            }
            descriptor.ValueField = valueType.GetField(valueType.Name, BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public);
            if (descriptor.ValueField == null)
            {
                return false;
            }
            if (descriptor.ValueField.FieldType != typeof(int))
            {
                return false;
            }
            if ((descriptor.ValueField.Attributes & FieldAttributes.Literal) != 0)
            {
                return false;
            }
            if (!TryGetStringField("unit", valueType, ref descriptor.UnitName))
            {
                descriptor.UnitName = null;
            }
            Type accessorType = valueType.GetNestedType(string.Intern(Literals.StringUnpacker.Unpack("", 1876441606)), BindingFlags.IgnoreCase | BindingFlags.Public);
            if (accessorType != null)
            {
                descriptor.HasAccessor = ReadAccessorDescriptor(accessorType, ref descriptor.Accessor);
            }
            else
            {
                descriptor.HasAccessor = false;
            }
            return true;
        }

        /// <summary>
        /// The accessor needs a bool marker field that is true and three int fields, copied into
        /// Offset, Index and Count; any missing one rejects the accessor. The read method is
        /// optional and is recorded in HasMethod.
        /// </summary>
        private static bool ReadAccessorDescriptor(Type accessorType, ref AccessorDescriptor accessor)
        {
            bool isAccessor = false;
            if (!TryGetBoolField(string.Intern(Literals.StringUnpacker.Unpack("", 526936375)), accessorType, ref isAccessor))
            {
                return false;
            }
            if (!isAccessor)
            {
                return false;
            }
            if (!TryGetIntField(string.Intern(Literals.StringUnpacker.Unpack("", 481241836)), accessorType, ref accessor.Offset))
            {
                return false;
            }
            if (!TryGetIntField(string.Intern(Literals.StringUnpacker.Unpack("", 1177896501)), accessorType, ref accessor.Index))
            {
                return false;
            }
            if (!TryGetIntField(string.Intern(Literals.StringUnpacker.Unpack("", 585553972)), accessorType, ref accessor.Count))
            {
                return false;
            }
            accessor.HasMethod = TryGetMethod(accessorType, string.Intern(Literals.StringUnpacker.Unpack("", 1048436179)), ref accessor.ReadMethod, new Type[0], typeof(bool));
            return true;
        }

        /// <summary>
        /// For each child whose type name equals one particular name, it links the device to the
        /// thermal zone whose Label equals the device name. If there is no such zone, it appends a
        /// new zone: zones [A] and device B become [A, B]. BuildCoreMap runs after each linked
        /// child.
        /// </summary>
        private static void RegisterThermalDevice(int index)
        {
            if (!Devices[index].HasChildren)
            {
                return;
            }
            for (int child = 0; child < Devices[index].Children.Length; child++)
            {
                if (Devices[index].Children[child].OwnerName != string.Intern(Literals.StringUnpacker.Unpack("", 1882723435)))
                {
                    continue;
                }
                bool found = false;
                if (ThermalController.IsInitialized)
                {
                    for (int zone = 0; zone < ThermalController.Zones.Length; zone++)
                    {
                        if (ThermalController.Zones[zone].Label == Devices[index].DeviceName)
                        {
                            ThermalController.Zones[zone].Settings.ActualTemperatureData.UseProfile = true;
                            ThermalController.Zones[zone].Settings.ActualTemperatureData.DeviceIndex = index;
                            ThermalController.Zones[zone].Settings.ActualTemperatureData.SensorIndex = child;
                            found = true;
                            break;
                        }
                    }
                }
                if (!found)
                {
                    if (!ThermalController.IsInitialized)
                    {
                        ThermalController.IsInitialized = true;
                        // The first zone creates the array; after that, zones are appended by
                        // copying into an array one slot longer.
                        ThermalController.Zones = new ThermalController.ThermalZone[1];
                        ThermalController.Zones[0].Settings = new ThermalController.ThermalSettings();
                        ThermalController.Zones[0].Label = Devices[index].DeviceName;
                        ThermalController.Zones[0].Settings.ActualTemperatureData.UseProfile = true;
                        ThermalController.Zones[0].Settings.ActualTemperatureData.DeviceIndex = index;
                        ThermalController.Zones[0].Settings.ActualTemperatureData.SensorIndex = child;
                    }
                    else
                    {
                        ThermalController.ThermalZone[] previous = ThermalController.Zones;
                        ThermalController.Zones = new ThermalController.ThermalZone[previous.Length + 1];
                        for (int i = 0; i < previous.Length; i++)
                        {
                            ThermalController.Zones[i] = previous[i];
                        }
                        int last = ThermalController.Zones.Length - 1;
                        ThermalController.Zones[last].Settings = new ThermalController.ThermalSettings();
                        ThermalController.Zones[last].Label = Devices[index].DeviceName;
                        ThermalController.Zones[last].Settings.ActualTemperatureData.UseProfile = true;
                        ThermalController.Zones[last].Settings.ActualTemperatureData.DeviceIndex = index;
                        ThermalController.Zones[last].Settings.ActualTemperatureData.SensorIndex = child;
                    }
                }
                ThermalController.BuildCoreMap();
            }
        }

        /// <summary>
        /// Looks up a public static field case-insensitively and accepts it only if its type is
        /// exactly string. On a failed lookup the ref value is left unchanged, so callers set their
        /// own default.
        /// </summary>
        private static bool TryGetStringField(string name, Type type, ref string value)
        {
            bool result;
            try
            {
                FieldInfo field = type.GetField(name, BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public);
                if (field != null && field.FieldType == typeof(string))
                {
                    value = (string)field.GetValue(null);
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Instance is included in the flags, but GetValue(null) on an instance field throws and
        /// the catch turns that into false, so in practice only static int fields succeed.
        /// </summary>
        private static bool TryGetIntField(string name, Type type, ref int value)
        {
            bool result;
            try
            {
                FieldInfo field = type.GetField(name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
                if (field != null && field.FieldType == typeof(int))
                {
                    value = (int)field.GetValue(null);
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Same rules as TryGetStringField, for an exact bool field.
        /// </summary>
        private static bool TryGetBoolField(string name, Type type, ref bool value)
        {
            bool result;
            try
            {
                FieldInfo field = type.GetField(name, BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public);
                if (field != null && field.FieldType == typeof(bool))
                {
                    value = (bool)field.GetValue(null);
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Also rejects const fields. The FieldInfo is assigned before the checks, so it can be
        /// non-null even when the method returns false.
        /// </summary>
        private static bool TryGetBoolFieldInfo(string name, Type type, ref bool value, ref FieldInfo field)
        {
            bool result;
            try
            {
                field = type.GetField(name, BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public);
                if (field != null && field.FieldType == typeof(bool) && (field.Attributes & FieldAttributes.Literal) == 0)
                {
                    value = (bool)field.GetValue(null);
                    result = true;
                }
                else
                {
                    result = false;
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Matches a public static method case-insensitively with exactly these parameter types. It
        /// succeeds only if the return type is identical; the method reference is still assigned
        /// when only the return type differs.
        /// </summary>
        public static bool TryGetMethod(Type type, string name, ref MethodInfo method, Type[] parameterTypes, Type returnType)
        {
            bool result;
            try
            {
                method = type.GetMethod(name, BindingFlags.IgnoreCase | BindingFlags.Static | BindingFlags.Public, null, parameterTypes, null);
                result = method != null && method.ReturnType == returnType;
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Points each static bridge delegate at the matching RegisterBindings handler. This runs
        /// only after BindDriverMethod has succeeded, so the bridge can forward the calls from the
        /// compiled profile.
        /// </summary>
        private static void BindCallbacks()
        {
            HardwareBridge.SimpleMethod = new HardwareBridge.SimpleCallback(RegisterBindings.CheckMethodExists.Invoke);
            HardwareBridge.RefValueMethod = new HardwareBridge.RefValueCallback(RegisterBindings.ReadValueHandler.Invoke);
            HardwareBridge.ValueMethod = new HardwareBridge.ValueCallback(RegisterBindings.WriteValueHandler.Invoke);
            HardwareBridge.RefResultMethod = new HardwareBridge.RefResultCallback(RegisterBindings.ExecuteMethodHandler.Invoke);
            HardwareBridge.ArrayMethod = new HardwareBridge.ArrayCallback(RegisterBindings.ExecuteArrayHandler.Invoke);
            HardwareBridge.PathRefMethod = new HardwareBridge.PathRefCallback(RegisterBindings.ReadNamedValueHandler.Invoke);
            HardwareBridge.PathValueMethod = new HardwareBridge.PathValueCallback(RegisterBindings.WriteNamedValueHandler.Invoke);
            HardwareBridge.BufferReadMethod = new HardwareBridge.BufferReadCallback(RegisterBindings.ReadByteHandler.Invoke);
            HardwareBridge.BufferWriteMethod = new HardwareBridge.BufferWriteCallback(RegisterBindings.WriteByteHandler.Invoke);
            HardwareBridge.BufferRefMethod = new HardwareBridge.BufferRefCallback(RegisterBindings.ReadWordHandler.Invoke);
            HardwareBridge.BufferValueMethod = new HardwareBridge.BufferValueCallback(RegisterBindings.WriteWordHandler.Invoke);
            HardwareBridge.FieldValueMethod = new HardwareBridge.FieldValueCallback(RegisterBindings.WriteFieldHandler.Invoke);
            HardwareBridge.FieldValueOverwriteMethod = new HardwareBridge.FieldValueOverwriteCallback(RegisterBindings.WriteFieldWithFunctionHandler.Invoke);
            HardwareBridge.FieldBitsReadMethod = new HardwareBridge.FieldBitsReadCallback(RegisterBindings.ReadFieldAtHandler.Invoke);
            HardwareBridge.FieldBitsReadOverwriteMethod = new HardwareBridge.FieldBitsReadOverwriteCallback(RegisterBindings.ReadFieldAtWithFunctionHandler.Invoke);
            HardwareBridge.FieldBitsWriteMethod = new HardwareBridge.FieldBitsWriteCallback(RegisterBindings.WriteFieldAtHandler.Invoke);
            HardwareBridge.FieldBitsWriteOverwriteMethod = new HardwareBridge.FieldBitsWriteOverwriteCallback(RegisterBindings.WriteFieldAtWithFunctionHandler.Invoke);
            HardwareBridge.IndexedRefMethod = new HardwareBridge.IndexedRefCallback(RegisterBindings.ReadBlockHandler.Invoke);
            HardwareBridge.IndexedValueMethod = new HardwareBridge.IndexedValueCallback(RegisterBindings.WriteBlockHandler.Invoke);
            HardwareBridge.ReadBytesMethod = new HardwareBridge.ReadBytesCallback(RegisterBindings.ReadBytesHandler.Invoke);
            HardwareBridge.WriteBytesMethod = new HardwareBridge.WriteBytesCallback(RegisterBindings.WriteBytesHandler.Invoke);
        }

        private static bool LoadProductAssembly(ref Assembly assembly, ref Type productType)
        {
            bool result = false;
            string outputPath = "";
            // Yields the library path, compiling the profile first when needed; a false result
            // here has already shown any message.
            if (!FindProfileSource(ref outputPath))
            {
                return false;
            }
            try
            {
                assembly = Assembly.LoadFile(outputPath);
                // No exception on a missing type, and case is ignored. The manufacturer class is
                // found by the bare file name, so it has to be a top-level type with that name.
                Type manufacturerType = assembly.GetType(ManufacturerName, false, true);
                if (manufacturerType != null)
                {
                    productType = manufacturerType.GetNestedType(ProductClassName, BindingFlags.IgnoreCase | BindingFlags.Public);
                    if (productType != null)
                    {
                        result = true;
                    }
                    else
                    {
                        MainForm.ShowStaticError(string.Concat("ERROR! -> Can't find the product class '", ProductClassName, "' in the dll file: ", outputPath));
                        result = false;
                    }
                }
                else
                {
                    MainForm.ShowStaticError(string.Concat("ERROR! -> Can't find the manufacturer class '", ManufacturerName, "' in the dll file: ", outputPath));
                    result = false;
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        private static bool FindProfileSource(ref string outputPath)
        {
            // Profiles live in a fixed subdirectory of the application directory; only its
            // top-level XML files are candidates.
            string directory = string.Concat(MainForm.AppDirectory, string.Intern(Literals.StringUnpacker.Unpack("", 395574451)));
            if (!Directory.Exists(directory))
            {
                return false;
            }
            string[] files = Directory.GetFiles(directory, "*.xml", SearchOption.TopDirectoryOnly);
            if (files == null)
            {
                return false;
            }
            string boardMaker = null;
            string systemMaker = null;
            string productVendor = null;
            // Spaces and hyphens in each maker string become underscores so that they can be
            // compared with file names; a null string is not used for matching.
            if (HardwareInfo.BaseBoardInfo.Manufacturer != null)
            {
                boardMaker = HardwareInfo.BaseBoardInfo.Manufacturer;
                boardMaker = boardMaker.Replace(" ", "_");
                boardMaker = boardMaker.Replace("-", "_");
            }
            if (HardwareInfo.ComputerSystemInfo.Manufacturer != null)
            {
                systemMaker = HardwareInfo.ComputerSystemInfo.Manufacturer;
                systemMaker = systemMaker.Replace(" ", "_");
                systemMaker = systemMaker.Replace("-", "_");
            }
            if (HardwareInfo.ComputerSystemProductInfo.Vendor != null)
            {
                productVendor = HardwareInfo.ComputerSystemProductInfo.Vendor;
                productVendor = productVendor.Replace(" ", "_");
                productVendor = productVendor.Replace("-", "_");
            }
            int index;
            // Takes the first file, in GetFiles order, whose base name is a case-insensitive
            // prefix of the board maker, the system maker or the product vendor, checked in that
            // order. Because the search covers only the first candidate-length characters, a match
            // can only start at position 0. A file "maker.xml" matches the board maker
            // "Maker_Computer_Inc.".
            for (index = 0; index < files.Length; index++)
            {
                // Skips paths too short to leave a name once the directory and the four characters
                // of ".xml" are removed.
                if (directory.Length >= files[index].Length - 4)
                {
                    continue;
                }
                string candidate = files[index].Substring(directory.Length, files[index].Length - directory.Length - 4);
                if (boardMaker != null && candidate.Length <= boardMaker.Length && boardMaker.IndexOf(candidate, 0, candidate.Length, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    ManufacturerName = candidate;
                    break;
                }
                if (systemMaker != null && candidate.Length <= systemMaker.Length && systemMaker.IndexOf(candidate, 0, candidate.Length, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    ManufacturerName = candidate;
                    break;
                }
                if (productVendor != null && candidate.Length <= productVendor.Length && productVendor.IndexOf(candidate, 0, candidate.Length, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    ManufacturerName = candidate;
                    break;
                }
            }
            // If no file matches, the load fails without a message.
            if (index >= files.Length)
            {
                return false;
            }
            if (!ReadProfileXml(files[index]))
            {
                return false;
            }
            string sourceFile = string.Concat(directory, ConfigFileName);
            if (!File.Exists(sourceFile))
            {
                MainForm.ShowStaticError(string.Concat("ERROR! -> Can't find the source file: ", sourceFile));
                return false;
            }
            // The output path is the source name without its last three characters, plus a fixed
            // suffix, in the same directory.
            outputPath = string.Concat(directory, ConfigFileName.Remove(ConfigFileName.Length - 3, 3), string.Intern(Literals.StringUnpacker.Unpack("", 37043160)));
            bool compile = false;
            if (!File.Exists(outputPath))
            {
                compile = true;
            }
            else
            {
                // Recompiles only when the source was written strictly later than the library;
                // equal times reuse the existing library.
                DateTime outputTime = File.GetLastWriteTime(outputPath);
                DateTime sourceTime = File.GetLastWriteTime(sourceFile);
                if (DateTime.Compare(sourceTime, outputTime) > 0)
                {
                    compile = true;
                }
            }
            if (compile)
            {
                return CompileSource(sourceFile, outputPath);
            }
            return true;
        }

        private static bool ReadProfileXml(string path)
        {
            XmlDocument document = new XmlDocument();
            // With the resolver set to null, the document cannot pull in external DTDs or entities
            // while loading.
            document.XmlResolver = null;
            try
            {
                document.Load(path);
                // The root element must match ManufacturerName case-insensitively, which ties the
                // file's content to the file name chosen earlier.
                if (document.DocumentElement.Name.ToLower() != ManufacturerName.ToLower())
                {
                    MainForm.ShowStaticError(string.Concat(new string[] { "ERROR! -> The XML root name of '", path, "' must be '", ManufacturerName, "'" }));
                    return false;
                }
                XmlNodeList models = document.DocumentElement.ChildNodes;
                if (models == null || models.Count <= 0)
                {
                    return false;
                }
                // Only direct children named exactly "Model" are read, and each one needs all four
                // attributes, otherwise it is skipped. Text and comment nodes have other names and
                // are skipped too.
                for (int index = 0; index < models.Count; index++)
                {
                    if (models[index].Name != "Model")
                    {
                        continue;
                    }
                    string name = null;
                    string location = null;
                    string className = null;
                    string file = null;
                    XmlAttributeCollection attributes = models[index].Attributes;
                    for (int j = 0; j < attributes.Count; j++)
                    {
                        if (attributes[j].Name == "name")
                        {
                            name = attributes[j].Value;
                        }
                        else if (attributes[j].Name == "location")
                        {
                            location = attributes[j].Value;
                        }
                        else if (attributes[j].Name == "class")
                        {
                            className = attributes[j].Value;
                        }
                        else if (attributes[j].Name == "file")
                        {
                            file = attributes[j].Value;
                        }
                    }
                    if (name == null || location == null || className == null || file == null)
                    {
                        continue;
                    }
                    bool matches = false;
                    // location chooses which hardware string is compared with name, exactly and
                    // case-sensitively; an unknown location never matches.
                    switch (location)
                    {
                        case "MAINBOARD":
                            matches = HardwareInfo.BaseBoardInfo.Product == name;
                            break;
                        case "SYSTEM":
                            matches = HardwareInfo.ComputerSystemInfo.Model == name;
                            break;
                        case "PRODUCT":
                            matches = HardwareInfo.ComputerSystemProductInfo.Name == name;
                            break;
                    }
                    if (!matches)
                    {
                        continue;
                    }
                    bool isSourceFile = false;
                    // The first matching model wins. Its file must be longer than three characters
                    // and end with one particular three-character extension, compared
                    // case-insensitively. If it does not, the whole load fails instead of trying
                    // later models.
                    if (file.Length > 3 && file.Substring(file.Length - 3, 3).ToLower() == string.Intern(Literals.StringUnpacker.Unpack("", 869284488)))
                    {
                        isSourceFile = true;
                    }
                    if (!isSourceFile)
                    {
                        MainForm.ShowStaticError(string.Concat(new string[] { string.Intern(Literals.StringUnpacker.Unpack("", 998157057)), path, "\n\nThe attribute file=\"", file, string.Intern(Literals.StringUnpacker.Unpack("", 1308308266)) }));
                        return false;
                    }
                    ProductName = name;
                    ProductClassName = className;
                    ConfigFileName = file;
                    return true;
                }
                return false;
            }
            catch
            {
                MainForm.ShowStaticError(string.Concat("ERROR! -> The XML File '", ManufacturerName, string.Intern(Literals.StringUnpacker.Unpack("", 37129276))));
                return false;
            }
        }

        /// <summary>
        /// Tests ASCII codes 48–57, 65–90 and 97–122, that is digits and unaccented letters; an
        /// underscore counts as a boundary.
        /// </summary>
        private static bool IsAlphanumeric(byte value)
        {
            return (value > 47 && value < 58) || (value > 64 && value < 91) || (value > 96 && value < 123);
        }

        // Where a comment marker begins on a line, past the string and character literals, which may hold one.
        private static int IndexOfComment(string line, string marker)
        {
            // quote holds the character that opened the current literal, or '\0' outside literals.
            // The state starts fresh for each line, so a literal that spans lines is not tracked.
            char quote = '\0';
            bool verbatim = false;
            for (int i = 0; i < line.Length; i++)
            {
                if (quote != '\0')
                {
                    // Outside verbatim strings a backslash skips the escaped character, so "\""
                    // does not end the literal.
                    if (line[i] == '\\' && !verbatim)
                    {
                        i++;
                    }
                    else if (line[i] == quote)
                    {
                        quote = '\0';
                    }
                }
                else if (line[i] == '"' || line[i] == '\'')
                {
                    quote = line[i];
                    // A literal counts as verbatim when '@' directly precedes its opening quote;
                    // backslashes inside it are then ordinary characters.
                    verbatim = i > 0 && line[i - 1] == '@';
                }
                else if (string.CompareOrdinal(line, i, marker, 0, marker.Length) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        private static bool CompileSource(string sourcePath, string outputPath)
        {
            string source = null;
            try
            {
                // Code page 1250 is used for decoding. The first pass builds a copy without
                // comments, used only for screening, with the lines joined together and no
                // separators between them.
                using (StreamReader reader = new StreamReader(sourcePath, Encoding.GetEncoding(1250)))
                {
                    bool pending = false;
                    string line = null;
                    while (true)
                    {
                        // pending means the text left after a block comment's closing marker is
                        // handled as the next line, so code after the closing marker on the same
                        // line is kept.
                        if (pending)
                        {
                            pending = false;
                        }
                        else
                        {
                            line = reader.ReadLine();
                            if (line == null)
                            {
                                break;
                            }
                        }
                        if (line.Length == 0)
                        {
                            continue;
                        }
                        int lineComment = IndexOfComment(line, "//");
                        int blockStart = IndexOfComment(line, "/*");
                        // Whichever comment marker comes first wins: a line comment before any
                        // block opening drops the rest of the line.
                        bool hasLineComment = lineComment != -1 && (blockStart == -1 || lineComment < blockStart);
                        if (hasLineComment)
                        {
                            source += line.Remove(lineComment, line.Length - lineComment);
                            continue;
                        }
                        if (blockStart == -1)
                        {
                            source += line;
                            continue;
                        }
                        // The text before a block opening is kept. The search for the closing
                        // marker starts right after the opening, on the same line, and then moves
                        // to later lines.
                        source += line.Remove(blockStart, line.Length - blockStart);
                        line = line.Remove(0, blockStart + 2);
                        if (line.Length == 0)
                        {
                            line = reader.ReadLine();
                            if (line == null)
                            {
                                break;
                            }
                        }
                        // Lines are dropped until one holds the closing marker. Reaching the end
                        // of the file inside a block ends the stripping loop.
                        while (line != null)
                        {
                            int blockEnd = line.IndexOf(string.Intern(Literals.StringUnpacker.Unpack("", 178659042)));
                            if (blockEnd != -1)
                            {
                                line = line.Remove(0, blockEnd + 2);
                                if (line.Length != 0)
                                {
                                    pending = true;
                                }
                                break;
                            }
                            line = reader.ReadLine();
                        }
                        if (line == null)
                        {
                            break;
                        }
                    }

                    // A keyword counts as used only when no letter or digit touches it on either
                    // side: "using" alone is rejected, but "refusing" passes.
                    for (int keyword = 0; keyword < removeOperator.Length; keyword++)
                    {
                        for (int position = source.IndexOf(removeOperator[keyword]); position != -1; position = source.IndexOf(removeOperator[keyword], position + 1))
                        {
                            bool letterBefore = false;
                            bool letterAfter = false;
                            if (position != 0)
                            {
                                letterBefore = IsAlphanumeric((byte)source[position - 1]);
                            }
                            if (position != source.Length - 1)
                            {
                                letterAfter = IsAlphanumeric((byte)source[position + removeOperator[keyword].Length]);
                            }
                            if (!letterBefore && !letterAfter)
                            {
                                MainForm.ShowStaticError(string.Concat(string.Intern(Literals.StringUnpacker.Unpack("", 1634663167)), removeOperator[keyword], string.Intern(Literals.StringUnpacker.Unpack("", 2042923969))));
                                return false;
                            }
                        }
                    }

                    // Any of these prefixes anywhere in the stripped text rejects the source with
                    // a message naming the prefix without its trailing dot.
                    for (int prefix = 0; prefix < nameSpaceOperator.Length; prefix++)
                    {
                        if (source.IndexOf(nameSpaceOperator[prefix]) != -1)
                        {
                            MainForm.ShowStaticError(string.Concat(string.Intern(Literals.StringUnpacker.Unpack("", 571506627)), nameSpaceOperator[prefix].Remove(nameSpaceOperator[prefix].Length - 1, 1), string.Intern(Literals.StringUnpacker.Unpack("", 952747861))));
                            return false;
                        }
                    }

                    int searchFrom = 0;
                    while (true)
                    {
                        int position = source.IndexOf("System.", searchFrom);
                        if (position == -1)
                        {
                            break;
                        }
                        position += 7;
                        bool allowed = false;
                        for (int type = 0; type < commonOperator.Length; type++)
                        {
                            int end = position + commonOperator[type].Length;
                            if (end >= source.Length)
                            {
                                continue;
                            }
                            if (source.IndexOf(commonOperator[type], position, commonOperator[type].Length) == -1)
                            {
                                continue;
                            }
                            searchFrom = end;
                            bool terminated = true;
                            if (end < source.Length - 1)
                            {
                                terminated = !IsAlphanumeric((byte)source[end]);
                            }
                            allowed = terminated;
                            break;
                        }
                        if (!allowed)
                        {
                            string name = "";
                            for (int i = position; i < source.Length; i++)
                            {
                                byte character = (byte)source[i];
                                if (character != 46 && !IsAlphanumeric(character))
                                {
                                    break;
                                }
                                name = string.Concat(name, (char)character);
                            }
                            MainForm.ShowStaticError(string.Concat(string.Intern(Literals.StringUnpacker.Unpack("", 1074034771)), name, string.Intern(Literals.StringUnpacker.Unpack("", 1540634690))));
                            return false;
                        }
                    }

                    // After screening, the reader is rewound and the whole original file, comments
                    // included, is read again; that text is what gets compiled.
                    reader.BaseStream.Position = 0L;
                    source = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                MainForm.ShowStaticError(string.Concat("ERROR! -> Can't read the source file: ", sourcePath, "\n", ex.Message));
                return false;
            }

            // The ACPI wrapper is added after the profile's own code, so profile code can call
            // ACPI without declaring it.
            source += "\n\n" + AcpiWrapperSource;
            CompilerParameters parameters = new CompilerParameters();
            // The profile is built as a library written to outputPath, without debug information.
            // The default references are cleared, and temporary files go to the current directory
            // and are not kept.
            parameters.GenerateExecutable = false;
            parameters.OutputAssembly = outputPath;
            parameters.IncludeDebugInformation = false;
            parameters.ReferencedAssemblies.Clear();
            parameters.GenerateInMemory = false;
            parameters.WarningLevel = 4;
            parameters.TreatWarningsAsErrors = false;
            parameters.CompilerOptions = string.Intern(Literals.StringUnpacker.Unpack("", 1370384625));
            parameters.TempFiles = new TempFileCollection(".", false);
            CodeDomProvider provider = new CSharpCodeProvider();
            CompilerResults results = provider.CompileAssemblyFromSource(parameters, new string[] { source });
            // The error report file uses the source name minus its last three characters plus a
            // fixed suffix.
            string errorFile = sourcePath.Remove(sourcePath.Length - 3, 3);
            errorFile += string.Intern(Literals.StringUnpacker.Unpack("", 1704868031));
            // Errors also holds warnings, each marked with IsWarning in the report, so a compile
            // that produced only warnings is treated as failed here too.
            if (results.Errors.Count > 0)
            {
                try
                {
                    // The file is overwritten with one block per reported problem; a failure to
                    // write it is ignored, and the message box is still shown.
                    using (StreamWriter writer = new StreamWriter(errorFile, false))
                    {
                        writer.WriteLine(string.Concat(new string[] { string.Intern(Literals.StringUnpacker.Unpack("", 1805541449)), sourcePath, "' into '", outputPath, "'" }));
                        writer.WriteLine("");
                        for (int i = 0; i < results.Errors.Count; i++)
                        {
                            writer.WriteLine(string.Concat("  ErrorNumber:  ", results.Errors[i].ErrorNumber));
                            writer.WriteLine(string.Concat("  ErrorText:    ", results.Errors[i].ErrorText));
                            writer.WriteLine(string.Concat("  Line:         ", results.Errors[i].Line));
                            writer.WriteLine(string.Concat("  Column:       ", results.Errors[i].Column));
                            writer.WriteLine(string.Concat("  IsWarning:    ", results.Errors[i].IsWarning));
                            writer.WriteLine("");
                        }
                    }
                }
                catch
                {
                }
                MainForm.ShowStaticError(string.Concat(new string[] { string.Intern(Literals.StringUnpacker.Unpack("", 419010747)), sourcePath, "' into '", outputPath, "'\n\nFor more information refer to the error output file:\n", errorFile }));
                return false;
            }
            try
            {
                // After a successful compile, a report left from an earlier failed compile is
                // deleted; failure to delete is ignored.
                if (File.Exists(errorFile))
                {
                    File.Delete(errorFile);
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Shared state for the one Windows Forms timer that runs every registered
        /// highspeed_refresh method. ActiveIndices holds indices into ProfileLoader.Devices.
        /// </summary>
        public static class PollScheduler
        {
            public static bool IsRunning = false;
            public static System.Windows.Forms.Timer Timer = null;
            public static int[] ActiveIndices = null;
            public static int CurrentIndex = -1;
            /// <summary>
            /// Set while a tick is running, so that a tick arriving during an unfinished one
            /// returns at once.
            /// </summary>
            public static bool IsArmed = false;

            /// <summary>
            /// Calls every registered high-speed method in list order, with logging paused around
            /// each call. A false result sets IsUpdatePending and records that position in
            /// CurrentIndex, so after several failures it holds the last one.
            /// </summary>
            public static void OnTimerTick(object sender, EventArgs e)
            {
                if (IsArmed)
                {
                    return;
                }
                IsArmed = true;
                for (int i = 0; i < ActiveIndices.Length; i++)
                {
                    DebuggerWindow.DebugLog.PauseLogging();
                    bool result = (bool)ProfileLoader.Devices[ActiveIndices[i]].HighspeedRefreshMethod.Invoke(null, null);
                    if (!result)
                    {
                        ProfileLoader.IsUpdatePending = true;
                        CurrentIndex = i;
                    }
                    DebuggerWindow.DebugLog.ResumeLogging();
                }
                IsArmed = false;
            }

            /// <summary>
            /// Disables and disposes the timer and drops the list; CurrentIndex is not reset, and
            /// ApplyDevice sets it to -1 when it creates the next timer.
            /// </summary>
            public static void StopTimer()
            {
                if (IsRunning)
                {
                    Timer.Enabled = false;
                    Timer.Dispose();
                    Timer = null;
                    ActiveIndices = null;
                    IsArmed = false;
                    IsRunning = false;
                }
            }

            /// <summary>
            /// Pause and Resume only toggle Enabled, so the registered devices and the interval are
            /// kept.
            /// </summary>
            public static void PauseTimer()
            {
                if (IsRunning)
                {
                    Timer.Enabled = false;
                }
            }

            public static void ResumeTimer()
            {
                if (IsRunning)
                {
                    Timer.Enabled = true;
                }
            }
        }

        /// <summary>
        /// A struct, so it is only changed through the Devices array element; a copy in a local
        /// would lose the assignments.
        /// </summary>
        public struct DeviceEntry
        {
            public string DeviceName;
            public string DescriptionText;
            public int IconIndex;
            public bool DefaultEnable;
            /// <summary>
            /// Starts false; nothing in this class sets it from DefaultEnable.
            /// </summary>
            private bool isActive;
            public bool HasEnableSetter;
            public FieldInfo EnableField;
            public bool HasInit;
            public MethodInfo InitMethod;
            public bool HasInitialisation;
            public FieldInfo InitialisationField;
            public bool HasClose;
            public MethodInfo CloseMethod;
            public bool HasRefresh;
            public int RefreshCount;
            public int RefreshCounter;
            public MethodInfo RefreshMethod;
            public bool HasHighspeedRefresh;
            public int HighspeedInterval;
            public MethodInfo HighspeedRefreshMethod;
            public bool HasChildren;
            public ValueDescriptor[] Children;

            public bool IsActive
            {
                get
                {
                    return isActive;
                }
                // The profile's own enable field is written first when it exists, so profile code
                // sees the new state before any init or close call that follows.
                set
                {
                    if (HasEnableSetter)
                    {
                        EnableField.SetValue(null, value);
                    }
                    isActive = value;
                }
            }
        }

        /// <summary>
        /// Brightness support taken from one device type of the profile. IsAvailable is true only
        /// when LoadLevels found valid limits and both access methods.
        /// </summary>
        public static class BrightnessControl
        {
            public static bool IsAvailable;
            public static bool IsPolicyEnabled;
            public static int MinimumLevel;
            public static int MaximumLevel;
            public static int LevelStep;
            public static int LevelCount;
            public static int[] LevelTable;
            public static int AcLevel;
            public static int BatteryLevel;
            public static int DimLevel;
            public static int BrightLevel;
            private static Type profileType;
            private static MethodInfo setMethod;
            private static MethodInfo getMethod;
            private static int powerState;

            public static void Initialize(Type type)
            {
                IsAvailable = LoadLevels(type);
            }

            /// <summary>
            /// Requires minimum, maximum and step fields with minimum below maximum and a step no
            /// larger than maximum. It rejects ranges where (|min| + |max|) / |step| exceeds 1000.
            /// With min 0, max 100 and step 10 that gives 10, and LevelTable becomes 0, 10, …, 100
            /// with 11 entries. On failure the fields read so far keep their values.
            /// </summary>
            private static bool LoadLevels(Type type)
            {
                if (!ProfileLoader.TryGetIntField("minimum_brightness_level", type, ref MinimumLevel))
                {
                    return false;
                }
                if (!ProfileLoader.TryGetIntField("maximum_brightness_level", type, ref MaximumLevel))
                {
                    return false;
                }
                if (!ProfileLoader.TryGetIntField(string.Intern(Literals.StringUnpacker.Unpack("", 1335080236)), type, ref LevelStep))
                {
                    return false;
                }
                if (MinimumLevel >= MaximumLevel)
                {
                    return false;
                }
                if (LevelStep > MaximumLevel)
                {
                    return false;
                }
                int minimum = Math.Abs(MinimumLevel);
                int maximum = Math.Abs(MaximumLevel);
                int step = Math.Abs(LevelStep);
                if ((minimum + maximum) / step > 1000)
                {
                    return false;
                }
                // The getter must take a single ref int and the setter a single int, and both must
                // return bool.
                if (!ProfileLoader.TryGetMethod(type, "get_brightness", ref getMethod, new Type[] { typeof(int).MakeByRefType() }, typeof(bool)))
                {
                    return false;
                }
                if (!ProfileLoader.TryGetMethod(type, "set_brightness", ref setMethod, new Type[] { typeof(int) }, typeof(bool)))
                {
                    return false;
                }
                profileType = type;
                int count = 0;
                // The first pass counts the levels so the table can be allocated at its exact
                // size; the second pass fills it with the same sequence.
                for (int level = MinimumLevel; level <= MaximumLevel; level += LevelStep)
                {
                    count++;
                }
                LevelCount = count;
                LevelTable = new int[LevelCount];
                int index = 0;
                for (int level = MinimumLevel; level <= MaximumLevel; level += LevelStep)
                {
                    LevelTable[index] = level;
                    index++;
                }
                return true;
            }

            /// <summary>
            /// Clears what LoadLevels set; IsPolicyEnabled and the AC, battery, dim and bright
            /// levels are left as they are.
            /// </summary>
            public static void ResetState()
            {
                IsAvailable = false;
                profileType = null;
                getMethod = null;
                setMethod = null;
                MinimumLevel = 0;
                MaximumLevel = 0;
                LevelStep = 0;
                LevelTable = null;
                LevelCount = 0;
            }

            /// <summary>
            /// Passes the level straight to the profile's setter. An exception shows an error
            /// naming the module and method and returns false.
            /// </summary>
            public static bool SetLevel(int level)
            {
                if (!IsAvailable)
                {
                    return false;
                }
                bool result;
                try
                {
                    bool success = (bool)setMethod.Invoke(null, new object[] { level });
                    if (DebuggerWindow.DebugLog.IsLoggingEnabled && (!DebuggerWindow.DebugLog.ShowOnlyErrors || !success))
                    {
                        DebuggerWindow.DebugLog.AddEntry(DebuggerWindow.DebugLog.EntryKind.Operation27, success, ProfileLoader.ToDottedName(setMethod.ReflectedType.FullName), null, level, 0, 0);
                    }
                    result = success;
                }
                catch
                {
                    MainForm.ShowStaticError(string.Concat(new string[] { string.Intern(Literals.StringUnpacker.Unpack("", 1423607753)), setMethod.Module.Name, " -> ", ProfileLoader.ToDottedName(setMethod.ReflectedType.FullName), ".", setMethod.Name }));
                    result = false;
                }
                return result;
            }

            public static bool ReadCurrentLevel(ref int level)
            {
                if (!IsAvailable)
                {
                    return false;
                }
                bool result;
                try
                {
                    // The ref argument travels in the argument array, and reflection writes the
                    // method's output back into it, so level is read back from arguments[0] after
                    // the call.
                    object[] arguments = new object[1];
                    arguments[0] = level;
                    bool success = (bool)getMethod.Invoke(null, arguments);
                    level = (int)arguments[0];
                    if (DebuggerWindow.DebugLog.IsLoggingEnabled && (!DebuggerWindow.DebugLog.ShowOnlyErrors || !success))
                    {
                        DebuggerWindow.DebugLog.AddEntry(DebuggerWindow.DebugLog.EntryKind.Operation28, success, ProfileLoader.ToDottedName(getMethod.ReflectedType.FullName), null, level, 0, 0);
                    }
                    result = success;
                }
                catch
                {
                    MainForm.ShowStaticError(string.Concat(new string[] { string.Intern(Literals.StringUnpacker.Unpack("", 1434798806)), getMethod.Module.Name, " -> ", ProfileLoader.ToDottedName(getMethod.ReflectedType.FullName), ".", getMethod.Name }));
                    result = false;
                }
                return result;
            }

            /// <summary>
            /// powerState remembers the last band applied, so repeated calls change the brightness
            /// only when the band changes; force clears it. Bands: AC power uses AcLevel; battery
            /// above 66% uses BatteryLevel; 33% or less uses BrightLevel; 34–66% uses DimLevel, so
            /// 50% on battery applies DimLevel. The band is recorded before SetLevel, so a failed
            /// set is not retried until force or a band change.
            /// </summary>
            public static bool ApplyPowerState(bool force)
            {
                if (!IsPolicyEnabled)
                {
                    return false;
                }
                if (force)
                {
                    powerState = 0;
                }
                if (BatteryMonitor.OnAcPower)
                {
                    if (powerState == 1)
                    {
                        return true;
                    }
                    powerState = 1;
                    return SetLevel(AcLevel);
                }
                if (BatteryMonitor.CurrentStatus.Percent > 66)
                {
                    if (powerState == 2)
                    {
                        return true;
                    }
                    powerState = 2;
                    return SetLevel(BatteryLevel);
                }
                if (BatteryMonitor.CurrentStatus.Percent <= 33)
                {
                    if (powerState == 4)
                    {
                        return true;
                    }
                    powerState = 4;
                    return SetLevel(BrightLevel);
                }
                if (powerState == 3)
                {
                    return true;
                }
                powerState = 3;
                return SetLevel(DimLevel);
            }

            /// <summary>
            /// level is a position in LevelTable, not a raw level, and it is scaled to 0–100% with
            /// halves rounded up. With 11 levels, 3 gives 300 / 10 = "30%"; with 8 levels, 3 gives
            /// 300 / 7 = 42.86, which becomes "43%". A position past the end gives just "%".
            /// </summary>
            public static string FormatLevelPercent(int level)
            {
                int last = LevelCount - 1;
                if (level > last)
                {
                    return "%";
                }
                float percent = level * 100;
                percent /= last;
                if (percent - (int)percent >= 0.5f)
                {
                    percent++;
                }
                return (int)percent + "%";
            }
        }

        /// <summary>
        /// One value of a device: OwnerName is the nested type's name, and ValueField is the static
        /// int field named like that type.
        /// </summary>
        public struct ValueDescriptor
        {
            public string OwnerName;
            public string DisplayName;
            public FieldInfo ValueField;
            public string UnitName;
            public bool HasAccessor;
            public AccessorDescriptor Accessor;
        }

        /// <summary>
        /// Filled only when the accessor type passed every check; ReadMethod is valid only when
        /// HasMethod is true.
        /// </summary>
        public struct AccessorDescriptor
        {
            public bool HasMethod;
            public MethodInfo ReadMethod;
            public int Offset;
            public int Index;
            public int Count;
        }
    }
}
