using System;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// The calls a loaded ACPI profile makes (through HardwareBridge), carried out by the driver
    /// (HardwareAccess). Names are ACPI paths such as \_SB.PCI0.LPCB.EC0.FANS; each part is a
    /// four-character name, padded with '_'. Methods are evaluated by name in their parent scope;
    /// names, buffers, packages and fields are read and written through their handle. The int
    /// handlers give 1 on success.
    /// </summary>
    internal static class RegisterBindings
    {
        public static readonly HardwareBridge.SimpleCallback CheckMethodExists = delegate (string method)
        {
            uint scope, name;
            return FindInScope(method, out scope, out name) && HardwareAccess.SendFlag(name, scope);
        };

        public static readonly HardwareBridge.RefValueCallback ReadValueHandler = delegate (string method, ref int value)
        {
            uint scope, name;
            return FindInScope(method, out scope, out name) && HardwareAccess.TryReadFlag(name, scope, ref value);
        };

        public static readonly HardwareBridge.ValueCallback WriteValueHandler = delegate (string method, int value)
        {
            uint scope, name;
            return FindInScope(method, out scope, out name) && HardwareAccess.SendFlagValue(name, scope, value);
        };

        public static readonly HardwareBridge.RefResultCallback ExecuteMethodHandler = delegate (string method, int value, ref int returnValue)
        {
            uint scope, name;
            return FindInScope(method, out scope, out name) && HardwareAccess.TryReadFlagValue(name, scope, value, ref returnValue);
        };

        public static readonly HardwareBridge.ArrayCallback ExecuteArrayHandler = delegate (string method, int[] InArgument, int InArgumentCount, ref int[] OutArgument, int OutArgumentCount)
        {
            uint scope, name;
            return FindInScope(method, out scope, out name) && HardwareAccess.Transfer(name, scope, InArgument, InArgumentCount, ref OutArgument, OutArgumentCount);
        };

        /// <summary>An element of the package name; path is its index.</summary>
        public static readonly HardwareBridge.PathRefCallback ReadNamedValueHandler = delegate (string name, string path, ref int value)
        {
            uint handle = Find(name);
            return handle != 0 && HardwareAccess.CallWithResult(handle, 0, ref value, 2, ElementIndex(path), new uint[0]) == 0;
        };

        public static readonly HardwareBridge.PathValueCallback WriteNamedValueHandler = delegate (string name, string path, int value)
        {
            uint handle = Find(name);
            return handle != 0 && HardwareAccess.Call(handle, 0, value, 2, ElementIndex(path), new uint[0]) == 0;
        };

        public static readonly HardwareBridge.BufferReadCallback ReadByteHandler = delegate (string buffer_name, int bufferIndex, ref byte readValue)
        {
            uint handle = Find(buffer_name);
            return handle != 0 && HardwareAccess.AccessByte(handle, bufferIndex, ref readValue, false, 0);
        };

        public static readonly HardwareBridge.BufferWriteCallback WriteByteHandler = delegate (string buffer_name, int bufferIndex, byte writeValue)
        {
            byte value = 0;
            uint handle = Find(buffer_name);
            return handle != 0 && HardwareAccess.AccessByte(handle, bufferIndex, ref value, true, writeValue);
        };

        /// <summary>The integer of a name.</summary>
        public static readonly HardwareBridge.BufferRefCallback ReadWordHandler = delegate (string buffer_name, ref int readValue)
        {
            uint handle = Find(buffer_name);
            return handle != 0 && HardwareAccess.AccessValue(handle, ref readValue, false, 0);
        };

        public static readonly HardwareBridge.BufferValueCallback WriteWordHandler = delegate (string buffer_name, int writeValue)
        {
            int value = 0;
            uint handle = Find(buffer_name);
            return handle != 0 && HardwareAccess.AccessValue(handle, ref value, true, writeValue);
        };

        public static readonly HardwareBridge.FieldValueCallback WriteFieldHandler = delegate (string field_name, int writeValue)
        {
            return FieldBits(field_name, ref writeValue, 0, 0, 0, null, false);
        };

        public static readonly HardwareBridge.FieldValueOverwriteCallback WriteFieldWithFunctionHandler = delegate (string field_name, int writeValue, string overwrite_function)
        {
            return FieldBits(field_name, ref writeValue, 0, 0, 0, overwrite_function, false);
        };

        public static readonly HardwareBridge.FieldBitsReadCallback ReadFieldAtHandler = delegate (string field_name, ref int readValue, int FieldFlags, int Offset, int DataSize)
        {
            return FieldBits(field_name, ref readValue, FieldFlags, Offset, DataSize, null, true);
        };

        public static readonly HardwareBridge.FieldBitsReadOverwriteCallback ReadFieldAtWithFunctionHandler = delegate (string field_name, ref int readValue, int FieldFlags, int Offset, int DataSize, string overwrite_function)
        {
            return FieldBits(field_name, ref readValue, FieldFlags, Offset, DataSize, overwrite_function, true);
        };

        public static readonly HardwareBridge.FieldBitsWriteCallback WriteFieldAtHandler = delegate (string field_name, int writeValue, int FieldFlags, int Offset, int DataSize)
        {
            return FieldBits(field_name, ref writeValue, FieldFlags, Offset, DataSize, null, false);
        };

        public static readonly HardwareBridge.FieldBitsWriteOverwriteCallback WriteFieldAtWithFunctionHandler = delegate (string field_name, int writeValue, int FieldFlags, int Offset, int DataSize, string overwrite_function)
        {
            return FieldBits(field_name, ref writeValue, FieldFlags, Offset, DataSize, overwrite_function, false);
        };

        /// <summary>
        /// The object name in the scope method: type 0 its integer, 1 the byte at index, 2 the
        /// element at path.
        /// </summary>
        public static readonly HardwareBridge.IndexedRefCallback ReadBlockHandler = delegate (string method, string name, ref int value, int type, int index, string path)
        {
            uint handle = Find(method);
            if (handle == 0)
                return 0;
            return HardwareAccess.CallWithResult(handle, NameCode(name), ref value, type, type == 2 ? ElementIndex(path) : index, new uint[0]) == 0 ? 1 : 0;
        };

        public static readonly HardwareBridge.IndexedValueCallback WriteBlockHandler = delegate (string method, string name, int value, int type, int index, string path)
        {
            uint handle = Find(method);
            if (handle == 0)
                return 0;
            return HardwareAccess.Call(handle, NameCode(name), value, type, type == 2 ? ElementIndex(path) : index, new uint[0]) == 0 ? 1 : 0;
        };

        public static readonly HardwareBridge.ReadBytesCallback ReadBytesHandler = delegate (string method)
        {
            int status = 0;
            uint handle = Find(method);
            return handle == 0 ? null : HardwareAccess.ReadAll(handle, ref status);
        };

        public static readonly HardwareBridge.WriteBytesCallback WriteBytesHandler = delegate (string method, int index, int dataLength, byte[] data)
        {
            uint handle = Find(method);
            return handle != 0 && HardwareAccess.WriteBlock(handle, index, dataLength, data) == 0 ? 1 : 0;
        };

        /// <summary>
        /// Reads (mode 1) or writes bits of a field: DataSize bits from bit Offset, 0 for the
        /// whole field. An overwrite function is handed to the driver with the field.
        /// </summary>
        private static int FieldBits(string field, ref int value, int flags, int offset, int size, string overwrite, bool read)
        {
            uint handle = Find(field);
            if (handle == 0)
                return 0;
            uint function = string.IsNullOrEmpty(overwrite) ? 0u : Find(overwrite);
            return HardwareAccess.Execute(new uint[0], read ? 1 : 0, offset, size, flags, ref value, handle, function, 0) == 0 ? 1 : 0;
        }

        /// <summary>The handle of an ACPI path, 0 when it is not there.</summary>
        private static uint Find(string path)
        {
            if (string.IsNullOrEmpty(path))
                return 0;
            string[] parts = path.TrimStart('\\').Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return 0;
            uint[] request = new uint[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                request[i] = NameCode(parts[i]);
            bool accepted = false, found = false;
            uint depth = 0, handle = 0;
            if (!HardwareAccess.QueryStatus(request, ref accepted, ref depth, ref found, ref handle) || !found)
                return 0;
            return handle;
        }

        /// <summary>The parent scope of a path and the name of its last part.</summary>
        private static bool FindInScope(string path, out uint scope, out uint name)
        {
            scope = 0;
            name = 0;
            uint handle = Find(path);
            if (handle == 0)
                return false;
            HardwareAccess.DeviceInfo[] info = HardwareAccess.GetDeviceInfo(handle);
            if (info == null)
                return false;
            scope = info[0].Value04;
            name = info[0].Value01;
            return true;
        }

        private static uint NameCode(string part)
        {
            if (string.IsNullOrEmpty(part))
                return 0;
            string padded = (part + "____").Substring(0, 4);
            return (uint)padded[0] | (uint)padded[1] << 8 | (uint)padded[2] << 16 | (uint)padded[3] << 24;
        }

        private static int ElementIndex(string path)
        {
            int index;
            if (string.IsNullOrEmpty(path) || !int.TryParse(path.Split('.')[0], out index))
                return 0;
            return index;
        }
    }
}
