// The native-interop class, called Interop and Platform. Files that say `using Interop;` take its
// nested classes unqualified, which the first line gives them.
global using static Notebook_Hardware_Control.Interop;
global using Platform = Notebook_Hardware_Control.Interop;
using System;
using System.Runtime.InteropServices;

namespace Interop { }

namespace Notebook_Hardware_Control
{
	/// <summary>
	/// The shared buffers handed to the driver and the Windows calls, and the P/Invoke declarations
	/// of kernel32, user32, setupapi, shell32, ntdll and powrprof.
	/// </summary>
	public static class Interop
	{
		private const int BufferSize = 4096;

		/// <summary>
		/// Request, reply and query buffers. They come from VirtualAlloc, so their addresses fit in
		/// the 32-bit ints that callers compute with.
		/// </summary>
		public static IntPtr InputBuffer = IntPtr.Zero;
		public static IntPtr OutputBuffer = IntPtr.Zero;
		public static IntPtr QueryBuffer = IntPtr.Zero;

		public static void Initialize()
		{
			if (InputBuffer == IntPtr.Zero)
				InputBuffer = Kernel32.VirtualAlloc(IntPtr.Zero, (UIntPtr)BufferSize, Kernel32.MemCommit | Kernel32.MemReserve, Kernel32.PageReadWrite);
			if (OutputBuffer == IntPtr.Zero)
				OutputBuffer = Kernel32.VirtualAlloc(IntPtr.Zero, (UIntPtr)BufferSize, Kernel32.MemCommit | Kernel32.MemReserve, Kernel32.PageReadWrite);
			if (QueryBuffer == IntPtr.Zero)
				QueryBuffer = Kernel32.VirtualAlloc(IntPtr.Zero, (UIntPtr)BufferSize, Kernel32.MemCommit | Kernel32.MemReserve, Kernel32.PageReadWrite);
		}

		public static void Shutdown()
		{
			if (InputBuffer != IntPtr.Zero)
				Kernel32.VirtualFree(InputBuffer, UIntPtr.Zero, Kernel32.MemRelease);
			if (OutputBuffer != IntPtr.Zero)
				Kernel32.VirtualFree(OutputBuffer, UIntPtr.Zero, Kernel32.MemRelease);
			if (QueryBuffer != IntPtr.Zero)
				Kernel32.VirtualFree(QueryBuffer, UIntPtr.Zero, Kernel32.MemRelease);
			InputBuffer = IntPtr.Zero;
			OutputBuffer = IntPtr.Zero;
			QueryBuffer = IntPtr.Zero;
		}

		/// <summary>
		/// Clears count 32-bit words.
		/// </summary>
		public static void ZeroMemory(IntPtr buffer, int count)
		{
			for (int i = 0; i < count; i++)
				Marshal.WriteInt32(buffer, i * 4, 0);
		}

		/// <summary>
		/// Clears size bytes.
		/// </summary>
		[DllImport("kernel32.dll")]
		public static extern void RtlZeroMemory(IntPtr buffer, int size);

		public static class IoControl
		{
			public static uint CtlCode(uint deviceType, uint function, uint method, uint access)
			{
				return (deviceType << 16) | (access << 14) | (function << 2) | method;
			}
		}

		public static class Kernel32
		{
			public const uint MemCommit = 0x1000;
			public const uint MemReserve = 0x2000;
			public const uint MemRelease = 0x8000;
			public const uint PageReadWrite = 0x04;

			/// <summary>
			/// SYSTEM_POWER_STATUS: AC line status, battery flag, battery percent, a reserved byte,
			/// then the seconds left and the seconds of a full battery (-1 when unknown).
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			public struct SYSTEM_POWER_STATUS
			{
				public byte ACLineStatus;
				public byte BatteryFlag;
				public byte BatteryLifePercent;
				public byte SystemStatusFlag;
				public int BatteryLifeTime;
				public int BatteryFullLifeTime;
			}

			[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern int CreateFile(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool DeviceIoControl(int hDevice, uint dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize, IntPtr lpOutBuffer, uint nOutBufferSize, ref uint lpBytesReturned, IntPtr lpOverlapped);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool CloseHandle(int hObject);

			[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern uint OpenSemaphore(uint dwDesiredAccess, bool bInheritHandle, string lpName);

			[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern uint CreateSemaphore(IntPtr lpSemaphoreAttributes, int lInitialCount, int lMaximumCount, string lpName);

			[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern uint CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool ReleaseSemaphore(uint hSemaphore, int lReleaseCount, out int lpPreviousCount);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern uint WaitForSingleObject(uint hHandle, uint dwMilliseconds);

			[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern uint OpenFileMapping(uint dwDesiredAccess, bool bInheritHandle, string lpName);

			[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern uint CreateFileMapping(uint hFile, IntPtr lpFileMappingAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern IntPtr MapViewOfFile(uint hFileMappingObject, uint dwDesiredAccess, int dwFileOffsetHigh, int dwFileOffsetLow, uint dwNumberOfBytesToMap);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool GetSystemTimes(ref ulong lpIdleTime, ref ulong lpKernelTime, ref ulong lpUserTime);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool GetSystemPowerStatus(ref SYSTEM_POWER_STATUS lpSystemPowerStatus);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern IntPtr LocalFree(IntPtr hMem);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern IntPtr VirtualAlloc(IntPtr lpAddress, UIntPtr dwSize, uint flAllocationType, uint flProtect);

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern bool VirtualFree(IntPtr lpAddress, UIntPtr dwSize, uint dwFreeType);

			[DllImport("kernel32.dll")]
			public static extern IntPtr GetCurrentThread();

			[DllImport("kernel32.dll", SetLastError = true)]
			public static extern UIntPtr SetThreadAffinityMask(IntPtr hThread, UIntPtr dwThreadAffinityMask);
		}

		public static class NativeMethods
		{
			/// <summary>
			/// RECT: left, top, right, bottom.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			public struct NativeRect
			{
				public int Left;
				public int Top;
				public int Right;
				public int Bottom;
			}

			[DllImport("user32.dll", SetLastError = true)]
			public static extern bool PostMessage(IntPtr hWnd, uint Msg, uint wParam, uint lParam);

			[DllImport("user32.dll", SetLastError = true)]
			public static extern bool GetWindowRect(IntPtr hWnd, ref NativeRect lpRect);

			[DllImport("user32.dll", SetLastError = true)]
			public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

			[DllImport("user32.dll", SetLastError = true)]
			public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

			[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

			[DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

			[DllImport("user32.dll")]
			public static extern IntPtr GetForegroundWindow();

			[DllImport("user32.dll")]
			public static extern uint GetWindowThreadProcessId(IntPtr hWnd, ref int lpdwProcessId);

			[DllImport("user32.dll", SetLastError = true)]
			public static extern bool DestroyIcon(IntPtr hIcon);

			[DllImport("user32.dll", SetLastError = true)]
			public static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, int Flags);

			[DllImport("user32.dll", SetLastError = true)]
			public static extern bool UnregisterPowerSettingNotification(IntPtr Handle);
		}

		public static class SetupApi
		{
			/// <summary>
			/// SP_DEVINFO_DATA.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			public struct DeviceInfoData
			{
				public uint Size;
				public Guid ClassGuid;
				public uint DevInst;
				public IntPtr Reserved;
			}

			/// <summary>
			/// GUID.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			public struct GUID
			{
				public uint Data1;
				public ushort Data2;
				public ushort Data3;
				[MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
				public byte[] Data4;
			}

			/// <summary>
			/// SP_DEVICE_INTERFACE_DATA; cbSize is its size field.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			public struct SP_DEVICE_INTERFACE_DATA
			{
				public uint cbSize;
				public Guid InterfaceClassGuid;
				public uint Flags;
				public IntPtr Reserved;
			}

			/// <summary>
			/// The head of SP_DEVICE_INTERFACE_DETAIL_DATA; the device path follows the size field cbSize.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, Pack = 1)]
			public struct SP_DEVICE_INTERFACE_DETAIL_DATA
			{
				public uint cbSize;
				public ushort DevicePath;
			}

			/// <summary>
			/// Fills a GUID from its parts.
			/// </summary>
			public static GUID MakeGuid(GUID guid, uint a, int b, int c, int d, int e, int f, int g, int h, int i, int j, int k)
			{
				guid.Data1 = a;
				guid.Data2 = (ushort)b;
				guid.Data3 = (ushort)c;
				guid.Data4 = new byte[8] { (byte)d, (byte)e, (byte)f, (byte)g, (byte)h, (byte)i, (byte)j, (byte)k };
				return guid;
			}

			[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern int SetupDiGetClassDevsEx(IntPtr ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags, int DeviceInfoSet, string MachineName, IntPtr Reserved);

			[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern int SetupDiGetClassDevs(IntPtr ClassGuid, IntPtr Enumerator, IntPtr hwndParent, uint Flags);

			[DllImport("setupapi.dll", SetLastError = true)]
			public static extern bool SetupDiEnumDeviceInfo(int DeviceInfoSet, uint MemberIndex, IntPtr DeviceInfoData);

			[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern bool SetupDiGetDeviceRegistryProperty(int DeviceInfoSet, IntPtr DeviceInfoData, uint Property, ref uint PropertyRegDataType, IntPtr PropertyBuffer, uint PropertyBufferSize, ref uint RequiredSize);

			[DllImport("setupapi.dll", SetLastError = true)]
			public static extern bool SetupDiEnumDeviceInterfaces(int DeviceInfoSet, IntPtr DeviceInfoData, IntPtr InterfaceClassGuid, uint MemberIndex, IntPtr DeviceInterfaceData);

			[DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
			public static extern bool SetupDiGetDeviceInterfaceDetail(int DeviceInfoSet, IntPtr DeviceInterfaceData, IntPtr DeviceInterfaceDetailData, int DeviceInterfaceDetailDataSize, out int RequiredSize, IntPtr DeviceInfoData);

			[DllImport("setupapi.dll", SetLastError = true)]
			public static extern bool SetupDiDestroyDeviceInfoList(int DeviceInfoSet);
		}

		public static class ShellMethods
		{
			/// <summary>
			/// The balloon icon of a tray notification (NIIF_*).
			/// </summary>
			public enum BalloonIcon
			{
				None = 0,
				Info = 1,
				Warning = 2,
				Error = 3
			}

			/// <summary>
			/// SHFILEINFO.
			/// </summary>
			[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
			public struct ShellFileInfo
			{
				public IntPtr IconHandle;
				public int IconIndex;
				public uint Attributes;
				[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
				public string DisplayName;
				[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
				public string TypeName;
			}

			[DllImport("shell32.dll", CharSet = CharSet.Auto)]
			public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref ShellFileInfo psfi, uint cbFileInfo, uint uFlags);
		}

		public static class NativeQuery
		{
			public enum ProcessInfoClass
			{
				ProcessBasicInformation = 0
			}

			/// <summary>
			/// SYSTEM_PROCESSOR_PERFORMANCE_INFORMATION, in 100 ns units.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			public struct ProcessorPerfInfo
			{
				public ulong IdleTime;
				public ulong KernelTime;
				public ulong UserTime;
				public ulong DpcTime;
				public ulong InterruptTime;
				public uint InterruptCount;
			}

			[DllImport("ntdll.dll")]
			public static extern int NtQuerySystemInformation(int SystemInformationClass, ref ProcessorPerfInfo SystemInformation, uint SystemInformationLength, ref uint ReturnLength);

			[DllImport("ntdll.dll")]
			public static extern int NtQueryInformationProcess(IntPtr ProcessHandle, ProcessInfoClass ProcessInformationClass, IntPtr ProcessInformation, uint ProcessInformationLength, ref uint ReturnLength);
		}

		/// <summary>
		/// powrprof.dll: the power schemes of XP (numbered, with a processor policy) and the power
		/// plans of Vista and later (GUIDs, with setting indices per power source).
		/// </summary>
		public static class NativePowerApi
		{
			[StructLayout(LayoutKind.Sequential)]
			public struct ProcessorPolicyInfo
			{
				public uint TimeCheck;
				public uint DemoteLimit;
				public uint PromoteLimit;
				public byte DemotePercent;
				public byte PromotePercent;
				public byte Spare0;
				public byte Spare1;
				public uint AllowFlags;
			}

			/// <summary>
			/// PROCESSOR_POWER_POLICY.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			public struct ProcessorPolicy
			{
				public uint Revision;
				public byte DynamicThrottle;
				public byte Spare0;
				public byte Spare1;
				public byte Spare2;
				public uint DisableCStates;
				public uint PolicyCount;
				public ProcessorPolicyInfo Policy0;
				public ProcessorPolicyInfo Policy1;
				public ProcessorPolicyInfo Policy2;
			}

			/// <summary>
			/// MACHINE_PROCESSOR_POWER_POLICY.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			public struct ProcessorPowerPolicy
			{
				public uint Revision;
				public ProcessorPolicy ProcessorPolicyAc;
				public ProcessorPolicy ProcessorPolicyDc;
			}

			[DllImport("powrprof.dll", SetLastError = true)]
			public static extern bool CanUserWritePwrScheme();

			[DllImport("powrprof.dll", SetLastError = true)]
			public static extern bool GetActivePwrScheme(ref uint puiID);

			[DllImport("powrprof.dll", SetLastError = true)]
			public static extern bool SetActivePwrScheme(uint uiID, IntPtr lpGlobalPowerPolicy, IntPtr lpPowerPolicy);

			[DllImport("powrprof.dll", SetLastError = true)]
			public static extern bool ReadProcessorPwrScheme(uint uiID, ref ProcessorPowerPolicy pMachineProcessorPowerPolicy);

			[DllImport("powrprof.dll", SetLastError = true)]
			public static extern bool WriteProcessorPwrScheme(uint uiID, ref ProcessorPowerPolicy pMachineProcessorPowerPolicy);

			[DllImport("powrprof.dll")]
			public static extern uint PowerEnumerate(IntPtr RootPowerKey, IntPtr SchemeGuid, IntPtr SubGroupOfPowerSettingsGuid, int AccessFlags, int Index, byte[] Buffer, ref int BufferSize);

			[DllImport("powrprof.dll")]
			public static extern uint PowerEnumerate(IntPtr RootPowerKey, byte[] SchemeGuid, byte[] SubGroupOfPowerSettingsGuid, int AccessFlags, int Index, byte[] Buffer, ref int BufferSize);

			[DllImport("powrprof.dll")]
			public static extern uint PowerGetActiveScheme(IntPtr UserRootPowerKey, ref IntPtr ActivePolicyGuid);

			[DllImport("powrprof.dll")]
			public static extern uint PowerSetActiveScheme(IntPtr UserRootPowerKey, byte[] SchemeGuid);

			[DllImport("powrprof.dll")]
			public static extern uint PowerReadFriendlyName(IntPtr RootPowerKey, byte[] SchemeGuid, IntPtr SubGroupOfPowerSettingsGuid, IntPtr PowerSettingGuid, byte[] Buffer, ref int BufferSize);

			[DllImport("powrprof.dll")]
			public static extern uint PowerReadACValueIndex(IntPtr RootPowerKey, byte[] SchemeGuid, byte[] SubGroupOfPowerSettingsGuid, byte[] PowerSettingGuid, ref int AcValueIndex);

			[DllImport("powrprof.dll")]
			public static extern uint PowerReadDCValueIndex(IntPtr RootPowerKey, byte[] SchemeGuid, byte[] SubGroupOfPowerSettingsGuid, byte[] PowerSettingGuid, ref int DcValueIndex);

			[DllImport("powrprof.dll")]
			public static extern uint PowerReadACDefaultIndex(IntPtr RootPowerKey, byte[] SchemeGuid, byte[] SubGroupOfPowerSettingsGuid, byte[] PowerSettingGuid, ref int AcDefaultIndex);

			[DllImport("powrprof.dll")]
			public static extern uint PowerReadDCDefaultIndex(IntPtr RootPowerKey, byte[] SchemeGuid, byte[] SubGroupOfPowerSettingsGuid, byte[] PowerSettingGuid, ref int DcDefaultIndex);

			[DllImport("powrprof.dll")]
			public static extern uint PowerWriteACValueIndex(IntPtr RootPowerKey, byte[] SchemeGuid, byte[] SubGroupOfPowerSettingsGuid, byte[] PowerSettingGuid, uint AcValueIndex);

			[DllImport("powrprof.dll")]
			public static extern uint PowerWriteDCValueIndex(IntPtr RootPowerKey, byte[] SchemeGuid, byte[] SubGroupOfPowerSettingsGuid, byte[] PowerSettingGuid, uint DcValueIndex);
		}

		public static class Advapi32
		{
			[StructLayout(LayoutKind.Sequential)]
			public struct ServiceStatus
			{
				public uint ServiceType;
				public uint CurrentState;
				public uint ControlsAccepted;
				public uint Win32ExitCode;
				public uint ServiceSpecificExitCode;
				public uint CheckPoint;
				public uint WaitHint;
			}

			[DllImport("advapi32.dll", SetLastError = true)]
			public static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

			[DllImport("advapi32.dll", SetLastError = true)]
			public static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, uint dwDesiredAccess, uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

			[DllImport("advapi32.dll", SetLastError = true)]
			public static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

			[DllImport("advapi32.dll", SetLastError = true)]
			public static extern bool StartService(IntPtr hService, uint dwNumServiceArgs, string[] lpServiceArgVectors);

			[DllImport("advapi32.dll", SetLastError = true)]
			public static extern bool ControlService(IntPtr hService, uint dwControl, ref ServiceStatus lpServiceStatus);

			[DllImport("advapi32.dll", SetLastError = true)]
			public static extern bool QueryServiceStatus(IntPtr hService, ref ServiceStatus lpServiceStatus);

			[DllImport("advapi32.dll", SetLastError = true)]
			public static extern bool DeleteService(IntPtr hService);

			[DllImport("advapi32.dll", SetLastError = true)]
			public static extern bool CloseServiceHandle(IntPtr hSCObject);
		}
	}
}
