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
	// Profiles, 3D detection, the sensor graph and its options (issue 15), on a settings file and a
	// device state of their own. The main window is a bare Ӗ (its constructor runs the real start).
	public class Issue15Tests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "nhc_issue15_" + Process.GetCurrentProcess().Id + "_" + Guid.NewGuid().ToString("N"));
		readonly string device = Environment.GetEnvironmentVariable("NHC_DEVICE_STATE");
		readonly string powrprof = Environment.GetEnvironmentVariable("NHC_POWRPROF_STORE");
		readonly string appDirectory = Ӗ.AppDirectory;

		public Issue15Tests()
		{
			Directory.CreateDirectory(dir);
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", Path.Combine(dir, "device"));
			Environment.SetEnvironmentVariable("NHC_POWRPROF_STORE", Path.Combine(dir, "powrprof"));
			Ӗ.ResourceType = typeof(Ӗ);
			Ӗ.AppDirectory = dir + "/";
			CpuMachine.PutBareMainWindow();
			SettingsStore.Load(Path.Combine(dir, "settings.xml"), 0);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", device);
			Environment.SetEnvironmentVariable("NHC_POWRPROF_STORE", powrprof);
			Ӗ.AppDirectory = appDirectory;
			Directory.Delete(dir, true);
		}

		static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

		static void Shot(string name)
		{
			if (Environment.GetEnvironmentVariable("NHC_SHOTS") == null)
				return;
			for (int i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(50); }
			Process.Start("import", "-window root " + Environment.GetEnvironmentVariable("NHC_SHOTS") + "/" + name + ".png").WaitForExit();
		}

		// The profile editor adds a profile (its section is a copy of the current one), gives it an
		// icon, and deletes another profile with its section.
		[Fact]
		public void ProfileEditorAddsAndDeletesProfileSections()
		{
			SettingsStore.SetCurrentIndex(1);
			SettingsStore.SetString("ProcessorPolicy", "AC", "3");
			Ә.ProfileCount = 1;
			Ә.ProfileNames[0] = "Default Profile";
			Ә.ProfileIconIds[0] = 1;
			Ә.SavedIconIds[0] = 1;
			using (var editor = new Ә())
			{
				editor.Show();
				editor.ProfileList.Items[0].Selected = true;
				Field<ToolStripMenuItem>(editor, "addProfileMenuItem").PerformClick();
				Assert.Equal(new[] { "Default Profile", "New Profile 2" }, editor.ProfileList.Items.Cast<ListViewItem>().Select(i => i.Text));
				Field<ToolStripMenuItem>(editor, "iconGamesMenuItem").PerformClick();
				Shot("profile-editor");
				Field<Button>(editor, "okButton").PerformClick();
			}
			Assert.True(Ә.ProfilesModified);
			Assert.Equal(2, Ә.ProfileCount);
			Assert.Equal(2, Ә.ProfileIconIds[1]);
			Assert.Equal(5, Ә.SavedIconIds[1]);
			SettingsStore.SetCurrentIndex(2);
			Assert.Equal("3", SettingsStore.GetString("ProcessorPolicy", "AC", ""));

			using (var editor = new Ә())
			{
				editor.Show();
				editor.ProfileList.Items[0].Selected = true;
				Field<ToolStripMenuItem>(editor, "deleteProfileMenuItem").PerformClick();
				Field<Button>(editor, "okButton").PerformClick();
			}
			Assert.Equal(1, Ә.ProfileCount);
			Assert.Equal("New Profile 2", Ә.ProfileNames[0]);
			SettingsStore.SetCurrentIndex(1);
			Assert.Equal("", SettingsStore.GetString("ProcessorPolicy", "AC", ""));
			SettingsStore.SetCurrentIndex(0);
		}

		// The process explorer lists this machine's processes; "Filter" puts the chosen one in the
		// 3D-detection filter, which is written to the settings.
		[Fact]
		public void ProcessExplorerAddsProcessToFilter()
		{
			Options3Ddetection.processNames.Clear(); Options3Ddetection.processDescriptions.Clear();
			Options3Ddetection.processCompanies.Clear(); Options3Ddetection.processFilePaths.Clear();
			using (var child = Process.Start("sleep", "60"))
			using (var options = new Options3Ddetection())
			{
				options.Show();
				Field<Button>(options, "explorerButton").PerformClick();
				var explorer = Field<ProcessExplorer>(options, "explorer");
				var tree = Field<TreeListView>(explorer, "treeListView1");
				var item = tree.Items.Cast<ListViewItem>().First(i => i.SubItems[4].Text == child.Id.ToString());
				Assert.Equal("sleep", item.Text);
				item.Selected = true;
				Shot("process-explorer");
				Field<ToolStripMenuItem>(explorer, "FilterToolStripMenuItem").PerformClick();
				Assert.Equal("Process selected by filter", tree.Items.Cast<ListViewItem>().First(i => i.SubItems[4].Text == child.Id.ToString()).SubItems[1].Text);
				child.Kill();
				options.Close();
			}
			Options3Ddetection.LoadSettings();
			Assert.Equal(new[] { "sleep" }, Options3Ddetection.processNames);
		}

		// The properties of a process show its file and parent; "Kill Process", answered Yes, ends it.
		[Fact]
		public void ProcessPropertiesKillsTheProcess()
		{
			var child = Process.Start("sleep", "60");
			var info = new ProcessExplorer.ProcessInfo2 { ProcessId = child.Id, ModuleName = "sleep", FilePath = "/bin/sleep", StartTime = child.StartTime };
			var timer = new System.Windows.Forms.Timer { Interval = 200 };
			timer.Tick += (s, e) =>
			{
				var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"));
				if (box == null)
					return;
				timer.Stop();
				Shot("process-properties-kill");
				box.Controls.OfType<Button>().First(b => b.Text.Replace("&", "") == "Yes").PerformClick();
			};
			using (var window = new ProcessProperties(info, child))
			{
				window.Shown += (s, e) => { timer.Start(); Field<Button>(window, "button_kill_process").PerformClick(); };
				window.ShowDialog();
				Assert.Equal("/bin/sleep", Field<TextBox>(window, "textBox_path").Text);
			}
			timer.Dispose();
			Assert.True(child.WaitForExit(5000));
		}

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
		// application when it is in the process filter, unless the filter excludes its processes.
		[Fact]
		public void ForegroundMonitorPicksActiveWindowsProcess()
		{
			var self = Process.GetCurrentProcess();
			Options3Ddetection.processNames.Clear(); Options3Ddetection.processDescriptions.Clear();
			Options3Ddetection.processNames.Add(self.MainModule.ModuleName);
			Options3Ddetection.processDescriptions.Add("Mono");
			Options3Ddetection.processListChanged = true;
			Options3Ddetection.filterOutProcesses = false;
			using (var form = new Form())
			{
				form.Show();
				Activate(IntPtr.Zero);
				Assert.False(ForegroundProcessMonitor.Update());
				Activate(form.Handle);
				Assert.True(ForegroundProcessMonitor.Update());
				Options3Ddetection.filterOutProcesses = true;
				Activate(IntPtr.Zero);
				ForegroundProcessMonitor.Update();
				Activate(form.Handle);
				Assert.False(ForegroundProcessMonitor.Update());
				Activate(IntPtr.Zero);
			}
			Options3Ddetection.filterOutProcesses = Options3Ddetection.processListChanged = false;
			Options3Ddetection.processNames.Clear(); Options3Ddetection.processDescriptions.Clear();
		}

		// The monitoring options save the interval, transparency and chosen sensors.
		[Fact]
		public void MonitorOptionsSaveIntervalTransparencyAndSensors()
		{
			SensorGraphOverlay.InitializeChannels();
			SensorGraphOverlay.Channels[1].HasIcon = true;
			SensorGraphOverlay.Channels[5].Enabled = true;
			SensorGraphOverlay.Channels[5].HasIcon = false;
			using (var options = new MonitorOptions())
			{
				options.Show();
				options.IntervalComboBox.SelectedIndex = 1;
				options.TransparencyComboBox.SelectedIndex = 3;
				Field<CheckBox>(options, "cpuTemperatureCheckBox").Checked = true;
				Shot("monitor-options");
			}
			Assert.Equal(2000, SensorGraphOverlay.RefreshIntervalMs);
			Assert.Equal(178, SensorGraphOverlay.Channels[5].Color.A);
			Assert.Equal("1", SettingsStore.GetString("Monitoring", "Interval", ""));
			Assert.Equal("3", SettingsStore.GetString("Monitoring", "Transparency", ""));
			Assert.Equal('1', SettingsStore.GetString("Monitoring", "Enable", "")[5]);
		}

		// The sensor graph draws the chosen sensors on the desktop and logs each reading to a CSV
		// file named after the day (a German date here: the en-US one has slashes).
		[Fact]
		public void SensorGraphLogsReadingsToCsv()
		{
			var culture = CultureInfo.DefaultThreadCurrentCulture;
			CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
			SensorGraphOverlay.InitializeChannels();
			for (int i = 0; i < SensorGraphOverlay.Channels.Length; i++)
				SensorGraphOverlay.Channels[i].HasIcon = SensorGraphOverlay.Channels[i].Enabled = i == 1;
			SensorGraphOverlay.ShowLog = true;
			SensorGraphOverlay.ShowDesktopLayer = true;
			SensorGraphOverlay.RefreshIntervalMs = 200;
			string log = Path.Combine(dir, "log", DateTime.Now.ToString("d", new CultureInfo("de-DE")) + "_cpu_load.csv");
			var graph = new SensorGraphOverlay();
			try
			{
				for (int i = 0; i < 50 && !(File.Exists(log) && File.ReadAllLines(log).Length >= 2); i++)
					Thread.Sleep(100);
				Shot("sensor-graph");
			}
			finally
			{
				graph.StopMonitoring();
				CultureInfo.DefaultThreadCurrentCulture = culture;
				SensorGraphOverlay.ShowLog = SensorGraphOverlay.ShowDesktopLayer = false;
				SensorGraphOverlay.RefreshIntervalMs = 1000;
			}
			Assert.Matches(@"^\d\d:\d\d:\d\d;\d+", File.ReadAllLines(log)[0]);
		}
	
		// The tray icon options: a fresh settings file reads every choice as set (the value that means
		// "on" is an emptied string); unticking an icon stores "0"; the unit is the sensor graph's too.
		[Fact]
		public void TrayIconOptionsChooseIconsAndTheGraphsUnit()
		{
			using (var form = new Ӡ())
			{
				form.Show();
				Assert.True(Ӡ.showCpuLoadIcon && Ӡ.useFahrenheit);
				form.Controls.OfType<GroupBox>().SelectMany(g => g.Controls.OfType<CheckBox>()).First(c => c.Text == "CPU load").Checked = false;
				Shot("tray-icon-options");
				form.Close();
			}
			Assert.False(Ӡ.showCpuLoadIcon);
			Assert.Equal("0", SettingsStore.GetString("Taskbar", "ShowCPUloadIcon", ""));
			SensorGraphOverlay.InitializeChannels();
			Assert.Equal("°F", SensorGraphOverlay.Channels[6].Unit);
			Ӡ.useFahrenheit = Ӡ.hideLogos = false;
		}
	}
}
