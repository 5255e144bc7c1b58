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

			public Run(string exe, string args, string user = null)
			{
				string command = "--debug --trace=E:System.Xml.XPath.XPathException \"" + Path.Combine(NhcmsgTests.Bin, exe) + "\" " + args;
				var info = user == null ? new ProcessStartInfo("mono", command)
					: new ProcessStartInfo("setpriv", "--reuid=" + user + " --regid=" + user + " --clear-groups mono " + command);
				info.UseShellExecute = false;
				info.WorkingDirectory = NhcmsgTests.Bin;
				info.RedirectStandardOutput = info.RedirectStandardError = true;
				info.EnvironmentVariables["HOME"] = user == null ? Environment.GetEnvironmentVariable("HOME") : Path.GetTempPath();
				info.EnvironmentVariables["NHC_DEVICE_STATE"] = Path.Combine(Path.GetTempPath(), "nhc_start_tests");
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

		[Fact]
		public void GarvetraStopsAtTheEmptiedSettingsSectionShowsTheErrorAndEnds()
		{
			ServiceLauncher.StopAndDeleteService(); // not connected: the start goes on to the main window
			using (var garvetra = new Run("garvetra.exe", ""))
			{
				IntPtr[] boxes = WaitForBoxes(Title, 1, garvetra.Process);
				Assert.Single(boxes);
				// SettingsStore.GetBool(emptied section) builds the XPath "settings/" in SetupControls.
				Assert.Contains("XPathException", garvetra.Output);
				Assert.Contains("Ӗ.SetupControls", garvetra.Output);
				Assert.Contains("Ӗ.LoadAllSettings", garvetra.Output);
				PostMessage(boxes[0], 0x10, IntPtr.Zero, IntPtr.Zero); // WM_CLOSE: the box returns, Shutdown ends the process
				Assert.True(garvetra.Process.WaitForExit(30000), "garvetra did not end");
				Assert.Equal(137, garvetra.Process.ExitCode); // KillProcess: Process.Kill of itself
				Assert.True(File.Exists("/usr/bin/mono-sgen"));
			}
		}

		[Fact]
		public void SecondGarvetraDoesNotFindTheFirstThroughItsEmptiedMutexName()
		{
			ServiceLauncher.StopAndDeleteService(); // not connected: the instance mutex is the machine-wide one
			using (var first = new Run("garvetra.exe", ""))
			{
				Assert.Single(WaitForBoxes(Title, 1, first.Process));
				using (var second = new Run("garvetra.exe", ""))
				{
					// A second start that found the first would post WM_SHOWAPP and return; it starts as the first did.
					Assert.Equal(2, WaitForBoxes(Title, 2, second.Process).Length);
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
					// names are emptied, so ฎ.ฟ fails at OpenSemaphore (error 123) and shows it.
					IntPtr[] boxes = WaitForBoxes(null, 1, first.Process);
					Assert.Single(boxes);
					Assert.True(AlertHelper.IsRunning(Ӗ.iw));
					using (var second = new Run("garvetra.exe", ""))
					{
						Assert.True(second.Process.WaitForExit(30000), "the second start did not end");
						Assert.Equal(0, second.Process.ExitCode);
					}
					Message? m = window.WaitFor((int)WindowMessages.ᑿ, 10000);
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
		public void TalteTecStartStopsAtTheEmptiedProfileSectionWithoutAWindow()
		{
			using (var taltetec = new Run("TalteTec.exe", "start"))
			{
				Assert.True(taltetec.Process.WaitForExit(30000), "TalteTec start did not end");
				Assert.Equal(1, taltetec.Process.ExitCode);
				Assert.Contains("XPathException", taltetec.Output);
				Assert.Contains("Ӗ.get_LastSetting", taltetec.Output);
			}
		}

		[Fact]
		public void TalteTecWithoutArgumentsEndsInTheMainWindowWithoutItsSettingsLoaded()
		{
			using (var taltetec = new Run("TalteTec.exe", ""))
			{
				Assert.True(taltetec.Process.WaitForExit(30000), "TalteTec did not end");
				Assert.Equal(1, taltetec.Process.ExitCode);
				Assert.Contains("NullReferenceException", taltetec.Output);
				Assert.Contains("Ӗ.InitializeTabPages", taltetec.Output);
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
						.FirstOrDefault(p => { try { string cmdline = File.ReadAllText("/proc/" + p + "/cmdline"); return cmdline.Contains(Path.Combine(NhcmsgTests.Bin, "TalteTec.exe")) && !cmdline.Contains("--trace"); } catch (IOException) { return false; } });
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
