using System;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using static Notebook_Hardware_Control.Interop.Advapi32;
using System.Threading;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
	/// <summary>
	/// Small services of the main window, the tray overlays and the licence code (also called
	/// ByteCodec): memory status, uptime, the single-instance mutex, the update check, balloon tips
	/// on controls, the service state and the serial checksum with its byte tables.
	/// </summary>
	public static class AlertHelper
	{
		private const int ErrorAlreadyExists = 183;
		private const uint ServiceRunning = 4;

		/// <summary>
		/// GLOBAL_POWER_POLICY is 192 bytes; the user part's GlobalFlags sit at 172, and bit 0
		/// (EnableSysTrayBatteryMeter) shows the system's battery meter in the tray.
		/// </summary>
		private const int GlobalPowerPolicySize = 192;
		private const int GlobalFlagsOffset = 172;
		private const byte EnableSysTrayBatteryMeter = 1;

		/// <summary>
		/// MEMORYSTATUSEX: total and free physical memory, paging file and virtual memory, in bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct MemoryStatusEx
		{
			public uint Length;
			public uint MemoryLoad;
			public ulong TotalPhysical;
			public ulong AvailablePhysical;
			public ulong TotalPageFile;
			public ulong AvailablePageFile;
			public ulong TotalVirtual;
			public ulong AvailableVirtual;
			public ulong AvailableExtendedVirtual;
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);

		[StructLayout(LayoutKind.Sequential)]
		private struct LastInputInfo
		{
			public uint Size;
			public uint Time;
		}

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool GetLastInputInfo(ref LastInputInfo plii);

		[DllImport("powrprof.dll", SetLastError = true)]
		private static extern bool ReadGlobalPwrPolicy(byte[] pGlobalPowerPolicy);

		[DllImport("powrprof.dll", SetLastError = true)]
		private static extern bool WriteGlobalPwrPolicy(byte[] pGlobalPowerPolicy);

		public static MemoryStatusEx MemoryStatus;

		/// <summary>
		/// The byte tables LicenseManager builds its key from: a substitution of all 256 byte values
		/// and a permutation of them.
		/// </summary>
		public static readonly byte[] SubstitutionTable = new byte[256];
		public static readonly byte[] PermutationTable = new byte[256];

		/// <summary>
		/// Native handle of the single-instance mutex; it is held for the life of the process.
		/// </summary>
		private static uint instanceMutexHandle = 0;

		private static ToolTip balloonTip = null;
		private static Control balloonControl = null;

		static AlertHelper()
		{
			for (int i = 0; i < 256; i++)
			{
				PermutationTable[i] = (byte)(i * 167 + 13);
				SubstitutionTable[i] = (byte)(i * 73 + 41);
			}
		}

		public static void UpdateMemoryStatus()
		{
			MemoryStatus.Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
			GlobalMemoryStatusEx(ref MemoryStatus);
		}

		/// <summary>
		/// The time since the system started, as "d days, hh:mm:ss".
		/// </summary>
		public static string UptimeText()
		{
			TimeSpan uptime = TimeSpan.FromMilliseconds((uint)Environment.TickCount);
			return string.Format("{0} days, {1:D2}:{2:D2}:{3:D2}", uptime.Days, uptime.Hours, uptime.Minutes, uptime.Seconds);
		}

		/// <summary>
		/// The time since the last keyboard or mouse input, in units of 10 ms.
		/// </summary>
		public static int ReadCounter()
		{
			LastInputInfo info = new LastInputInfo();
			info.Size = (uint)Marshal.SizeOf(typeof(LastInputInfo));
			if (!GetLastInputInfo(ref info))
			{
				return 0;
			}
			return (int)(((uint)Environment.TickCount - info.Time) / 10u);
		}

		/// <summary>
		/// Hides (hide true) or shows the system's battery meter in the tray (Windows XP power
		/// options). 1 when that changed the tray, so the program's own icons are put back in order;
		/// 0 when nothing changed or the setting cannot be read.
		/// </summary>
		public static int GetTrayMode(bool hide)
		{
			try
			{
				byte[] policy = new byte[GlobalPowerPolicySize];
				if (!ReadGlobalPwrPolicy(policy))
				{
					return 0;
				}
				bool shown = (policy[GlobalFlagsOffset] & EnableSysTrayBatteryMeter) != 0;
				if (shown != hide)
				{
					return 0;
				}
				policy[GlobalFlagsOffset] ^= EnableSysTrayBatteryMeter;
				return WriteGlobalPwrPolicy(policy) ? 1 : 0;
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// The operating system and runtime the program runs on.
		/// </summary>
		public static string GetSummary()
		{
			return Environment.OSVersion.VersionString + ", .NET " + Environment.Version;
		}

		/// <summary>
		/// Brings the window to the front.
		/// </summary>
		public static void ActivateWindow(Form form)
		{
			SetForegroundWindow(form.Handle);
			form.Activate();
		}

		/// <summary>
		/// Shows a balloon tip (icon 1 information, 2 warning, 3 error) at x, y of the control.
		/// </summary>
		public static void ShowBalloonTip(Control control, int icon, string title, string text, int x, int y)
		{
			HideBalloonTip();
			balloonTip = new ToolTip();
			balloonTip.IsBalloon = true;
			balloonTip.ToolTipIcon = (ToolTipIcon)icon;
			balloonTip.ToolTipTitle = title;
			balloonControl = control;
			balloonTip.Show(text, control, x, y);
		}

		/// <summary>
		/// Hides the balloon tip that ShowBalloonTip showed.
		/// </summary>
		public static void HideBalloonTip()
		{
			if (balloonTip == null)
			{
				return;
			}
			balloonTip.Hide(balloonControl);
			balloonTip.Dispose();
			balloonTip = null;
			balloonControl = null;
		}

		/// <summary>
		/// Creates and takes the named mutex through the system, so that every process sees it;
		/// createdNew is false when another process holds it already.
		/// </summary>
		public static Mutex CreateMutex(string name, ref bool createdNew)
		{
			uint handle = Kernel32.CreateMutex(IntPtr.Zero, true, name);
			createdNew = handle != 0 && Marshal.GetLastWin32Error() != ErrorAlreadyExists;
			if (createdNew)
			{
				instanceMutexHandle = handle;
			}
			return new Mutex(createdNew);
		}

		/// <summary>
		/// Reads the version text at url, waiting at most timeout seconds; "" when it cannot be read.
		/// </summary>
		public static string GetVersion(string url, int timeout)
		{
			try
			{
				WebRequest request = WebRequest.Create(url);
				request.Timeout = timeout * 1000;
				using (WebResponse response = request.GetResponse())
				using (StreamReader reader = new StreamReader(response.GetResponseStream()))
				{
					return reader.ReadToEnd().Trim();
				}
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// True when the named service is installed and running.
		/// </summary>
		public static bool IsRunning(string serviceName)
		{
			bool running = false;
			IntPtr manager = OpenSCManager(null, null, 1u);
			if (manager == IntPtr.Zero)
			{
				return false;
			}
			IntPtr service = OpenService(manager, serviceName, 4u);
			if (service != IntPtr.Zero)
			{
				ServiceStatus status = new ServiceStatus();
				running = QueryServiceStatus(service, ref status) && status.CurrentState == ServiceRunning;
				CloseServiceHandle(service);
			}
			CloseServiceHandle(manager);
			return running;
		}

		/// <summary>
		/// CRC-16 (polynomial 0x1021, start 0xFFFF) over the first length bytes of a serial.
		/// </summary>
		public static ushort ComputeSerialChecksum(ref byte[] data, int length)
		{
			ushort crc = 0xFFFF;
			for (int i = 0; i < length; i++)
			{
				crc ^= (ushort)(data[i] << 8);
				for (int bit = 0; bit < 8; bit++)
				{
					crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
				}
			}
			return crc;
		}
	}
}
