namespace Notebook_Hardware_Control
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Threading;

    /// <summary>
    /// The service's side of the Inter-Process Communication (IPC) with the program, whose side is
    /// ServiceChannel (ServiceChannel.cs): the request, reply and "shared memory free" semaphores (ControlServiceHost's
    /// FirstHandle, SecondHandle and ThirdHandle) and the shared memory, under the names ServiceChannel opens.
    /// The worker thread waits for a request, carries out the command at 3076 with its parameters
    /// from 3084 on (text and buffers at +1024 and +2048), marks the result at 3080 done and
    /// releases the reply.
    /// </summary>
    public class HardwareIpcServer
    {
        private const uint INVALID_HANDLE_VALUE = 0xFFFFFFFF;
        private const uint PAGE_READWRITE = 4;
        // FILE_MAP_READ | FILE_MAP_WRITE
        private const uint FILE_MAP_READ_WRITE = 6;
        private const uint INFINITE = 0xFFFFFFFF;
        private const uint VIEW_SIZE = 3136;

        // Layout of the shared memory, as ServiceChannel writes it.
        private const int FIRST_BUFFER_OFFSET = 1024;
        private const int SECOND_BUFFER_OFFSET = 2048;
        private const int COMMAND_OFFSET = 3076;
        private const int RESULT_OFFSET = 3080;
        private const int RESULT_DONE = 1;

        private static uint fileMapping = 0;
        private static IntPtr view = IntPtr.Zero;
        private static bool listening = false;

        // The program that sent the handshake (command 5).
        public static int ClientProcessId = 0;
        public static bool ClientShowsMessages = false;
        public static string ClientUserName = "";
        public static string ClientDomainName = "";

        public static int CreateSharedResources()
        {
            ControlServiceHost.FirstHandle = (IntPtr)Interop.Kernel32.CreateSemaphore(IntPtr.Zero, 0, 1, Literals.StringUnpacker.Unpack("", 1365961014));
            ControlServiceHost.SecondHandle = (IntPtr)Interop.Kernel32.CreateSemaphore(IntPtr.Zero, 0, 1, Literals.StringUnpacker.Unpack("", 1357623953));
            ControlServiceHost.ThirdHandle = (IntPtr)Interop.Kernel32.CreateSemaphore(IntPtr.Zero, 1, 1, Literals.StringUnpacker.Unpack("", 1259909249));

            if (ControlServiceHost.FirstHandle == IntPtr.Zero || ControlServiceHost.SecondHandle == IntPtr.Zero || ControlServiceHost.ThirdHandle == IntPtr.Zero)
            {
                return Marshal.GetLastWin32Error();
            }

            fileMapping = Interop.Kernel32.CreateFileMapping(INVALID_HANDLE_VALUE, IntPtr.Zero, PAGE_READWRITE, 0, VIEW_SIZE, Literals.StringUnpacker.Unpack("", 1229270762));

            if (fileMapping == 0)
            {
                return Marshal.GetLastWin32Error();
            }

            view = Interop.Kernel32.MapViewOfFile(fileMapping, FILE_MAP_READ_WRITE, 0, 0, VIEW_SIZE);

            if (view == IntPtr.Zero)
            {
                return Marshal.GetLastWin32Error();
            }

            return 0;
        }

        public static void StartListening()
        {
            listening = true;
            ControlServiceHost.workerThread = new Thread(new ThreadStart(Listen));
            ControlServiceHost.workerThread.IsBackground = true;
            ControlServiceHost.workerThread.Start();
        }

        public static void Shutdown()
        {
            int previousCount;

            if (listening)
            {
                // Wakes the worker, which sees that listening ended.
                listening = false;
                Interop.Kernel32.ReleaseSemaphore((uint)ControlServiceHost.FirstHandle, 1, out previousCount);
                ControlServiceHost.workerThread.Join();
            }

            if (view != IntPtr.Zero)
            {
                Interop.Kernel32.UnmapViewOfFile(view);
                view = IntPtr.Zero;
            }

            Interop.Kernel32.CloseHandle((int)fileMapping);
            Interop.Kernel32.CloseHandle((int)ControlServiceHost.FirstHandle);
            Interop.Kernel32.CloseHandle((int)ControlServiceHost.SecondHandle);
            Interop.Kernel32.CloseHandle((int)ControlServiceHost.ThirdHandle);
            fileMapping = 0;
            ControlServiceHost.FirstHandle = IntPtr.Zero;
            ControlServiceHost.SecondHandle = IntPtr.Zero;
            ControlServiceHost.ThirdHandle = IntPtr.Zero;
        }

        private static void Listen()
        {
            int previousCount;
            uint command;

            while (listening)
            {
                Interop.Kernel32.WaitForSingleObject((uint)ControlServiceHost.FirstHandle, INFINITE);

                if (!listening)
                {
                    break;
                }

                command = (uint)Marshal.ReadInt32(view, COMMAND_OFFSET);

                if (CarryOut(view, command))
                {
                    Marshal.WriteInt32(view, RESULT_OFFSET, RESULT_DONE);
                }

                if (!Interop.Kernel32.ReleaseSemaphore((uint)ControlServiceHost.SecondHandle, 1, out previousCount))
                {
                    HardwareControlService.ShowError(ControlServiceHost.SemaphoreReleaseError);
                }
            }
        }

        /// <summary>
        /// Carries out one request of ServiceChannel on the shared memory at memory; false for a command it does
        /// not know, whose result then stays pending.
        /// </summary>
        public static bool CarryOut(IntPtr memory, uint command)
        {
            switch (command)
            {
                case 5:
                    // Handshake (ServiceChannel.Open): process id, show-message flag, and without it user and domain.
                    ClientProcessId = Marshal.ReadInt32(memory, 3084);
                    ClientShowsMessages = Convert.ToBoolean(Marshal.ReadInt32(memory, 3088));
                    if (!ClientShowsMessages)
                    {
                        ClientUserName = Marshal.PtrToStringUni(new IntPtr(memory.ToInt64() + FIRST_BUFFER_OFFSET), Marshal.ReadInt32(memory, 3096) / 2);
                        ClientDomainName = Marshal.PtrToStringUni(new IntPtr(memory.ToInt64() + SECOND_BUFFER_OFFSET), Marshal.ReadInt32(memory, 3100) / 2);
                    }
                    return true;

                case 6:
                    // Kill a process (ServiceChannel.KillProcess): its id at 3084.
                    try
                    {
                        Process.GetProcessById(Marshal.ReadInt32(memory, 3084)).Kill();
                    }
                    catch
                    {
                    }
                    return true;

                case 0x100:
                case 0x101:
                case 0x102:
                case 0x103:
                case 0x104:
                    CarryOutPowerPolicy(memory, command);
                    return true;

                case 512:
                case 513:
                case 514:
                    CarryOutDiskAccess(memory, command);
                    return true;

                case 2560:
                    // Boot clear (MainForm.QuickBootClear): the .NET Framework set-up, on or off at 3092.
                    Marshal.WriteInt32(memory, 3084, Convert.ToInt32(FrameworkInstaller.RunFrameworkSetup(Convert.ToBoolean(Marshal.ReadInt32(memory, 3092)))));
                    return true;
            }

            return false;
        }

        /// <summary>
        /// PowerPolicy's requests: the result at 3084, the scheme index at 3088, the processor
        /// policy at 0.
        /// </summary>
        private static void CarryOutPowerPolicy(IntPtr memory, uint command)
        {
            bool result = false;
            uint schemeIndex = (uint)Marshal.ReadInt32(memory, 3088);
            Interop.NativePowerApi.ProcessorPowerPolicy policy = new Interop.NativePowerApi.ProcessorPowerPolicy();

            switch (command)
            {
                case 0x100:
                    result = Interop.NativePowerApi.CanUserWritePwrScheme();
                    break;

                case 0x101:
                    result = Interop.NativePowerApi.GetActivePwrScheme(ref schemeIndex);
                    Marshal.WriteInt32(memory, 3088, (int)schemeIndex);
                    break;

                case 0x102:
                    result = Interop.NativePowerApi.ReadProcessorPwrScheme(schemeIndex, ref policy);
                    Marshal.StructureToPtr(policy, memory, false);
                    break;

                case 0x103:
                    policy = (Interop.NativePowerApi.ProcessorPowerPolicy)Marshal.PtrToStructure(memory, typeof(Interop.NativePowerApi.ProcessorPowerPolicy));
                    result = Interop.NativePowerApi.WriteProcessorPwrScheme(schemeIndex, ref policy);
                    break;

                case 0x104:
                    result = Interop.NativePowerApi.SetActivePwrScheme(schemeIndex, IntPtr.Zero, IntPtr.Zero);
                    break;
            }

            Marshal.WriteInt32(memory, 3084, Convert.ToInt32(result));
        }

        /// <summary>
        /// DiskPowerControl's requests: CreateFile (512, the name at 0), CloseHandle (513) and
        /// DeviceIoControl (514, whose buffers are the shared memory's at +1024 and +2048).
        /// </summary>
        private static void CarryOutDiskAccess(IntPtr memory, uint command)
        {
            uint bytesReturned = 0;
            bool result;

            switch (command)
            {
                case 512:
                    Marshal.WriteInt32(memory, 3084, Interop.Kernel32.CreateFile(Marshal.PtrToStringUni(memory), (uint)Marshal.ReadInt32(memory, 3088), (uint)Marshal.ReadInt32(memory, 3092), IntPtr.Zero, (uint)Marshal.ReadInt32(memory, 3100), (uint)Marshal.ReadInt32(memory, 3104), IntPtr.Zero));
                    break;

                case 513:
                    Marshal.WriteInt32(memory, 3084, Convert.ToInt32(Interop.Kernel32.CloseHandle(Marshal.ReadInt32(memory, 3088))));
                    break;

                case 514:
                    result = Interop.Kernel32.DeviceIoControl(Marshal.ReadInt32(memory, 3088), (uint)Marshal.ReadInt32(memory, 3092),
                        SharedBuffer(memory, Marshal.ReadInt32(memory, 3096)), (uint)Marshal.ReadInt32(memory, 3100),
                        SharedBuffer(memory, Marshal.ReadInt32(memory, 3104)), (uint)Marshal.ReadInt32(memory, 3108),
                        ref bytesReturned, IntPtr.Zero);
                    Marshal.WriteInt32(memory, 3084, Convert.ToInt32(result));
                    Marshal.WriteInt32(memory, 3112, (int)bytesReturned);
                    break;
            }
        }

        // The buffer kind DiskPowerControl writes: 1 its send buffer (+1024), 2 its receive buffer (+2048).
        private static IntPtr SharedBuffer(IntPtr memory, int kind)
        {
            if (kind == 1)
            {
                return new IntPtr(memory.ToInt64() + FIRST_BUFFER_OFFSET);
            }
            if (kind == 2)
            {
                return new IntPtr(memory.ToInt64() + SECOND_BUFFER_OFFSET);
            }
            return IntPtr.Zero;
        }
    }
}
