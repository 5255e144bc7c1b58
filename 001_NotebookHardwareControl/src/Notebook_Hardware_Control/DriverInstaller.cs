using System;
using System.IO;
using System.Runtime.InteropServices;
using static Notebook_Hardware_Control.Interop.Advapi32;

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
