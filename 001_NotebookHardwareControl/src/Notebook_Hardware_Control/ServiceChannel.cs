/*
 * Talks to a service over Windows IPC, using three named semaphores and a named file mapping whose
 * 3136-byte view holds fixed-offset fields. Open must run first: it opens the handles, maps the
 * view, writes this process's ID and a show-message flag (plus the user and domain names when that
 * flag is false), then sends command 5. SendCommand runs one request/reply handshake and checks
 * the echoed command and result. MemoryFreeSemaphore guards the shared fields, so Open and
 * KillProcess hold it while writing and sending. Every failure path shows an error, and those
 * inside SendCommand also release that semaphore and end the process.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Notebook_Hardware_Control {
    /// <summary>
    /// All state is static, so a process holds at most one channel, and every method shares the
    /// same handles and view.
    /// </summary>
    public class ServiceChannel {
        #region Private Variables
        private const string ERROR =
            "ERROR -> Inter-Process Communication (IPC) failed! \n\n";
        private const string OPEN_SEMAPHORE_ERROR =
            "OpenSemaphore Error: ";
        private const string OPEN_FILE_MAPPING_ERROR =
            "OpenFileMapping Error: ";
        private const string MAP_VIEW_OF_FILE_ERROR =
            "MapViewOfFile Error: ";
        private const string SENDING_THREAD_ID_ERROR =
            "Sending the Thread ID failed.";
        private const string SEMAPHORE_ERROR =
            "Semaphore synchronisation failed.";
        private const string RELEASE_SEMAPHORE_ERROR =
            "Release Semaphore Error: ";
        private const string INVALID_COMMAND_RESULT_ERROR =
            "Invalid command or result value.";

        // SYNCHRONIZE | SEMAPHORE_MODIFY_STATE
        private const uint SEMAPHORE_ACCESS = 0x00100002;
        // FILE_MAP_READ | FILE_MAP_WRITE
        private const uint FILE_MAP_READ_WRITE = 6;
        /// <summary>
        /// WaitForSingleObject returns this when a zero-timeout wait finds the semaphore
        /// unsignaled; SendCommand relies on it to test state without blocking.
        /// </summary>
        private const uint WAIT_TIMEOUT = 258;
        private const uint INFINITE = 0xFFFFFFFF;
        /// <summary>
        /// Covers every field below: the last one, at offset 3100, ends at byte 3104.
        /// </summary>
        private const uint VIEW_SIZE = 3136;

        // Layout of the shared memory.
        private const int USER_NAME_OFFSET = 1024;
        private const int DOMAIN_NAME_OFFSET = 2048;
        /// <summary>
        /// Command and result are adjacent 32-bit integers that the service reads and overwrites in
        /// place.
        /// </summary>
        private const int COMMAND_OFFSET = 3076;
        private const int RESULT_OFFSET = 3080;
        private const int PROCESS_ID_OFFSET = 3084;
        private const int SHOW_MSG_OFFSET = 3088;
        private const int USER_LENGTH_OFFSET = 3096;
        private const int DOMAIN_LENGTH_OFFSET = 3100;
        /// <summary>
        /// Written into the result field before each request; any reply other than 1 counts as
        /// failure, so a result left at this value fails.
        /// </summary>
        private const int RESULT_PENDING = 65535;
        #endregion Private Variables

        #region Variables
        /// <summary>
        /// Base address of the mapped view, set by Open; every read and write uses an offset from
        /// it.
        /// </summary>
        public static IntPtr View = IntPtr.Zero;
        public static IntPtr UserNameBuffer = IntPtr.Zero;
        public static IntPtr DomainNameBuffer = IntPtr.Zero;
        private static uint _fileMapping = 0;
        private static uint _requestSemaphore = 0;
        private static uint _replySemaphore = 0;
        /// <summary>
        /// Whoever has waited on this semaphore owns the shared fields until it releases it.
        /// </summary>
        public static uint MemoryFreeSemaphore = 0;
        #endregion Variables

        #region Private Variables
        private static bool _isOpened = false;
        #endregion Private Variables

        public static bool Open(bool showMessage) {
            int previousCount = 0, semaphoreError = 0, mappingError = 0, viewError = 0;
            byte[] userName;
            byte[] domainName;
            bool result;

            // Set before any handle is opened, so Close acts after any call to Open, including one
            // that returned early with false.
            _isOpened = true;

            // Opens the named semaphores shared with the service.
            _requestSemaphore = Interop.Kernel32.OpenSemaphore(
                SEMAPHORE_ACCESS,
                false,
                Literals.StringUnpacker.Unpack("", 1365961014));

            _replySemaphore = Interop.Kernel32.OpenSemaphore(
                SEMAPHORE_ACCESS,
                false,
                Literals.StringUnpacker.Unpack("", 1357623953));

            MemoryFreeSemaphore = Interop.Kernel32.OpenSemaphore(
                SEMAPHORE_ACCESS,
                false,
                Literals.StringUnpacker.Unpack("", 1259909249));

            // Any missing semaphore stops Open before the file mapping is touched.
            if (_requestSemaphore == 0 || _replySemaphore == 0 || MemoryFreeSemaphore == 0) {
                semaphoreError = Marshal.GetLastWin32Error();
                MainForm.ShowStaticError(OPEN_SEMAPHORE_ERROR + semaphoreError.ToString());

                return false;
            }

            // Adds a count to the memory-free semaphore. The zero-timeout wait on the next line
            // consumes a leftover reply signal, if there is one, so SendCommand's check finds the
            // reply semaphore unsignaled.
            Interop.Kernel32.ReleaseSemaphore(MemoryFreeSemaphore, 1, out previousCount);
            Interop.Kernel32.WaitForSingleObject(_replySemaphore, 0);

            // Opens the file mapping object.
            _fileMapping = Interop.Kernel32.OpenFileMapping(
                FILE_MAP_READ_WRITE,
                false,
                Literals.StringUnpacker.Unpack("", 1229270762));

            if (_fileMapping == 0) {
                mappingError = Marshal.GetLastWin32Error();
                MainForm.ShowStaticError(OPEN_FILE_MAPPING_ERROR + mappingError.ToString());

                return false;
            }

            // Gets a pointer to the first byte of the mapped view.
            View = Interop.Kernel32.MapViewOfFile(
                _fileMapping,
                FILE_MAP_READ_WRITE,
                0,
                0,
                VIEW_SIZE);

            if (View == IntPtr.Zero) {
                viewError = Marshal.GetLastWin32Error();
                MainForm.ShowStaticError(MAP_VIEW_OF_FILE_ERROR + viewError.ToString());

                return false;
            }

            // The user name area starts at byte 1024 and the domain area at byte 2048 of the view.
            UserNameBuffer = new IntPtr(View.ToInt64() +
                              USER_NAME_OFFSET);
            DomainNameBuffer = new IntPtr(View.ToInt64() +
                              DOMAIN_NAME_OFFSET);

            // Waits until the shared memory is free.
            Interop.Kernel32.WaitForSingleObject(MemoryFreeSemaphore, INFINITE);

            // Write the PID to the shared memory.
            Marshal.WriteInt32(
                View,
                PROCESS_ID_OFFSET, MainForm.CurrentProcess.Id);

            // Write the ShowMsg flag to the shared memory.
            Marshal.WriteInt32(
                View,
                SHOW_MSG_OFFSET, Convert.ToInt32(showMessage));

            // Names are sent only when no message is to be shown. Lengths are byte counts of
            // UTF-16 text, so "abc" is written as 6.
            if (!showMessage) {
                userName = Encoding.Unicode.GetBytes(Environment.UserName);
                domainName = Encoding.Unicode.GetBytes(Environment.UserDomainName);

                // Write the lengths of username and domain to the shared memory.
                Marshal.WriteInt32(
                    View,
                    USER_LENGTH_OFFSET, userName.Length);

                Marshal.WriteInt32(
                    View,
                    DOMAIN_LENGTH_OFFSET, domainName.Length);

                // Write the username to the shared memory.
                Marshal.Copy(userName, 0, UserNameBuffer, userName.Length);

                // Write the domain to the shared memory.
                Marshal.Copy(domainName, 0, DomainNameBuffer, domainName.Length);
            }

            // The only command Open sends; its error text calls this step sending the thread ID.
            result = SendCommand(5);

            if (!result)
                MainForm.ShowStaticError(ERROR + SENDING_THREAD_ID_ERROR);

            // Hands the shared memory back, whether or not the command succeeded.
            Interop.Kernel32.ReleaseSemaphore(MemoryFreeSemaphore, 1, out previousCount);

            return result;
        }

        public static void Close() {
            // Unmaps the view before closing the handles.
            if (_isOpened) {
                Interop.Kernel32.UnmapViewOfFile(View);
                Interop.Kernel32.CloseHandle((int)_fileMapping);
                Interop.Kernel32.CloseHandle((int)_requestSemaphore);
                Interop.Kernel32.CloseHandle((int)_replySemaphore);
                Interop.Kernel32.CloseHandle((int)MemoryFreeSemaphore);
            }
        }

        public static bool SendCommand(uint command) {
            int previousCount;
            int lastError;
            uint commandValue;
            uint resultValue;
            // Zero-timeout waits only test each semaphore. If one is signaled, the wait also takes
            // a count from it, and the check below then fails.
            uint requestWait = Interop.Kernel32.WaitForSingleObject(_requestSemaphore, 0);
            uint replyWait = Interop.Kernel32.WaitForSingleObject(_replySemaphore, 0);

            // Both semaphores must be unsignaled before a command is sent.
            if (requestWait != WAIT_TIMEOUT || replyWait != WAIT_TIMEOUT) {
                MainForm.ShowStaticError(SEMAPHORE_ERROR);
                Interop.Kernel32.ReleaseSemaphore(MemoryFreeSemaphore, 1, out previousCount);
                MainForm.KillProcess();

                return false;
            }

            // Write the command and mark the result as pending.
            Marshal.WriteInt32(View, COMMAND_OFFSET, (int)command);
            // Marks the result pending before the request is signaled, so only a value the service
            // writes can pass the check.
            Marshal.WriteInt32(View, RESULT_OFFSET, RESULT_PENDING);

            // Signals the service to process the command.
            if (!Interop.Kernel32.ReleaseSemaphore(_requestSemaphore, 1, out previousCount)) {
                lastError = Marshal.GetLastWin32Error();
                MainForm.ShowStaticError(RELEASE_SEMAPHORE_ERROR + lastError.ToString());
                Interop.Kernel32.ReleaseSemaphore(MemoryFreeSemaphore, 1, out previousCount);
                MainForm.KillProcess();

                return false;
            }

            // Waits for the reply of the service.
            Interop.Kernel32.WaitForSingleObject(_replySemaphore, INFINITE);
            // After the blocking wait returns, this zero-timeout wait consumes a second reply
            // count if one was released.
            Interop.Kernel32.WaitForSingleObject(_replySemaphore, 0);

            commandValue = (uint)Marshal.ReadInt32(View, COMMAND_OFFSET);
            resultValue = (uint)Marshal.ReadInt32(View, RESULT_OFFSET);

            // The service must echo the same command and set result 1. For example, command 6 with
            // the result still 65535 fails and ends this process.
            if (commandValue == command && resultValue == 1)
                return true;

            MainForm.ShowStaticError(ERROR + INVALID_COMMAND_RESULT_ERROR);
            Interop.Kernel32.ReleaseSemaphore(MemoryFreeSemaphore, 1, out previousCount);
            MainForm.KillProcess();

            return false;
        }

        // Lets the service kill the process.
        public static bool KillProcess(int processId) {
            int previousCount;
            bool result;

            // Reuses the process ID field that Open filled with this process's own ID, now holding
            // the target's ID while command 6 is sent under the memory-free semaphore.
            Interop.Kernel32.WaitForSingleObject(MemoryFreeSemaphore, INFINITE);
            Marshal.WriteInt32(View, PROCESS_ID_OFFSET, processId);
            result = SendCommand(6);
            Interop.Kernel32.ReleaseSemaphore(MemoryFreeSemaphore, 1, out previousCount);

            return result;
        }
    }
}
