using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Notebook_Hardware_Control
{
	/// <summary>
	/// Loads the product's kernel driver as a service through the service control manager, and
	/// unloads it again. The driver's name is not in the sources.
	/// </summary>
	public class DriverInstaller
	{
		private const string DriverName = "";
		private const uint ScManagerAllAccess = 0xF003F;
		private const uint ServiceAllAccess = 0xF01FF;
		private const uint ServiceKernelDriver = 1;
		private const uint ServiceDemandStart = 3;
		private const uint ServiceErrorNormal = 1;
		private const uint ServiceControlStop = 1;

		[StructLayout(LayoutKind.Sequential)]
		private struct ServiceStatus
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
		private static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, uint dwDesiredAccess);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern IntPtr CreateService(IntPtr hSCManager, string lpServiceName, string lpDisplayName, uint dwDesiredAccess, uint dwServiceType, uint dwStartType, uint dwErrorControl, string lpBinaryPathName, string lpLoadOrderGroup, IntPtr lpdwTagId, string lpDependencies, string lpServiceStartName, string lpPassword);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool StartService(IntPtr hService, uint dwNumServiceArgs, string[] lpServiceArgVectors);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool ControlService(IntPtr hService, uint dwControl, ref ServiceStatus lpServiceStatus);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool DeleteService(IntPtr hService);

		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool CloseServiceHandle(IntPtr hSCObject);

		/// <summary>
		/// Installs the driver service from the driver file beside the program unless it is
		/// installed, and starts it.
		/// </summary>
		public DriverInstaller()
		{
			IntPtr manager = OpenSCManager(null, null, ScManagerAllAccess);
			if (manager == IntPtr.Zero)
			{
				return;
			}
			IntPtr service = OpenService(manager, DriverName, ServiceAllAccess);
			if (service == IntPtr.Zero)
			{
				service = CreateService(manager, DriverName, DriverName, ServiceAllAccess, ServiceKernelDriver, ServiceDemandStart, ServiceErrorNormal, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DriverName), null, IntPtr.Zero, null, null, null);
			}
			if (service != IntPtr.Zero)
			{
				StartService(service, 0, null);
				CloseServiceHandle(service);
			}
			CloseServiceHandle(manager);
		}

		/// <summary>
		/// Stops the driver service and removes it.
		/// </summary>
		public static void UnloadDriver()
		{
			IntPtr manager = OpenSCManager(null, null, ScManagerAllAccess);
			if (manager == IntPtr.Zero)
			{
				return;
			}
			IntPtr service = OpenService(manager, DriverName, ServiceAllAccess);
			if (service != IntPtr.Zero)
			{
				ServiceStatus status = new ServiceStatus();
				ControlService(service, ServiceControlStop, ref status);
				DeleteService(service);
				CloseServiceHandle(service);
			}
			CloseServiceHandle(manager);
		}
	}
}
