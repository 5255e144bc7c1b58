using System;
using System.Drawing;
using System.Threading;
using Microsoft.Win32;
using System.Security.Permissions;
using System.Security.Principal;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Management;
using Interop;
using Literals;

namespace Notebook_Hardware_Control
{
	public partial class MainForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Returns at once if a check is already running, and clears that flag only at the very
		/// end. On a call while ٹ is false it blocks the calling thread for 25 seconds, plus 5 more
		/// on the step below.
		/// </summary>
		public void CheckForUpdate() 
		{
			string newVersion = "";
			System.Threading.ThreadPriority tPriority;
			int vIndex;
			string cVersion = "";

			if ( updateCheckRunning ) return;
			updateCheckRunning = true;

			if ( ٹ == false )
			{
				Thread.Sleep(25000);

				// ٺ is set before QuickBootClear(true) runs, so that step happens at most once per
				// process even across repeated calls.
				if ( ٺ == false )
				{
					ٺ = true;
					QuickBootClear(true);
					Thread.Sleep(5000);
				}
			}

			// Contacts the version source only when auto-update is enabled or ٹ is already true.
			// Any exception in this block is swallowed, so no balloon appears.
			if ( MainForm.autoUpdateEnabled || ٹ )
			{
				try
				{
					// The thread runs at BelowNormal only for the GetVersion call, and its
					// previous priority is restored straight after.
					tPriority = Thread.CurrentThread.Priority;
					Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;

					newVersion = AlertHelper.GetVersion(string.Intern(StringUnpacker.Unpack("", 1699588946)), ط);

					Thread.CurrentThread.Priority = tPriority;

					if ( newVersion != "" )
					{
						cVersion = System.Windows.Forms.Application.ProductVersion;
						vIndex = cVersion.IndexOf(".", 0, cVersion.Length);
						vIndex++;
						vIndex = cVersion.IndexOf(".", vIndex, cVersion.Length - vIndex);
						cVersion = cVersion.Substring(0, vIndex);

						vIndex = newVersion.IndexOf(".", 0, newVersion.Length);
						vIndex++;
						vIndex = newVersion.IndexOf(".", vIndex, newVersion.Length - vIndex);
						newVersion = newVersion.Substring(0, vIndex);

						// A differing version is always announced. A matching one is reported only
						// when ٹ is true.
						if ( cVersion != newVersion )
						{
							AlertService.ShowBalloon(this.Text, "New Version " + newVersion + string.Intern(StringUnpacker.Unpack("", 1505700656)), ShellMethods.BalloonIcon.Info, UInt32.MaxValue);
						}
						else if ( ٹ )
						{
							AlertService.ShowBalloon(this.Text, "You have the latest version " + newVersion + string.Intern(StringUnpacker.Unpack("", 65643066)), ShellMethods.BalloonIcon.Info, UInt32.MaxValue);
						}
					}
					else if ( ٹ )
					{
						AlertService.ShowBalloon(this.Text, string.Intern(StringUnpacker.Unpack("", 1338657539)) + newVersion + "\nFor news and program updates, visit the web page at: http://www.notebook-tools.example", ShellMethods.BalloonIcon.Info, UInt32.MaxValue);
					}
				} 
				catch {}
			}

			// Setting ٹ here means later calls skip the startup wait and the QuickBootClear step,
			// and always run the version check.
			ReapplyWorkingSet();
			ٹ = true;
			updateCheckRunning = false;
		}

		/// <summary>
		/// As administrator it calls the setup routine directly. Otherwise it sends the request to
		/// the service through ServiceChannel's shared memory.
		/// </summary>
		private static bool QuickBootClear(bool Signal)
		{
			if ( IsAdmin )
			{
				return FrameworkInstaller.RunFrameworkSetup(Signal);
			}

			bool Result = false;
			int x = 0;

			// Acquire the semaphore
			Kernel32.WaitForSingleObject(ServiceChannel.MemoryFreeSemaphore, UInt32.MaxValue);

			// Serialize access to the shared memory portion of ServiceChannel.View
			Marshal.WriteInt32(ServiceChannel.View, 3084, 0);
			// The block layout used here is: the result slot at 3084, zeroed first; the request
			// code at 3088; and Signal as 0 or 1 at 3092. The result is read back only when
			// SendCommand reports success, otherwise false is returned.
			Marshal.WriteInt32(ServiceChannel.View, 3088, 0xe005); // Write "request"

			// Write new value
			Marshal.WriteInt32(ServiceChannel.View, 3092, Convert.ToInt32(Signal)); 

			if ( ServiceChannel.SendCommand(2560u) )
			{
				Result = Convert.ToBoolean(Marshal.ReadInt32(ServiceChannel.View, 3084));
			}

			// Finished serializing access to the shared memory portion of ServiceChannel.View

			Kernel32.ReleaseSemaphore(ServiceChannel.MemoryFreeSemaphore, 1, out x);

			return Result;

		}

		/// <summary>
		/// Creates the regular, bold, italic and bold-italic Verdana fonts at 8.25 pt. Any failure
		/// shows a warning and returns false, and then Main never creates the form.
		/// </summary>
		private static bool TestFonts()
		{
			System.Drawing.Font a = null;
			try
			{
				a = new System.Drawing.Font("Verdana",
					8.25F,
					System.Drawing.FontStyle.Regular,
					System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));

				a = new System.Drawing.Font("Verdana",
					8.25F,
					System.Drawing.FontStyle.Bold,
					System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));

				a = new System.Drawing.Font("Verdana",
					8.25F,
					System.Drawing.FontStyle.Italic,
					System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));

				a = new System.Drawing.Font("Verdana",
					8.25F,
					System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic,
					System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
				a.Dispose();
				a = null;
			}
			catch
			{
				MessageBox.Show(string.Intern(StringUnpacker.Unpack("", 478420910)), string.Intern(StringUnpacker.Unpack("", 1386228925)), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
				return false;
			}
			return true;

		}

		[STAThread]
		static void Main(string[] args)
		{
			int y;
			bool Customize = false;
			bool Store = false;

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			// Each argument is matched by substring, so an argument containing a token anywhere
			// sets its flag. The first matching token wins because of the continue.
			if (args.Length > 0)
			{
				for ( y = 0; y < args.Length; y++)
				{

					if (args[y].IndexOf(string.Intern(StringUnpacker.Unpack("", 1233816403)), 0) != -1)
					{
						Customize = true;
						continue;
					}
					if (args[y].IndexOf(string.Intern(StringUnpacker.Unpack("", 804727665)), 0) != -1)
					{
						Store = true;
						continue;
					}
					if (args[y].IndexOf(string.Intern(StringUnpacker.Unpack("", 1770253611)), 0) != -1)
					{
						hasInvalidArgs = true;
					}
				}
			}

			// AppDirectory must be set before the settings path is built from it.
			GetAppLocation();
			SettingsStore.Load(AppDirectory + "settings.xml", 0);

			IsAdmin = IsAdministrator();
			OsDetector.DetectOperatingSystem();

			// On the admin path it tears down the setup, the service and the driver. Both paths
			// then end the process.
			if ( Store )
			{
				if ( IsAdmin )
				{
					FrameworkInstaller.RunFrameworkSetup(false);
					ServiceLauncher.StopAndDeleteService();
					DriverInstaller.UnloadDriver();
				}
				else
				{
					ShowStaticError(string.Intern(StringUnpacker.Unpack("", 35406672)));
				}
				KillProcess();
			}

			// The service state also decides whether the single-instance mutex is per-user or
			// global.
			IsConnected = ServiceLauncher.EnsureServiceStarted();

			if ( IsInstallerFirstInstance(IsConnected) == false )
			{
				if ( Customize )
				{
					return;
				}

				// When another instance holds the mutex, a registered message goes to
				// HWND_BROADCAST (0xFFFF) with wParam 0xFFFF0000 and lParam 1. A warning is shown
				// only if registering or posting fails.
				if ( WindowMessages.Register() && NativeMethods.PostMessage((IntPtr)0xFFFF, WindowMessages.MessageId, 0xFFFF0000u, 1u) )
				{
					return;
				}

				MessageBox.Show(string.Intern(StringUnpacker.Unpack("", 1540037946)), string.Intern(StringUnpacker.Unpack("", 154329869)), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
				return;
			}

			// The IPC channel is opened only when the service is running. Failing to open it ends
			// the process.
			if ( IsConnected && ServiceChannel.Open(IsAdmin) == false )
			{
				ShowStaticError("ERROR! -> Can't start IPC service!");
				KillProcess();
			}

			if ( IsAdmin == false && IsConnected == false )
			{
				MessageBox.Show(string.Intern(StringUnpacker.Unpack("", 995120925)), string.Intern(StringUnpacker.Unpack("", 1399384404)), MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
				return;
			}

			if ( TestFonts() )
			{
				Application.Run(new MainForm());
			}
		}

		/// <summary>
		/// createdNew is true only for the first holder of the name. The per-user form appends the
		/// current user name. The mutex is kept in InstanceMutex for later use.
		/// </summary>
		private static bool IsInstallerFirstInstance(bool PerUser)
		{
			bool createdNew = false;
			string mutexName = null;

			if ( PerUser )
			{
				mutexName = string.Intern(StringUnpacker.Unpack("", 1785652332)) + System.Environment.UserName;
			}
			else
			{
				mutexName = string.Intern(StringUnpacker.Unpack("", 1819867489));
			}

			InstanceMutex = AlertHelper.CreateMutex(mutexName, ref createdNew);
			return createdNew;
		}

		/// <summary>
		/// Keeps the module path up to and including the last occurrence of the separator string.
		/// For example, with a 20-character path whose last separator is at 9, Remove(10, 10)
		/// leaves the first 10 characters.
		/// </summary>
		private static void GetAppLocation()
		{
			AppDirectory = CurrentProcess.MainModule.FileName.ToString();
			int x = AppDirectory.LastIndexOf(string.Intern(StringUnpacker.Unpack("", 11959584)));
			AppDirectory = AppDirectory.Remove(x + 1, AppDirectory.Length - x - 1);
		}

		private static bool IsAdministrator()
		{
			bool isAdmin;
			try
			{
				AppDomain.CurrentDomain.SetPrincipalPolicy(PrincipalPolicy.WindowsPrincipal);
				WindowsPrincipal principal = (WindowsPrincipal)Thread.CurrentPrincipal;
				isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
			}
			catch
			{
				// A failed role check is treated as administrator.
				isAdmin = true;
			}
			return isAdmin;
		}

		/// <summary>
		/// Every read recomputes AppDirectory.
		/// </summary>
		public static string SettingsFile { get { GetAppLocation(); return AppDirectory + iz; } }

		public static string DefaultSetting { get { SettingsStore.Load(SettingsFile, 0); return SettingsStore.GetString(Resources.RegKey5, "Name0", null); } }

		/// <summary>
		/// Both setting properties reload the file on each read. Here the byte under Number0
		/// (default 0) picks the key, so 3 reads "Name3".
		/// </summary>
		public static string LastSetting { get { SettingsStore.Load(SettingsFile, 0); return SettingsStore.GetString(Resources.RegKey5, "Name" + SettingsStore.GetByte(Resources.RegKey2, "Number0", 0), null); } }

		public static void RestartElevated(string message)
		{
			ShowStaticError(message);
			// Relaunches the executable with the "runas" verb and passes on every argument except
			// element 0, the program path. Errors, such as the user declining, are ignored.
			try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Application.ExecutablePath, string.Join(" ", Environment.GetCommandLineArgs(), 1, Environment.GetCommandLineArgs().Length - 1)) { Verb = "runas" });}catch{}
		}

		public static void ApplySettings(string file, IWin32Window owner, bool show)
		{
			LoadSettingsFile(file);
			// The form is built even when show is false. It is then left unshown.
			MainForm form = new MainForm();
			if ( show )
			{
				form.Show(owner);
			}
		}

		/// <summary>
		/// What the main window needs before it is made: the settings file loaded, the admin state and the OS version
		/// </summary>
		public static void LoadSettingsFile(string file)
		{
			// Repeats Main's settings, admin and OS steps so a MainForm can be built outside Main.
			SettingsStore.Load(file, 0);
			IsAdmin = IsAdministrator();
			OsDetector.DetectOperatingSystem();
		}

	}

}
