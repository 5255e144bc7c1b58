using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	// garvetra.exe and TalteTec.exe started as a user starts them, under the X display of the tests.
	public class StartTests
	{
		[DllImport("user32.dll")]
		static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);

		[DllImport("user32.dll")]
		static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		class Run : IDisposable
		{
			public readonly Process Process;
			readonly StringBuilder output = new StringBuilder();
			public string Output { get { lock (output) return output.ToString(); } }
			public readonly string PowerStore = Path.Combine(Path.GetTempPath(), "nhc_start_tests.powrprof");

			public Run(string exe, string args, string user = null)
			{
				string command = "--debug \"" + Path.Combine(NhcmsgTests.Bin, exe) + "\" " + args;
				var info = user == null ? new ProcessStartInfo("mono", command)
					: new ProcessStartInfo("setpriv", "--reuid=" + user + " --regid=" + user + " --clear-groups mono " + command);
				info.UseShellExecute = false;
				info.WorkingDirectory = NhcmsgTests.Bin;
				info.RedirectStandardOutput = info.RedirectStandardError = true;
				info.EnvironmentVariables["HOME"] = user == null ? Environment.GetEnvironmentVariable("HOME") : Path.GetTempPath();
				info.EnvironmentVariables["NHC_DEVICE_STATE"] = Path.Combine(Path.GetTempPath(), "nhc_start_tests");
				info.EnvironmentVariables["NHC_POWRPROF_STORE"] = PowerStore;
				Process = Process.Start(info);
				Process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
				Process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
				Process.BeginOutputReadLine();
				Process.BeginErrorReadLine();
			}

			public void Dispose()
			{
				if (!Process.HasExited)
					Process.Kill();
				Process.WaitForExit(5000);
				File.Delete(Path.Combine(Path.GetTempPath(), "nhc_start_tests"));
				File.Delete(PowerStore);
			}
		}

		// The top-level windows titled title (null: any) that hold an "OK" button (a message box);
		// with an owner, only that process's own.
		static IntPtr[] Boxes(string title, Process owner)
		{
			var boxes = new System.Collections.Generic.List<IntPtr>();
			for (IntPtr top = FindWindowEx(IntPtr.Zero, IntPtr.Zero, null, title); top != IntPtr.Zero; top = FindWindowEx(IntPtr.Zero, top, null, title))
			{
				IntPtr client = FindWindowEx(top, IntPtr.Zero, null, null);
				int pid = 0;
				if (client != IntPtr.Zero && FindWindowEx(client, IntPtr.Zero, null, "OK") != IntPtr.Zero
					&& (owner == null || Interop.NativeMethods.GetWindowThreadProcessId(client, ref pid) != 0 && pid == owner.Id))
					boxes.Add(client);
			}
			return boxes.ToArray();
		}

		static IntPtr[] WaitForBoxes(string title, int count, Process process)
		{
			var watch = Stopwatch.StartNew();
			IntPtr[] boxes;
			// A box without a known title is told from other programs' boxes by its process.
			while ((boxes = Boxes(title, title == null ? process : null)).Length < count && watch.ElapsedMilliseconds < 60000 && !process.HasExited)
				Thread.Sleep(200);
			return boxes;
		}

		const string Title = "Notebook Hardware Control";

		static int OwnerOf(IntPtr window)
		{
			int pid = 0;
			Interop.NativeMethods.GetWindowThreadProcessId(window, ref pid);
			return pid;
		}

		// The process's icons in the tray host's panel (trayer, started with the display as the README says).
		static IntPtr[] TrayIcons(Process owner)
		{
			var icons = new System.Collections.Generic.List<IntPtr>();
			IntPtr panel = FindWindowEx(IntPtr.Zero, IntPtr.Zero, "trayer", "panel");
			for (IntPtr socket = FindWindowEx(panel, IntPtr.Zero, null, null); panel != IntPtr.Zero && socket != IntPtr.Zero; socket = FindWindowEx(panel, socket, null, null))
			{
				IntPtr icon = FindWindowEx(socket, IntPtr.Zero, null, null);
				if (icon != IntPtr.Zero && OwnerOf(icon) == owner.Id)
					icons.Add(icon);
			}
			return icons.ToArray();
		}

		// The process's first tray icon, once there is one (the program makes its icons anew as it shows
		// and hides them).
		static IntPtr FirstTrayIcon(Process owner)
		{
			IntPtr[] icons = null;
			Until(() => (icons = TrayIcons(owner)).Length > 0, owner, 10000);
			return icons.FirstOrDefault();
		}

		static bool Until(Func<bool> condition, Process process, int milliseconds = 60000)
		{
			var watch = Stopwatch.StartNew();
			while (!condition() && watch.ElapsedMilliseconds < milliseconds && !process.HasExited)
				Thread.Sleep(200);
			return condition();
		}

		// The process's first top-level window of that title; without a title, the first shown one that
		// is not except and is taller than a tooltip (a menu).
		static IntPtr TopWindow(string title, Process owner, IntPtr except = default(IntPtr))
		{
			var r = new Interop.NativeMethods.NativeRect();
			for (IntPtr top = FindWindowEx(IntPtr.Zero, IntPtr.Zero, null, title); top != IntPtr.Zero; top = FindWindowEx(IntPtr.Zero, top, null, title))
				if (OwnerOf(top) == owner.Id && (title != null || top != except && Viewable(top) && Interop.NativeMethods.GetWindowRect(top, ref r) && r.Bottom - r.Top > 80))
					return top;
			return IntPtr.Zero;
		}

		internal static string Tool(string tool, string args)
		{
			var info = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true };
			using (var process = Process.Start(info))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}

		static bool Viewable(IntPtr window) => window != IntPtr.Zero && Tool("xwininfo", "-id " + window).Contains("IsViewable"); // -id 0 waits for a click

		// A user's click on the window (xdotool), at offsets from its top left corner (negative: from its
		// bottom right); false when the window is gone (the program makes its tray icons anew).
		static bool Click(IntPtr window, int x, int y, string click)
		{
			var r = new Interop.NativeMethods.NativeRect();
			if (!Interop.NativeMethods.GetWindowRect(window, ref r)) // left, top, right, bottom
				return false;
			Tool("xdotool", "mousemove --sync " + (x >= 0 ? r.Left + x : r.Right + x) + " " + (y >= 0 ? r.Top + y : r.Bottom + y) + " " + click);
			return true;
		}

		// Whether the process's main window is shown; its X window is looked up each time, as Mono makes
		// it anew when the window changes its border (HideMainWindow).
		static bool Shown(Process owner) => Viewable(TopWindow(Title, owner));

		// A double-click on the process's first tray icon, again (as a user does) while the start still
		// hides the window at its first activation.
		static bool DoubleClickShows(Process owner)
		{
			for (int i = 0; i < 5; i++)
				if (Click(FirstTrayIcon(owner), 12, 11, "click --repeat 2 --delay 100 1") && Until(() => Shown(owner), owner, 5000))
					return true;
			return false;
		}

		[Fact]
		public void GarvetraStartsInTheTrayShowsItsWindowTakesACommandAndExitsFromItsMenu()
		{
			ServiceLauncher.StopAndDeleteService(); // not connected: the start goes on to the main window
			using (var garvetra = new Run("garvetra.exe", ""))
			{
				Assert.True(Until(() => TrayIcons(garvetra.Process).Length > 0, garvetra.Process), "no tray icons");
				Assert.NotEqual(IntPtr.Zero, TopWindow(Title, garvetra.Process));
				Assert.True(DoubleClickShows(garvetra.Process), "a double-click did not show the window");

				// -cb: maximum battery, level 2 (0 % processor state) of the active plan in the powrprof stand-in
				Tool("mono", Path.Combine(NhcmsgTests.Bin, "nhcmsg.exe") + " -cb");
				Assert.True(Until(() => File.ReadAllLines(garvetra.PowerStore).Any(l => l.Contains("bc5038f7-23e0-4960-96da-33abaf5935ec") && l.Split(' ').Skip(4).Take(2).Contains("0")), garvetra.Process, 20000), "-cb did not set the CPU speed");

				// WM_CLOSE: back to the tray (again when it went to an X window that Mono has made anew since)
				for (int i = 0; i < 5 && Shown(garvetra.Process); i++)
				{
					IntPtr window = TopWindow(Title, garvetra.Process);
					if (window != IntPtr.Zero)
						PostMessage(FindWindowEx(window, IntPtr.Zero, null, null), 0x10, IntPtr.Zero, IntPtr.Zero);
					Until(() => !Shown(garvetra.Process), garvetra.Process, 10000);
				}
				Assert.False(Shown(garvetra.Process), "closing did not hide the window");
				IntPtr menu = IntPtr.Zero;
				for (int i = 0; i < 5 && menu == IntPtr.Zero; i++)
					if (Click(FirstTrayIcon(garvetra.Process), 12, 11, "click 3"))
						Until(() => (menu = TopWindow(null, garvetra.Process, TopWindow(Title, garvetra.Process))) != IntPtr.Zero, garvetra.Process, 5000);
				Assert.True(menu != IntPtr.Zero, "no tray menu");
				Assert.True(Click(menu, 30, -12, "click 1")); // Exit, the last item
				Assert.True(garvetra.Process.WaitForExit(30000), "Exit did not end garvetra");
				Assert.Equal(137, garvetra.Process.ExitCode); // Shutdown: the hardware released, then Process.Kill of itself
			}
		}

		[Fact]
		public void SecondGarvetraDoesNotFindTheFirstThroughItsEmptiedMutexName()
		{
			ServiceLauncher.StopAndDeleteService(); // not connected: the instance mutex is the machine-wide one
			using (var first = new Run("garvetra.exe", ""))
			{
				Assert.True(Until(() => TrayIcons(first.Process).Length > 0, first.Process), "no tray icons");
				using (var second = new Run("garvetra.exe", ""))
				{
					// A second start that found the first would post WM_SHOWAPP and return; it starts as the first did.
					Assert.True(Until(() => TrayIcons(second.Process).Length > 0, second.Process), "the second start has no tray icons");
					Assert.False(second.Process.HasExited);
				}
			}
		}

		[Fact]
		public void WithTheServiceInstalledASecondStartFindsTheFirstAndShowsItsWindow()
		{
			ServiceLauncher.StopAndDeleteService();
			Assert.True(new ServiceLauncher().EnsureServiceExecutable());
			Assert.True(WindowMessages.Register());
			var window = MessageWindow.Open();
			try
			{
				using (var first = new Run("garvetra.exe", ""))
				{
					// Main starts the service; its per-user instance mutex is a named one, but the IPC objects'
					// names are emptied, so ServiceChannel.Open fails at OpenSemaphore (error 123) and shows it.
					IntPtr[] boxes = WaitForBoxes(null, 1, first.Process);
					Assert.Single(boxes);
					Assert.True(AlertHelper.IsRunning(MainForm.iw));
					using (var second = new Run("garvetra.exe", ""))
					{
						Assert.True(second.Process.WaitForExit(30000), "the second start did not end");
						Assert.Equal(0, second.Process.ExitCode);
					}
					Message? m = window.WaitFor((int)WindowMessages.MessageId, 10000);
					Assert.True(m.HasValue, "WM_SHOWAPP did not arrive");
					Assert.Equal(0xFFFF0000L, m.Value.WParam.ToInt64() & 0xFFFFFFFFL);
					Assert.Equal(1, m.Value.LParam.ToInt64());
				}
			}
			finally
			{
				window.CloseWindow();
				ServiceLauncher.StopAndDeleteService();
			}
		}

		[Fact]
		public void TalteTecStartEndsWithoutAWindow()
		{
			using (var taltetec = new Run("TalteTec.exe", "start"))
			{
				// Each SettingsStore.Load begins a new document (its root-name check compares with an emptied
				// string), so no last profile is found and nothing is applied (README).
				Assert.True(taltetec.Process.WaitForExit(30000), "TalteTec start did not end");
				Assert.Equal(0, taltetec.Process.ExitCode);
			}
		}

		[Fact]
		public void TalteTecWithoutArgumentsRunsTheMainWindowInTheTray()
		{
			using (var taltetec = new Run("TalteTec.exe", ""))
			{
				Assert.True(Until(() => TrayIcons(taltetec.Process).Length > 0, taltetec.Process), "no tray icons");
				Assert.True(DoubleClickShows(taltetec.Process), "a double-click did not show the window");
				Thread.Sleep(3000); // the poll loop runs in it without an error box
				Assert.Empty(Boxes(Title, taltetec.Process));
				Assert.False(taltetec.Process.HasExited);
			}
		}

		[Fact]
		public void TalteTecNotAdminShowsItsMessageAndStartsItselfAgain()
		{
			using (var taltetec = new Run("TalteTec.exe", "", "65534"))
			{
				IntPtr[] boxes = WaitForBoxes(null, 1, taltetec.Process); // its caption is an emptied string
				Assert.Single(boxes);
				PostMessage(boxes[0], 0x10, IntPtr.Zero, IntPtr.Zero);
				Assert.True(taltetec.Process.WaitForExit(30000), "TalteTec did not end");
				// Mono has no elevation: the copy started with the "runas" verb runs as the same user.
				var watch = Stopwatch.StartNew();
				int again = 0;
				while (again == 0 && watch.ElapsedMilliseconds < 30000)
				{
					again = Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(p => p.All(char.IsDigit)).Select(int.Parse)
						.FirstOrDefault(p => { try { string cmdline = File.ReadAllText("/proc/" + p + "/cmdline"); return cmdline.Contains(Path.Combine(NhcmsgTests.Bin, "TalteTec.exe")) && !cmdline.Contains("--debug"); } catch (IOException) { return false; } });
					Thread.Sleep(200);
				}
				Assert.NotEqual(0, again);
				Process.GetProcessById(again).Kill();
				while (Directory.Exists("/proc/" + again))
					Thread.Sleep(100);
			}
		}
	}
}
