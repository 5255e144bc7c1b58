extern alias nhcservice;

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Notebook_Hardware_Control;
using Xunit;
using Server = nhcservice::Notebook_Hardware_Control.HardwareIpcServer;

namespace Tests
{
	// Profiles, 3D detection, the sensor graph and its options from the running window's
	// own controls.
	[Collection("running window")]
	public class ProfilesMonitoringWindowTests
	{
		readonly RunningWindow run;

		public ProfilesMonitoringWindowTests(RunningWindow run)
		{
			this.run = run;
		}

		internal static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

		static void Shot(string name)
		{
			if (Environment.GetEnvironmentVariable("NHC_SHOTS") == null)
				return;
			Thread.Sleep(1000);
			Process.Start("import", "-window root " + Environment.GetEnvironmentVariable("NHC_SHOTS") + "/" + name + ".png").WaitForExit();
		}

		// The licence check fails (unregistered), so the Profiles tab is never set up: the AC, DC,
		// idle and 3D-application selectors hold no profiles, the tray menu no profile items, the
		// profile editor's button opens nothing, and neither idle nor 3D detection switches profiles.
		[Fact]
		public void ProfilesStayGatedByTheLicence()
		{
			foreach (string selector in new[] { "PositionComboBox", "ModeComboBox", "IdleComboBox", "DetectionComboBox" })
				Assert.Equal(0, run.Do(w => run.Get<ComboBox>(selector).Items.Count));
			Assert.Equal(1, run.Do(w => w.TrayMenu.Items.IndexOf(run.Get<ToolStripItem>("nv")) - w.TrayMenu.Items.IndexOf(run.Get<ToolStripItem>("np"))));
			BatteryDiskWindowTests.Click(run, "resetButton");
			Assert.False(run.Do(w => Application.OpenForms.OfType<ProfileEditorForm>().Any()));
			Assert.False(ProfileEditorForm.ReservedFlagA || ProfileEditorForm.ReservedFlagC);
		}

		// The Profiles tab's 3D-detection options open the process explorer, which lists this
		// machine's processes; "Filter" puts the chosen one in the 3D-detection filter, which is
		// written to the settings. (Its menu hides Filter here: no process's parent is known, README.)
		[Fact]
		public void ProcessExplorerAddsProcessToFilter()
		{
			using (var child = Process.Start("sleep", "60"))
			{
				BatteryDiskWindowTests.Click(run, "applyButton");
				var options = BatteryDiskWindowTests.Form<Options3Ddetection>(run);
				try
				{
					run.Do(w => Field<Button>(options, "explorerButton").PerformClick());
					var explorer = Field<ProcessExplorer>(options, "explorer");
					var tree = Field<TreeListView>(explorer, "treeListView1");
					ListViewItem Item() => tree.Items.Cast<ListViewItem>().First(i => i.SubItems[4].Text == child.Id.ToString());
					Assert.Equal("sleep", run.Do(w => Item().Text));
					run.Do(w => Item().Selected = true);
					Shot("process-explorer");
					run.Do(w => Field<ToolStripMenuItem>(explorer, "FilterToolStripMenuItem").PerformClick());
					Assert.Equal("Process selected by filter", run.Do(w => Item().SubItems[1].Text));
					Options3Ddetection.LoadSettings();
					Assert.Equal(new[] { "sleep" }, Options3Ddetection.processNames);
				}
				finally
				{
					child.Kill();
					run.Do(w =>
					{
						Options3Ddetection.processNames.Clear(); Options3Ddetection.processDescriptions.Clear();
						Options3Ddetection.processCompanies.Clear(); Options3Ddetection.processFilePaths.Clear();
						options.RefreshProcessList(true);
						options.Close();
					});
				}
			}
		}

		// From the process explorer, a process's properties show its file; "Kill Process", answered
		// Yes, ends it.
		[Fact]
		public void ProcessPropertiesKillsTheProcess()
		{
			var child = Process.Start("sleep", "60");
			BatteryDiskWindowTests.Click(run, "applyButton");
			var options = BatteryDiskWindowTests.Form<Options3Ddetection>(run);
			try
			{
				run.Do(w => Field<Button>(options, "explorerButton").PerformClick());
				var explorer = Field<ProcessExplorer>(options, "explorer");
				run.Do(w =>
				{
					Field<TreeListView>(explorer, "treeListView1").Items.Cast<ListViewItem>().First(i => i.SubItems[4].Text == child.Id.ToString()).Selected = true;
					w.BeginInvoke((Action)(() => Field<ToolStripMenuItem>(explorer, "propertiesToolStripMenuItem").PerformClick()));
				});
				var window = BatteryDiskWindowTests.Form<ProcessProperties>(run);
				Assert.EndsWith("bin/sleep", run.Do(w => Field<TextBox>(window, "textBox_path").Text));
				// the file's own version, which an ELF file does not hold (not this program's runtime's)
				Assert.Equal("n/a", run.Do(w => Field<Label>(window, "label_version").Text));
				run.Do(w => w.BeginInvoke((Action)(() => Field<Button>(window, "button_kill_process").PerformClick())));
				Form box = null;
				for (int i = 0; i < 50 && box == null; i++, Thread.Sleep(100))
					box = run.Do(w => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox")));
				Shot("process-properties-kill");
				run.Do(w => box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes").PerformClick());
				Assert.True(child.WaitForExit(5000));
			}
			finally
			{
				if (!child.HasExited)
					child.Kill();
				run.Do(w => options.Close());
			}
		}

		// The Options tab's monitoring button opens the monitoring options (on a thread of their own):
		// they save the interval, transparency and chosen sensors.
		[Fact]
		public void MonitorOptionsSaveIntervalTransparencyAndSensors()
		{
			BatteryDiskWindowTests.Click(run, "monitorOptionsButton");
			var options = BatteryDiskWindowTests.Form<MonitorOptions>(run);
			void Set(int interval, int transparency, bool load) => options.Invoke((Action)(() =>
			{
				options.IntervalComboBox.SelectedIndex = interval;
				options.TransparencyComboBox.SelectedIndex = transparency;
				Field<CheckBox>(options, "cpuLoadCheckBox").Checked = load;
			}));
			int before = (int)options.Invoke((Func<int>)(() => options.TransparencyComboBox.SelectedIndex));
			try
			{
				Set(1, 3, false);
				Shot("monitor-options");
				Assert.Equal(2000, SensorGraphOverlay.RefreshIntervalMs);
				Assert.Equal(178, SensorGraphOverlay.Channels[1].Color.A);
				Assert.Equal("1", SettingsStore.GetString("Monitoring", "Interval", ""));
				Assert.Equal("3", SettingsStore.GetString("Monitoring", "Transparency", ""));
				Assert.Equal('0', SettingsStore.GetString("Monitoring", "Enable", "")[1]);
			}
			finally
			{
				Set(0, before, true);
				options.Invoke((Action)options.Close);
			}
		}

		// The Options tab's monitoring button starts the sensor graph: it draws the chosen sensors on
		// the desktop and logs each reading to a CSV file named after the day (the en-US date here,
		// with dashes for its slashes); pressed again, it stops and the graph goes.
		[Fact]
		public void SensorGraphLogsReadingsToCsv()
		{
			string appDirectory = MainForm.AppDirectory;
			MainForm.AppDirectory = run.Device + "_";
			var culture = CultureInfo.DefaultThreadCurrentCulture;
			CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("en-US");
			SensorGraphOverlay.ShowLog = true;
			SensorGraphOverlay.RefreshIntervalMs = 200;
			string log = Path.Combine(run.Device + "_log", DateTime.Now.ToString("M-d-yyyy") + "_cpu_load.csv");
			BatteryDiskWindowTests.Click(run, "ToggleButton");
			try
			{
				for (int i = 0; i < 50 && !(File.Exists(log) && File.ReadAllLines(log).Length >= 2); i++)
					Thread.Sleep(100);
				Shot("sensor-graph");
				Assert.Matches(@"^\d\d:\d\d:\d\d;\d+", File.ReadAllLines(log)[0]);
				Assert.True(run.Do(w => Application.OpenForms.OfType<NotebookControlForm>().Any()));
			}
			finally
			{
				BatteryDiskWindowTests.Click(run, "ToggleButton");
				run.Do(w => 0);
				CultureInfo.DefaultThreadCurrentCulture = culture;
				SensorGraphOverlay.ShowLog = false;
				SensorGraphOverlay.RefreshIntervalMs = 1000;
				MainForm.AppDirectory = appDirectory;
				Directory.Delete(run.Device + "_log", true);
			}
			Assert.False(run.Do(w => Application.OpenForms.OfType<NotebookControlForm>().Any()));
		}

		// The Options tab's tray icon button opens the tray icon options: a fresh settings file reads
		// every choice as set (the value that means "on" is an emptied string); unticking the CPU load
		// icon removes it from the tray and stores "0"; °C is the window's and the sensor graph's unit.
		[Fact]
		public void TrayIconOptionsChooseIconsAndTheUnit()
		{
			void Choose(bool load, bool fahrenheit)
			{
				BatteryDiskWindowTests.Click(run, "trayIconOptionsButton");
				var form = BatteryDiskWindowTests.Form<TrayIconOptions>(run);
				run.Do(w =>
				{
					form.Controls.OfType<GroupBox>().SelectMany(g => g.Controls.OfType<CheckBox>()).First(c => c.Text == "CPU load").Checked = load;
					form.Controls.OfType<GroupBox>().SelectMany(g => g.Controls.OfType<RadioButton>()).First(c => c.Text == (fahrenheit ? "°F" : "°C")).Checked = true;
					form.Close();
				});
				// the window takes up the choices once ShowDialog has returned
				Assert.True(SpinWait.SpinUntil(() => run.Do(w => w.FirstStatusIcon.Visible) == load, 10000));
			}
			Assert.True(TrayIconOptions.showCpuLoadIcon && TrayIconOptions.useFahrenheit);
			Choose(false, false);
			try
			{
				Assert.Equal("0", SettingsStore.GetString("Taskbar", "ShowCPUloadIcon", ""));
				Assert.Equal("40°C", run.Do(w => run.Get<Label>("diskTempLabel").Text));
				Assert.Equal("°C", SensorGraphOverlay.Channels[6].Unit);
			}
			finally
			{
				Choose(true, true);
			}
		}
	}

	// The process jobs that no control of the window joins: the service's kill and the
	// foreground monitor of 3D detection (which only the licensed Profiles tab starts).
	public class ProcessTests
	{
		// In service mode the kill goes to the service: its request 6 kills the process whose id is at 3084.
		[Fact]
		public void ServiceKillsTheRequestedProcess()
		{
			var child = Process.Start("sleep", "60");
			IntPtr memory = Marshal.AllocHGlobal(3136);
			try
			{
				Marshal.WriteInt32(memory, 3084, child.Id);
				Assert.True(Server.CarryOut(memory, 6));
				Assert.True(child.WaitForExit(5000));
			}
			finally
			{
				Marshal.FreeHGlobal(memory);
				if (!child.HasExited)
					child.Kill();
			}
		}

		[DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
		[DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);
		[DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr display);
		[DllImport("libX11.so.6")] static extern int XChangeProperty(IntPtr display, IntPtr window, IntPtr property, IntPtr type, int format, int mode, ref IntPtr data, int count);
		[DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);

		// As a window manager does: the window is the X server's active window.
		static void Activate(IntPtr window)
		{
			IntPtr d = XOpenDisplay(null);
			XChangeProperty(d, XDefaultRootWindow(d), XInternAtom(d, "_NET_ACTIVE_WINDOW", false), XInternAtom(d, "WINDOW", false), 32, 0, ref window, 1);
			XCloseDisplay(d);
		}

		// The foreground monitor finds the active window's process (here this one) and takes it as a 3D
		// application when it is in the process filter (by its name, and by its product name where the
		// filter has a description), for as long as it stays in the foreground, unless the filter
		// excludes its processes; a tracked process that still runs keeps the state too.
		[Fact]
		public void ForegroundMonitorPicksActiveWindowsProcess()
		{
			var self = Process.GetCurrentProcess();
			Options3Ddetection.processNames.Clear(); Options3Ddetection.processDescriptions.Clear();
			Options3Ddetection.processNames.Add(self.MainModule.ModuleName);
			Options3Ddetection.processDescriptions.Add("");
			Options3Ddetection.processListChanged = true;
			Options3Ddetection.filterOutProcesses = false;
			bool onlyActiveApp = Options3Ddetection.onlyActiveApp;
			Options3Ddetection.onlyActiveApp = false;
			using (var form = new Form())
			{
				form.Show();
				// the window manager activates the new window in its own time: that is waited for first
				SpinWait.SpinUntil(ForegroundProcessMonitor.Update, 5000);
				Activate(IntPtr.Zero);
				Assert.False(ForegroundProcessMonitor.Update());
				Activate(form.Handle);
				Assert.True(ForegroundProcessMonitor.Update());
				Assert.True(ForegroundProcessMonitor.Update());
				Options3Ddetection.processDescriptions[0] = "Another product";
				Activate(IntPtr.Zero);
				ForegroundProcessMonitor.Update();
				Activate(form.Handle);
				Assert.False(ForegroundProcessMonitor.Update());
				Activate(IntPtr.Zero);
				ForegroundProcessMonitor.TrackedProcessIds.AddRange(new[] { int.MaxValue, int.MaxValue - 1, int.MaxValue - 2, self.Id });
				Assert.True(ForegroundProcessMonitor.Update());
				ForegroundProcessMonitor.TrackedProcessIds.Clear();
				Options3Ddetection.processDescriptions[0] = "";
				Options3Ddetection.filterOutProcesses = true;
				Activate(IntPtr.Zero);
				ForegroundProcessMonitor.Update();
				Activate(form.Handle);
				Assert.False(ForegroundProcessMonitor.Update());
				Activate(IntPtr.Zero);
			}
			Options3Ddetection.filterOutProcesses = Options3Ddetection.processListChanged = false;
			Options3Ddetection.onlyActiveApp = onlyActiveApp;
			Options3Ddetection.processNames.Clear(); Options3Ddetection.processDescriptions.Clear();
		}
	}
}
