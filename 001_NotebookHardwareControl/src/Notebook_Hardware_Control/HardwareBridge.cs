/*
 * Forwards hardware calls through a table of public static delegate fields, adding the same
 * logging and failure handling to each call. BindDriverMethod looks up a type named ACPI in a
 * supplied assembly and calls its static "_int" method, passing this object's runtime type and the
 * list of wrapper names. Each wrapper invokes one delegate, writes a debug entry when logging is
 * on and either all entries are wanted or the call failed, and sets ProfileLoader.IsUpdatePending
 * on failure. Every delegate field starts null, so a wrapper called before its field is assigned
 * throws NullReferenceException.
 */
using System;
using System.Reflection;
using Notebook_Hardware_Control;
using DebugLog = Notebook_Hardware_Control.DebuggerWindow.DebugLog;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// Holds no per-instance state; everything the wrappers use is static and shared, and an
    /// instance is only needed to call BindDriverMethod.
    /// </summary>
    public class HardwareBridge
    {
        /// <summary>
        /// Returns true only when all three steps succeed: the ACPI type is found,
        /// ProfileLoader.TryGetMethod reports a matching "_int" (parameters Type and string[],
        /// returning int), and invoking it returns 0. Every other outcome returns false. An
        /// exception thrown inside "_int" reaches the caller wrapped by reflection, not as a false
        /// result.
        /// </summary>
        public bool BindDriverMethod(Assembly assembly)
        {
            bool flag = false;
            int i = 0;
            // throwOnError is false, so a missing type gives null instead of an exception;
            // ignoreCase is false, so the name must match exactly.
            Type type = assembly.GetType("ACPI", false, false);
            MethodInfo methodInfo = null;
            if (type == null)
            {
                return false;
            }
            // methodInfo is passed by ref and is only used when the lookup reports success.
            flag = ProfileLoader.TryGetMethod(type, "_int", ref methodInfo, new Type[]
            {
                typeof(Type),
                typeof(string[])
            }, typeof(int));
            if (flag)
            {
                // A null target means "_int" is called as a static method. base.GetType() gives
                // the runtime type of this instance, which may be a subclass. The unboxing cast
                // requires the returned object to be an int.
                i = (int)methodInfo.Invoke(null, new object[]
                {
                    base.GetType(),
                    MethodNames
                });
                // Zero is the only success code; any nonzero return falls through to false.
                if (i == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Forwards the call to SimpleMethod. Every wrapper below repeats the same three steps in
        /// this order: call the delegate, log, then mark an update pending on failure.
        /// </summary>
        public static bool CallMethod(string method)
        {
            bool flag = SimpleMethod(method);
            // The entry is written when logging is on and either ShowOnlyErrors is off, which logs
            // everything, or the call failed, which logs failures only.
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !flag))
            {
                DebugLog.AddEntry(DebugLog.EntryKind.Buffer, flag, method, null, 0, 0, 0);
            }
            // A failure sets the pending flag, and nothing here clears it. A later success leaves
            // it set.
            if (!flag)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return flag;
        }

        /// <summary>
        /// The log records value after the delegate has run, so it shows what the callee returned
        /// through the ref, not what the caller passed in.
        /// </summary>
        public static bool CallMethodRef(string method, ref int value)
        {
            bool flag = RefValueMethod(method, ref value);
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !flag))
            {
                DebugLog.AddEntry(DebugLog.EntryKind.Package, flag, method, null, value, 0, 0);
            }
            if (!flag)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return flag;
        }

        /// <summary>
        /// The value written is logged in the first numeric slot.
        /// </summary>
        public static bool CallMethodValue(string method, int value)
        {
            bool flag = ValueMethod(method, value);
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !flag))
            {
                DebugLog.AddEntry(DebugLog.EntryKind.ElementName, flag, method, null, value, 0, 0);
            }
            if (!flag)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return flag;
        }

        /// <summary>
        /// The log records the input value and refValue after the call, so the entry holds both the
        /// argument and the result.
        /// </summary>
        public static bool CallMethodValueRef(string method, int value, ref int refValue)
        {
            bool flag = RefResultMethod(method, value, ref refValue);
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !flag))
            {
                DebugLog.AddEntry(DebugLog.EntryKind.MethodName, flag, method, null, value, refValue, 0);
            }
            if (!flag)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return flag;
        }

        /// <summary>
        /// The log entry packs both arrays into one string. OutArgument is formatted after the
        /// call, so it reflects whatever the callee stored through the ref, including a replaced or
        /// nulled array.
        /// </summary>
        public static bool CallMethodArrays(string method, int[] InArgument, int InArgumentCount, ref int[] OutArgument, int OutArgumentCount)
        {
            bool flag = ArrayMethod(method, InArgument, InArgumentCount, ref OutArgument, OutArgumentCount);
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !flag))
            {
                string text;
                if (InArgument == null)
                {
                    text = "null";
                }
                else
                {
                    text = "{";
                    int num = 0;
                    // Clamping to the array length keeps the loop in bounds. For example, a
                    // length-3 array with InArgumentCount 5 prints "{1,2,3}", and a count of zero
                    // or less prints "{}".
                    int num2 = (InArgumentCount > InArgument.Length) ? InArgument.Length : InArgumentCount;
                    while (num < num2)
                    {
                        // Only the last printed element omits the trailing comma.
                        if (num2 - 1 == num)
                        {
                            text += InArgument[num].ToString();
                        }
                        else
                        {
                            text = text + InArgument[num] + ",";
                        }
                        num++;
                    }
                    text += "}";
                }
                string text2;
                if (OutArgument == null)
                {
                    text2 = "null";
                }
                else
                {
                    text2 = "{";
                    int num3 = 0;
                    // Applies the same clamp to the output array, using OutArgumentCount.
                    int num4 = (OutArgumentCount > OutArgument.Length) ? OutArgument.Length : OutArgumentCount;
                    while (num3 < num4)
                    {
                        if (num4 - 1 == num3)
                        {
                            text2 += OutArgument[num3].ToString();
                        }
                        else
                        {
                            text2 = text2 + OutArgument[num3] + ",";
                        }
                        num3++;
                    }
                    text2 += "}";
                }
                // Prefixes the input text's length as four hex digits so the two parts can be
                // split apart later. For example, "{1,2}" (length 5) and "{7}" give
                // "0005{1,2}{7}", and a null input gives "0004null" followed by the output.
                string text3 = string.Format("{0:X4}", text.Length) + text + text2;
                DebugLog.AddEntry(DebugLog.EntryKind.FieldName, flag, method, text3, InArgumentCount, OutArgumentCount, 0);
            }
            if (!flag)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return flag;
        }

        /// <summary>
        /// Logs the value as it stands after the read, together with the path string.
        /// </summary>
        public static bool ReadPathValue(string name, string path, ref int value)
        {
            bool flag = PathRefMethod(name, path, ref value);
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !flag))
            {
                DebugLog.AddEntry(DebugLog.EntryKind.Word, flag, name, path, value, 0, 0);
            }
            if (!flag)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return flag;
        }

        /// <summary>
        /// Logs the value that was sent, with the path in the text slot.
        /// </summary>
        public static bool WritePathValue(string name, string path, int value)
        {
            bool flag = PathValueMethod(name, path, value);
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !flag))
            {
                DebugLog.AddEntry(DebugLog.EntryKind.DWord, flag, name, path, value, 0, 0);
            }
            if (!flag)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return flag;
        }

        /// <summary>
        /// The index and the byte read are both passed in the numeric slots; the byte widens to
        /// int.
        /// </summary>
        public static bool ReadBufferByte(string name, int index, ref byte value)
        {
            bool flag = BufferReadMethod(name, index, ref value);
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !flag))
            {
                DebugLog.AddEntry(DebugLog.EntryKind.QWord, flag, name, null, index, value, 0);
            }
            if (!flag)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return flag;
        }

        /// <summary>
        /// Mirrors ReadBufferByte, but the byte logged is the one being written.
        /// </summary>
        public static bool WriteBufferByte(string name, int index, byte value)
        {
            bool flag = BufferWriteMethod(name, index, value);
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !flag))
            {
                DebugLog.AddEntry(DebugLog.EntryKind.Text, flag, name, null, index, value, 0);
            }
            if (!flag)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return flag;
        }

        /// <summary>
        /// Logs the value after the delegate has filled it.
        /// </summary>
        public static bool ReadBufferValue(string name, ref int value)
        {
            bool flag = BufferRefMethod(name, ref value);
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !flag))
            {
                DebugLog.AddEntry(DebugLog.EntryKind.Null, flag, name, null, value, 0, 0);
            }
            if (!flag)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return flag;
        }

        public static bool WriteBufferValue(string name, int value)
        {
            bool flag = BufferValueMethod(name, value);
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !flag))
            {
                DebugLog.AddEntry(DebugLog.EntryKind.Byte, flag, name, null, value, 0, 0);
            }
            if (!flag)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return flag;
        }

        /// <summary>
        /// Uses the same RefValueMethod delegate as CallMethodRef; the only difference is the
        /// EntryKind of the log entry.
        /// </summary>
        public static bool CallMethodRefTracked(string method, ref int value)
        {
            bool flag = RefValueMethod(method, ref value);
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !flag))
            {
                DebugLog.AddEntry(DebugLog.EntryKind.IndexValue, flag, method, null, value, 0, 0);
            }
            if (!flag)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return flag;
        }

        /// <summary>
        /// This delegate returns an int status. Only exactly 1 counts as success, and the raw
        /// status goes into the last log slot, so failure codes such as 0 and 2 stay
        /// distinguishable in the log.
        /// </summary>
        public static bool WriteFieldValue(string name, int value)
        {
            bool result = false;
            int num = FieldValueMethod(name, value);
            if (num == 1)
            {
                result = true;
            }
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !result))
            {
                DebugLog.AddEntry(DebugLog.EntryKind.Operation14, result, name, null, value, 0, num);
            }
            if (!result)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return result;
        }

        /// <summary>
        /// Same status rule as WriteFieldValue. The overwrite_function name goes into the log's
        /// text slot.
        /// </summary>
        public static bool WriteFieldOverwrite(string name, int value, string overwrite_function)
        {
            bool result = false;
            int num = FieldValueOverwriteMethod(name, value, overwrite_function);
            if (num == 1)
            {
                result = true;
            }
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !result))
            {
                DebugLog.AddEntry(DebugLog.EntryKind.Operation15, result, name, overwrite_function, value, 0, num);
            }
            if (!result)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return result;
        }

        /// <summary>
        /// The wrapper takes offset, dataSize, fieldFlags, but the delegate receives fieldFlags,
        /// offset, dataSize. Keep this order when changing either signature. The byte arguments
        /// widen to int.
        /// </summary>
        public static bool ReadFieldBits(string name, ref int value, int offset, byte dataSize, byte fieldFlags)
        {
            bool result = false;
            int num = FieldBitsReadMethod(name, ref value, fieldFlags, offset, dataSize);
            if (num == 1)
            {
                result = true;
            }
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !result))
            {
                // Two-digit hex size followed by two-digit hex flags; for example, dataSize 8 and
                // fieldFlags 3 give "0803".
                string data = string.Format("{0:X2}", dataSize) + string.Format("{0:X2}", fieldFlags);
                DebugLog.AddEntry(DebugLog.EntryKind.Operation16, result, name, data, value, offset, num);
            }
            if (!result)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return result;
        }

        /// <summary>
        /// Same argument reordering and status rule as ReadFieldBits, with overwrite_function
        /// passed through last.
        /// </summary>
        public static bool ReadFieldBitsOverwrite(string name, ref int value, int offset, byte dataSize, byte fieldFlags, string overwrite_function)
        {
            bool result = false;
            int num = FieldBitsReadOverwriteMethod(name, ref value, fieldFlags, offset, dataSize, overwrite_function);
            if (num == 1)
            {
                result = true;
            }
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !result))
            {
                // The overwrite_function name comes first, so the last four characters always hold
                // size and flags. String concatenation treats a null name as empty.
                string text = overwrite_function + string.Format("{0:X2}", dataSize) + string.Format("{0:X2}", fieldFlags);
                DebugLog.AddEntry(DebugLog.EntryKind.Operation17, result, name, text, value, offset, num);
            }
            if (!result)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return result;
        }

        /// <summary>
        /// Write counterpart of ReadFieldBits, with the same parameter reordering and the same rule
        /// that status 1 is success.
        /// </summary>
        public static bool WriteFieldBits(string name, int value, int offset, byte dataSize, byte fieldFlags)
        {
            bool result = false;
            int num = FieldBitsWriteMethod(name, value, fieldFlags, offset, dataSize);
            if (num == 1)
            {
                result = true;
            }
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !result))
            {
                string text = string.Format("{0:X2}", dataSize) + string.Format("{0:X2}", fieldFlags);
                DebugLog.AddEntry(DebugLog.EntryKind.Operation18, result, name, text, value, offset, num);
            }
            if (!result)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return result;
        }

        /// <summary>
        /// Write counterpart of ReadFieldBitsOverwrite; the log text is built the same way.
        /// </summary>
        public static bool WriteFieldBitsOverwrite(string name, int value, int offset, byte dataSize, byte fieldFlags, string overwrite_function)
        {
            bool result = false;
            int num = FieldBitsWriteOverwriteMethod(name, value, fieldFlags, offset, dataSize, overwrite_function);
            if (num == 1)
            {
                result = true;
            }
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !result))
            {
                string text = overwrite_function + string.Format("{0:X2}", dataSize) + string.Format("{0:X2}", fieldFlags);
                DebugLog.AddEntry(DebugLog.EntryKind.Operation19, result, name, text, value, offset, num);
            }
            if (!result)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return result;
        }

        /// <summary>
        /// Returns true only when the delegate's status is 1. The log entry uses a length-prefixed
        /// composite of method and name in place of the plain method name, and value is logged
        /// after the call.
        /// </summary>
        public static bool CallIndexedMethodRef(string method, string name, ref int value, int type, int index, string path)
        {
            bool result = false;
            int num = IndexedRefMethod(method, name, ref value, type, index, path);
            if (num == 1)
            {
                result = true;
            }
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !result))
            {
                string text;
                // Each string is written as its length in four hex digits followed by its text,
                // and null or empty becomes "0000". For example, method "ABC" and name "X1" give
                // "0003ABC0002X1".
                if (method == null)
                {
                    text = "0000";
                }
                else
                {
                    if (method.Length > 0)
                    {
                        text = string.Format("{0:X4}", method.Length) + method;
                    }
                    else
                    {
                        text = "0000";
                    }
                }
                if (name == null)
                {
                    text += "0000";
                }
                else
                {
                    if (name.Length > 0)
                    {
                        text = text + string.Format("{0:X4}", name.Length) + name;
                    }
                    else
                    {
                        text += "0000";
                    }
                }
                // The index is written as four hex digits before the path; for example, 10 becomes
                // "000A". Only 0 to 65535 fit in four digits; negative or larger values produce
                // more digits.
                string data = string.Format("{0:X4}", index) + path;
                DebugLog.AddEntry(DebugLog.EntryKind.Operation20, result, text, data, value, type, num);
            }
            if (!result)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return result;
        }

        /// <summary>
        /// Same encoding and status rule as CallIndexedMethodRef, except that value is the input
        /// being written.
        /// </summary>
        public static bool CallIndexedMethodValue(string method, string name, int value, int type, int index, string path)
        {
            bool result = false;
            int num = IndexedValueMethod(method, name, value, type, index, path);
            if (num == 1)
            {
                result = true;
            }
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !result))
            {
                string text;
                if (method == null)
                {
                    text = "0000";
                }
                else if (method.Length > 0)
                {
                    text = string.Format("{0:X4}", method.Length) + method;
                }
                else
                {
                    text = "0000";
                }

                if (name == null)
                {
                    text += "0000";
                }
                else if (name.Length > 0)
                {
                    text = text + string.Format("{0:X4}", name.Length) + name;
                }
                else
                {
                    text += "0000";
                }

                string data = string.Format("{0:X4}", index) + path;

                DebugLog.AddEntry(DebugLog.EntryKind.Operation21, result, text, data, value, type, num);
            }
            if (!result)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return result;
        }

        /// <summary>
        /// A null array is the only failure signal; an empty array counts as success and is logged
        /// through BytesToHex.
        /// </summary>
        public static byte[] ReadMethodBytes(string method)
        {
            byte[] array = ReadBytesMethod(method);
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || array == null))
            {
                if (array != null)
                {
                    DebugLog.AddEntry(DebugLog.EntryKind.NameSegment, true, method, DebugLog.BytesToHex(array), 0, 0, 0);
                }
                else
                {
                    DebugLog.AddEntry(DebugLog.EntryKind.NameSegment, false, method, null, 0, 0, 0);
                }
            }
            if (array == null)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return array;
        }

        /// <summary>
        /// Status 1 means success. The raw status, the index and dataLength are all logged.
        /// </summary>
        public static bool WriteMethodBytes(string method, int index, int dataLength, byte[] data)
        {
            bool result = false;
            int num = WriteBytesMethod(method, index, dataLength, data);
            if (num == 1)
            {
                result = true;
            }
            if (DebugLog.IsLoggingEnabled && (!DebugLog.ShowOnlyErrors || !result))
            {
                string data2;
                // A null or empty array logs "null" regardless of dataLength.
                if (data == null || data.Length < 1)
                {
                    data2 = "null";
                }
                else
                {
                    // The first byte is always printed once data is non-empty, even when
                    // dataLength is zero or less. Later bytes stop at whichever of dataLength or
                    // data.Length is reached first; for example, {1A,2B,3C} with dataLength 2
                    // gives "{ 1A, 2B }".
                    data2 = "{ " + string.Format("{0:X2}", data[0]);
                    int num2 = 1;
                    while (num2 < dataLength && num2 < data.Length)
                    {
                        data2 = data2 + ", " + string.Format("{0:X2}", data[num2]);
                        num2++;
                    }
                    data2 += " }";
                }
                DebugLog.AddEntry(DebugLog.EntryKind.ReturnValue, result, method, data2, index, dataLength, num);
            }
            if (!result)
            {
                ProfileLoader.IsUpdatePending = true;
            }
            return result;
        }

        /// <summary>
        /// The delegate fields are public and static, so any code can assign or replace them. Each
        /// wrapper reads its field at call time, so a replacement takes effect on the next call.
        /// </summary>
        public static HardwareBridge.SimpleCallback SimpleMethod = null;

        public static HardwareBridge.RefValueCallback RefValueMethod = null;

        public static HardwareBridge.ValueCallback ValueMethod = null;

        public static HardwareBridge.RefResultCallback RefResultMethod = null;

        public static HardwareBridge.ArrayCallback ArrayMethod = null;

        public static HardwareBridge.PathRefCallback PathRefMethod = null;

        public static HardwareBridge.PathValueCallback PathValueMethod = null;

        public static HardwareBridge.BufferReadCallback BufferReadMethod = null;

        public static HardwareBridge.BufferWriteCallback BufferWriteMethod = null;

        public static HardwareBridge.BufferRefCallback BufferRefMethod = null;

        public static HardwareBridge.BufferValueCallback BufferValueMethod = null;

        /// <summary>
        /// The delegates from here through WriteBytesMethod, except ReadBytesMethod, return an int
        /// status instead of a bool; their wrappers treat only 1 as success.
        /// </summary>
        public static HardwareBridge.FieldValueCallback FieldValueMethod = null;

        public static HardwareBridge.FieldValueOverwriteCallback FieldValueOverwriteMethod = null;

        public static HardwareBridge.FieldBitsReadCallback FieldBitsReadMethod = null;

        public static HardwareBridge.FieldBitsReadOverwriteCallback FieldBitsReadOverwriteMethod = null;

        public static HardwareBridge.FieldBitsWriteCallback FieldBitsWriteMethod = null;

        public static HardwareBridge.FieldBitsWriteOverwriteCallback FieldBitsWriteOverwriteMethod = null;

        public static HardwareBridge.IndexedRefCallback IndexedRefMethod = null;

        public static HardwareBridge.IndexedValueCallback IndexedValueMethod = null;

        public static HardwareBridge.ReadBytesCallback ReadBytesMethod = null;

        public static HardwareBridge.WriteBytesCallback WriteBytesMethod = null;

        /// <summary>
        /// Lists the 22 wrapper names in the order the wrappers are declared and is passed to
        /// "_int" during binding. Renaming, adding or reordering a wrapper without updating this
        /// list makes the two disagree.
        /// </summary>
        private static readonly string[] MethodNames = new string[]
        {
            "CallMethod",
            "CallMethodRef",
            "CallMethodValue",
            "CallMethodValueRef",
            "CallMethodArrays",
            "ReadPathValue",
            "WritePathValue",
            "ReadBufferByte",
            "WriteBufferByte",
            "ReadBufferValue",
            "WriteBufferValue",
            "CallMethodRefTracked",
            "WriteFieldValue",
            "WriteFieldOverwrite",
            "ReadFieldBits",
            "ReadFieldBitsOverwrite",
            "WriteFieldBits",
            "WriteFieldBitsOverwrite",
            "CallIndexedMethodRef",
            "CallIndexedMethodValue",
            "ReadMethodBytes",
            "WriteMethodBytes"
        };

        /// <summary>
        /// Declared first but used last, by WriteMethodBytes; like the field delegates, it returns
        /// an int status where 1 means success.
        /// </summary>
        public delegate int WriteBytesCallback(string method, int index, int dataLength, byte[] data);

        /// <summary>
        /// The bool-returning delegates report success directly, and their wrappers use that bool
        /// unchanged.
        /// </summary>
        public delegate bool SimpleCallback(string method);

        public delegate bool RefValueCallback(string method, ref int value);

        public delegate bool ValueCallback(string method, int value);

        public delegate bool RefResultCallback(string method, int value, ref int returnValue);

        public delegate bool ArrayCallback(string method, int[] InArgument, int InArgumentCount, ref int[] OutArgument, int OutArgumentCount);

        public delegate bool PathRefCallback(string name, string path, ref int value);

        public delegate bool PathValueCallback(string name, string path, int value);

        public delegate bool BufferReadCallback(string buffer_name, int bufferIndex, ref byte readValue);

        public delegate bool BufferWriteCallback(string buffer_name, int bufferIndex, byte writeValue);

        public delegate bool BufferRefCallback(string buffer_name, ref int readValue);

        public delegate bool BufferValueCallback(string buffer_name, int writeValue);

        /// <summary>
        /// The int-returning field delegates receive offset, size and flags as int even though the
        /// wrappers accept the size and flags as bytes.
        /// </summary>
        public delegate int FieldValueCallback(string field_name, int writeValue);

        public delegate int FieldValueOverwriteCallback(string field_name, int writeValue, string overwrite_function);

        public delegate int FieldBitsReadCallback(string field_name, ref int readValue, int FieldFlags, int Offset, int DataSize);

        public delegate int FieldBitsReadOverwriteCallback(string field_name, ref int readValue, int FieldFlags, int Offset, int DataSize, string overwrite_function);

        public delegate int FieldBitsWriteCallback(string field_name, int writeValue, int FieldFlags, int Offset, int DataSize);

        public delegate int FieldBitsWriteOverwriteCallback(string field_name, int writeValue, int FieldFlags, int Offset, int DataSize, string overwrite_function);

        public delegate int IndexedRefCallback(string method, string name, ref int value, int type, int index, string path);

        public delegate int IndexedValueCallback(string method, string name, int value, int type, int index, string path);

        /// <summary>
        /// The only delegate that returns data instead of a status; its wrapper treats null as
        /// failure.
        /// </summary>
        public delegate byte[] ReadBytesCallback(string method);
    }
}
