using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using static Notebook_Hardware_Control.Interop.Advapi32;

namespace Notebook_Hardware_Control
{
	/// <summary>
	/// Installs, starts, stops and removes the Notebook Hardware Control Service (nhcservice.exe,
	/// beside the program) through the service control manager.
	/// </summary>
	public class ServiceLauncher
	{
		private const uint ScManagerAllAccess = 0xF003F;
		private const uint ServiceAllAccess = 0xF01FF;
		private const uint ServiceWin32OwnProcess = 0x10;
		private const uint ServiceAutoStart = 2;
		private const uint ServiceErrorNormal = 1;
		private const uint ServiceControlStop = 1;
		private const uint ServiceStopped = 1;
		private const uint ServiceRunning = 4;
		private const int ErrorServiceAlreadyRunning = 1056;
		private const int StartWaitMilliseconds = 30000;

		/// <summary>
		/// The name the service is installed under; the settings' CustomName replaces it.
		/// </summary>
		public static string DisplayName = MainForm.iw;

		/// <summary>
		/// Run when the licence check fails without a connection to the service: the service goes.
		/// </summary>
		public static Action OnCleanup = new Action(ServiceLauncher.StopAndDeleteService);

		private static string ServicePath
		{
			get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, MainForm.ix); }
		}

		/// <summary>
		/// Installs the service for nhcservice.exe unless it is installed already; false when that fails.
		/// </summary>
		public bool EnsureServiceExecutable()
		{
			if (!File.Exists(ServicePath))
			{
				return false;
			}
			IntPtr manager = OpenSCManager(null, null, ScManagerAllAccess);
			if (manager == IntPtr.Zero)
			{
				return false;
			}
			IntPtr service = OpenService(manager, MainForm.iw, ServiceAllAccess);
			if (service == IntPtr.Zero)
			{
				service = CreateService(manager, MainForm.iw, DisplayName, ServiceAllAccess, ServiceWin32OwnProcess, ServiceAutoStart, ServiceErrorNormal, "\"" + ServicePath + "\"", null, IntPtr.Zero, null, null, null);
			}
			bool installed = service != IntPtr.Zero;
			if (installed)
			{
				CloseServiceHandle(service);
			}
			CloseServiceHandle(manager);
			return installed;
		}

		/// <summary>
		/// Starts the installed service if it is not running and waits for it; true when it runs.
		/// False when the service is not installed.
		/// </summary>
		public static bool EnsureServiceStarted()
		{
			IntPtr manager = OpenSCManager(null, null, ScManagerAllAccess);
			if (manager == IntPtr.Zero)
			{
				return false;
			}
			bool running = false;
			IntPtr service = OpenService(manager, MainForm.iw, ServiceAllAccess);
			if (service != IntPtr.Zero)
			{
				running = Start(service);
				CloseServiceHandle(service);
			}
			CloseServiceHandle(manager);
			return running;
		}

		/// <summary>
		/// Starts the service, trying again for a while when a start fails (a service that is
		/// still stopping cannot start yet).
		/// </summary>
		public static bool StartServiceWithRetry()
		{
			for (int attempt = 0; attempt < 10; attempt++)
			{
				if (EnsureServiceStarted())
				{
					return true;
				}
				Thread.Sleep(500);
			}
			return false;
		}

		/// <summary>
		/// Stops the service and removes it.
		/// </summary>
		public static void StopAndDeleteService()
		{
			IntPtr manager = OpenSCManager(null, null, ScManagerAllAccess);
			if (manager == IntPtr.Zero)
			{
				return;
			}
			IntPtr service = OpenService(manager, MainForm.iw, ServiceAllAccess);
			if (service != IntPtr.Zero)
			{
				ServiceStatus status = new ServiceStatus();
				if (QueryServiceStatus(service, ref status) && status.CurrentState != ServiceStopped)
				{
					ControlService(service, ServiceControlStop, ref status);
				}
				DeleteService(service);
				CloseServiceHandle(service);
			}
			CloseServiceHandle(manager);
		}

		private static bool Start(IntPtr service)
		{
			ServiceStatus status = new ServiceStatus();
			if (!QueryServiceStatus(service, ref status))
			{
				return false;
			}
			if (status.CurrentState == ServiceRunning)
			{
				return true;
			}
			if (!StartService(service, 0, null) && Marshal.GetLastWin32Error() != ErrorServiceAlreadyRunning)
			{
				return false;
			}
			for (int waited = 0; waited < StartWaitMilliseconds; waited += 100)
			{
				if (QueryServiceStatus(service, ref status) && status.CurrentState == ServiceRunning)
				{
					return true;
				}
				Thread.Sleep(100);
			}
			return false;
		}
	}
}
