using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Issue 14's jobs on the device stand-in's machine (a state file of these tests): the disk's
	/// power settings, its temperature alarms, the SMART form and the taskbar battery gauge. The main
	/// window never gets built (README), so the jobs run on a bare Ӗ with the controls they use.
	/// </summary>
	public class Issue14Tests : IDisposable
	{
		static readonly string Dir = Path.Combine(Path.GetTempPath(), "nhc_issue14_" + System.Diagnostics.Process.GetCurrentProcess().Id);
		static readonly string State = Path.Combine(Dir, "device");
		static readonly string[] Variables = { "NHC_DEVICE_STATE", "NHC_POWRPROF_STORE", "NHC_SHUTDOWN_LOG" };
		static readonly FieldInfo Window = typeof(Ӗ).GetField("ސ", BindingFlags.NonPublic | BindingFlags.Static);
		const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
		readonly string[] previous = Variables.Select(Environment.GetEnvironmentVariable).ToArray();
		readonly object window = Window.GetValue(null);
		readonly OsDetector.WindowsVersion version = OsDetector.CurrentOsVersion;
		readonly bool admin = Ӗ.IsAdmin;
		readonly Type resources = Ӗ.ResourceType;
		readonly Ӗ main;

		public Issue14Tests()
		{
			uint value = 0;
			Directory.CreateDirectory(Dir);
			File.Delete(State);
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", State);
			Environment.SetEnvironmentVariable("NHC_POWRPROF_STORE", Path.Combine(Dir, "powrprof"));
			Environment.SetEnvironmentVariable("NHC_SHUTDOWN_LOG", Path.Combine(Dir, "shutdown"));
			DeviceControl.ReadIndexedValue(0u, 0u, 0u, 0u, ref value);
			Interop.Initialize();
			SettingsStore.Load(Path.Combine(Dir, "settings.xml"), 0);
			OsDetector.CurrentOsVersion = OsDetector.WindowsVersion.WindowsXp;
			Ӗ.IsAdmin = true;
			Ӗ.ResourceType = typeof(Ӗ);
			main = (Ӗ)FormatterServices.GetUninitializedObject(typeof(Ӗ));
			Set(main, "ApmLabel", new Label());
			Set(main, "WarningIcon", new PictureBox());
			Set(main, "ݴ", new Label());
			main.toolTip = new ToolTip();
			main.ݱ = new StickyTextComboBox();
			main.ݱ.Items.Add("");
			main.ݱ.SelectedIndex = 0;
			Window.SetValue(null, main);
		}

		public void Dispose()
		{
			for (int i = 0; i < Variables.Length; i++)
				Environment.SetEnvironmentVariable(Variables[i], previous[i]);
			Window.SetValue(null, window);
			OsDetector.CurrentOsVersion = version;
			Ӗ.IsAdmin = admin;
			Ӗ.ResourceType = resources;
			AlertService.Configure(0);
			Directory.Delete(Dir, true);
		}

		static void Set(object target, string field, object value) => target.GetType().GetField(field, Private | BindingFlags.Public).SetValue(target, value);
		static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Private | BindingFlags.Public).GetValue(target);
		static void Call(object target, string method, params object[] args) => target.GetType().GetMethods(Private).Single(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(target, args);

		static void Machine(string key, string value)
		{
			var lines = File.ReadAllLines(State).Where(l => !l.StartsWith(key + "=")).ToList();
			lines.Add(key + "=" + value);
			File.WriteAllLines(State + ".new", lines);
			File.Delete(State);
			File.Move(State + ".new", State);
		}

		static string Machine(string key) => File.ReadAllLines(State).First(l => l.StartsWith(key + "=")).Substring(key.Length + 1);

		DiskPowerControl ScanDisk()
		{
			DiskPowerControl.WarningTemperature = 55;
			DiskPowerControl.CriticalTemperature = 60;
			var disks = new DiskPowerControl();
			disks.ScanDrives();
			main.ٮ = disks;
			return disks;
		}

		// The battery tab's charge state follows the machine's battery: low on battery, charging on AC.
		[Fact]
		public void BatteryChargeStateFollowsTheMachine()
		{
			Machine("battery.0.full", "40000");
			Machine("battery.0.remaining", "6000");
			Machine("battery.0.ac", "0");
			Machine("battery.0.rate", "-9000");
			main.Configuration = new BatteryMonitor();
			Call(main, "UpdateChargeState");
			Assert.Equal("Low", Ӗ.Placeholders.PlaceholderA);

			Machine("battery.0.remaining", "20000");
			Machine("battery.0.ac", "1");
			Machine("battery.0.rate", "9000");
			main.Configuration.UpdatePowerStatus();
			Call(main, "UpdateChargeState");
			Assert.Equal("Middle, charging", Ӗ.Placeholders.PlaceholderA);
			Assert.Equal(3, BatterySettingsForm.pendingByteValue);
		}

		// On battery, the battery idle time and the APM level chosen on the disk tab go to the disk and
		// into the settings; the AC idle time is saved but not sent while on battery.
		[Fact]
		public void DiskPowerChoicesAreSentToTheDiskAndSaved()
		{
			Machine("battery.0.ac", "0");
			Machine("battery.0.rate", "-9000");
			main.Configuration = new BatteryMonitor();
			ScanDisk();
			var apm = new StickyTextComboBox();
			apm.Items.AddRange(new object[] { "min", "128", "max", "custom" });
			apm.SelectedIndex = 2;
			Set(main, "ݮ", apm);
			Call(main, "OnApmChanged", null, EventArgs.Empty);
			Call(main, "ApplyIdleTime", true, 0, 3);
			Call(main, "ApplyIdleTime", false, 0, 0);
			Assert.Equal("254", Machine("disk.0.apm"));
			Assert.Equal("60", Machine("disk.0.standby"));
			Assert.Equal(254, SettingsStore.GetByte("HDControl", "AdvancedPowerManagement0", 0));
			Assert.Equal(60, SettingsStore.GetByte("HDControl", "IdleTimeBattery0", 0));
			Assert.Equal(12, SettingsStore.GetByte("HDControl", "IdleTimeOnline0", 0));
		}

		// A disk at the warning temperature gives a balloon; at the shutdown temperature the warning
		// balloon and the request to shut Windows down.
		[Fact]
		public void DiskTemperatureLimitsGiveBalloonAndShutdown()
		{
			var balloons = new System.Collections.Generic.List<string>();
			main.DischargeTrayIcon = new NotifyIcon { Icon = new System.Drawing.Icon(typeof(Ӗ), ""), Visible = true };
			// Mono shows a balloon as a window with the balloon's text.
			main.DischargeTrayIcon.BalloonTipShown += (s, e) => balloons.Add(Application.OpenForms.Cast<Form>().Last().Text);
			AlertService.Configure(1);
			DiskPowerControl disks = ScanDisk();
			Machine("disk.0.attr.C2", "0022 57 57 57");
			disks.MonitorTemperature(0);
			Assert.Equal(new[] { "WARNING! -> Hard Disk 0 temperature equal or higher than 55°C" }, balloons);
			Assert.False(File.Exists(Path.Combine(Dir, "shutdown")));

			Machine("disk.0.attr.C2", "0022 61 61 61");
			disks.MonitorTemperature(0);
			Assert.StartsWith("WARNING! -> The Hard Disk temperature reaches 60°C", balloons.Last());
			Assert.Single(File.ReadAllLines(Path.Combine(Dir, "shutdown")));
			main.DischargeTrayIcon.Dispose();
		}

		// The SMART form lists the disk's attributes with their thresholds (one below its threshold is
		// a warning) and saves the power-on time unit and the balloon choice.
		[Fact]
		public void SmartFormListsAttributesAndSavesItsSettings()
		{
			Machine("disk.0.attr.5", "0033 4 4 900");
			DiskPowerControl disks = ScanDisk();
			disks.ReadSmartStatus(0);
			disks.MonitorTemperature(0);
			using (var form = new SmartForm())
			{
				form.Show();
				var rows = Get<ListView>(form, "attributesListView").Items.Cast<ListViewItem>().ToDictionary(i => i.Text, i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray());
				Assert.Equal(new[] { "01", "03", "04", "05", "09", "0C", "C2" }, rows.Keys.OrderBy(k => k, StringComparer.Ordinal));
				Assert.Equal(new[] { "05", "Reallocated Sector Count", "5", "4", "4", "WARNING", "900", "000000000384" }, rows["05"]);
				Assert.Equal(new[] { "62", "100", "100", "OK" }, rows["01"].Skip(2).Take(4));

				Get<ComboBox>(form, "referenceComboBox").SelectedIndex = 2;
				Assert.Equal("221 days,  14 hours", Get<Label>(form, "lifeTimeLabel").Text);
				Get<CheckBox>(form, "showBalloonCheckBox").Checked = true;
			}
			Assert.Equal(2, SettingsStore.GetByte("SMART", "PowerOnTimeReference0", 0));
			Assert.Equal("1", SettingsStore.GetString("SMART", "ShowSmartError", ""));
			Assert.True(DiskPowerControl.AlertsEnabled);
		}

		static class X
		{
			[DllImport("libX11.so.6")] public static extern IntPtr XOpenDisplay(IntPtr name);
			[DllImport("libX11.so.6")] public static extern int XCloseDisplay(IntPtr display);
			[DllImport("libX11.so.6")] public static extern IntPtr XDefaultRootWindow(IntPtr display);
			[DllImport("libX11.so.6")] static extern IntPtr XCreateSimpleWindow(IntPtr display, IntPtr parent, int x, int y, uint width, uint height, uint border, UIntPtr borderColor, UIntPtr background);
			[DllImport("libX11.so.6")] static extern int XSetClassHint(IntPtr display, IntPtr window, string[] hint);
			[DllImport("libX11.so.6")] static extern int XChangeWindowAttributes(IntPtr display, IntPtr window, UIntPtr mask, byte[] attributes);
			[DllImport("libX11.so.6")] static extern int XMapWindow(IntPtr display, IntPtr window);
			[DllImport("libX11.so.6")] static extern int XSync(IntPtr display, bool discard);

			// A window of the given class, as Explorer's taskbar windows are found by theirs; like a
			// taskbar, the window manager leaves it unframed (override_redirect of XSetWindowAttributes).
			public static IntPtr Window(IntPtr display, IntPtr parent, string name, int x, int y, uint width, uint height)
			{
				IntPtr window = XCreateSimpleWindow(display, parent, x, y, width, height, 0, UIntPtr.Zero, UIntPtr.Zero);
				var attributes = new byte[112];
				attributes[88] = 1;
				XChangeWindowAttributes(display, window, (UIntPtr)(1 << 9), attributes);
				XSetClassHint(display, window, new[] { name, name });
				XMapWindow(display, window);
				XSync(display, false);
				return window;
			}
		}

		// The X desktop has no Windows taskbar, so the gauge does not attach. Given one (a taskbar,
		// its rebar and its notification area), the gauge opens in it beside the notification area,
		// the rebar gives it room, and gets it back when the gauge goes.
		[Fact]
		public void TaskbarGaugeOpensInTheTaskbarItFinds()
		{
			OsDetector.CurrentOsVersion = OsDetector.WindowsVersion.WindowsVista;
			BatterySettingsForm.tbChargeChecked = true;
			new BatteryMonitor();
			Assert.False(TaskbarBatteryOverlay.TryAttach(new ContextMenuStrip()));

			IntPtr display = X.XOpenDisplay(IntPtr.Zero);
			try
			{
				IntPtr taskbar = X.Window(display, X.XDefaultRootWindow(display), "Shell_TrayWnd", 0, 994, 1280, 30);
				IntPtr rebar = X.Window(display, taskbar, "ReBarWindow32", 100, 0, 1000, 30);
				X.Window(display, taskbar, "TrayNotifyWnd", 1100, 0, 180, 30);
				Assert.True(TaskbarBatteryOverlay.TryAttach(new ContextMenuStrip()));
				Application.DoEvents();
				var gauge = Application.OpenForms.OfType<OverlayForm>().Single();
				var rect = new Interop.NativeMethods.NativeRect();
				Assert.True(Interop.NativeMethods.GetWindowRect(gauge.Handle, ref rect));
				var rebarRect = new Interop.NativeMethods.NativeRect();
				Interop.NativeMethods.GetWindowRect(rebar, ref rebarRect);
				Assert.Equal(1100 - 4, rect.ael);
				Assert.Equal(994 + 994 + 30, rect.aek + rect.aem);
				Assert.True(rebarRect.ael <= rect.க);

				TaskbarBatteryOverlay.Release();
				Application.DoEvents();
				Assert.False(TaskbarBatteryOverlay.IsRunning);
				Interop.NativeMethods.GetWindowRect(rebar, ref rebarRect);
				Assert.Equal(1100, rebarRect.ael);
			}
			finally
			{
				TaskbarBatteryOverlay.Release();
				Application.DoEvents();
				X.XCloseDisplay(display);
			}
		}
	}
}
