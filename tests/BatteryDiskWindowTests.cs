using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The battery and disk jobs from the running window's own controls, on its machine: the battery
	/// tab, the battery settings, the taskbar battery gauge, the disk's power settings, its temperature
	/// alarms and the SMART form.
	/// </summary>
	[Collection("running window")]
	public class BatteryDiskWindowTests
	{
		readonly RunningWindow run;

		public BatteryDiskWindowTests(RunningWindow run)
		{
			this.run = run;
		}

		string Text(string control) => run.Do(w => run.Get<Control>(control).Text);

		// A click on a control of the window, as a user clicks it; a dialog it opens stays open.
		internal static void Click(RunningWindow run, string control) => run.Do(w => w.BeginInvoke((Action)(() => WindowInput.Click(run.Get<Control>(control)))));

		// The open form of type T, once it is there.
		internal static T Form<T>(RunningWindow run) where T : Form
		{
			for (int i = 0; i < 100; i++, Thread.Sleep(100))
			{
				T form = run.Do(w => Application.OpenForms.OfType<T>().FirstOrDefault());
				if (form != null)
					return form;
			}
			throw new Exception(typeof(T).Name + " did not open");
		}

		// The poll's SMART step (every 100 seconds): the disks' SMART state and temperatures; then the
		// balloons it showed are closed.
		void Monitor() => run.Do(w =>
		{
			typeof(MainForm).GetMethod("UpdateMonitoringState", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w, null);
			foreach (Form balloon in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "BalloonWindow").ToList())
				balloon.Close();
		});

		// The battery tab and the battery tray icon follow the machine's battery: the poll shows its
		// new state (charge, rate, AC, capacities, wear, voltage).
		[Fact]
		public void BatteryTabFollowsTheMachine()
		{
			run.Machine("battery.0.remaining", "26250");
			run.Machine("battery.0.voltage", "12000");
			run.Machine("battery.0.ac", "1");
			run.Machine("battery.0.rate", "9000");
			try
			{
				Assert.True(SpinWait.SpinUntil(() => Text("chargeStateLabel") == "Middle, charging", 15000), Text("chargeStateLabel"));
				Assert.Equal("Online", Text("AcStatusLabel"));
				Assert.Equal("50%  +9W", Text("PowerLabel"));
				Assert.Equal("26250 mWh", Text("currentCapacityLabel"));
				Assert.Equal("52500 mWh", Text("designCapacityLabel"));
				Assert.Equal("6 %", Text("wearLevelLabel"));
				Assert.Equal("12000 mV", Text("voltageLabel"));
				Assert.True(run.Do(w => w.BatteryTrayIcon.Visible));
			}
			finally
			{
				run.Machine("battery.0.remaining", "39400");
				run.Machine("battery.0.voltage", "11100");
				run.Machine("battery.0.ac", "0");
				run.Machine("battery.0.rate", "-15200");
				Assert.True(SpinWait.SpinUntil(() => Text("AcStatusLabel") == "Offline", 15000));
			}
		}

		// The battery tab's settings button opens the battery settings; ticking "Show the remaining
		// time" saves it and clears and saves "Show the charge" (the taskbar icon shows one of them).
		[Fact]
		public void BatterySettingsOpenFromTheTabAndSave()
		{
			Click(run, "batterySettingsButton");
			var form = Form<BatterySettingsForm>(run);
			CheckBox Box(string text) => form.Controls.OfType<GroupBox>().First().Controls.OfType<CheckBox>().First(c => c.Text == text);
			try
			{
				run.Do(w => Box("Show the remaining time").Checked = true);
				Assert.False(BatterySettingsForm.tbChargeChecked);
				Assert.False(SettingsStore.GetBool("Battery", "ShowChargeTB", true));
				Assert.True(SettingsStore.GetBool("Battery", "ShowLifeTimeTB", false));
			}
			finally
			{
				run.Do(w => { Box("Show the charge").Checked = true; form.Close(); });
			}
			Assert.True(SpinWait.SpinUntil(() => !BatterySettingsForm.isInitializing, 15000));
			Assert.True(BatterySettingsForm.tbChargeChecked && !BatterySettingsForm.tbLifeTimeChecked);
		}

		static class Xlib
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

		// The X desktop has no Windows taskbar, so the gauge of the battery tab's taskbar icon box does
		// not attach. Given one (a taskbar, its rebar and its notification area), ticking the box
		// opens the gauge in it beside the notification area, the rebar gives it room, and gets it
		// back when the box is unticked.
		[Fact]
		public void TaskbarGaugeOpensInTheTaskbarItFinds()
		{
			void Tick(bool value) => run.Do(w => run.Get<CheckBox>("taskbarIconCheck").Checked = value);
			Tick(false);
			Tick(true);
			Assert.False(TaskbarBatteryOverlay.IsRunning);

			IntPtr display = Xlib.XOpenDisplay(IntPtr.Zero);
			try
			{
				IntPtr taskbar = Xlib.Window(display, Xlib.XDefaultRootWindow(display), "Shell_TrayWnd", 0, 994, 1280, 30);
				IntPtr rebar = Xlib.Window(display, taskbar, "ReBarWindow32", 100, 0, 1000, 30);
				Xlib.Window(display, taskbar, "TrayNotifyWnd", 1100, 0, 180, 30);
				Tick(false);
				Tick(true);
				Assert.True(TaskbarBatteryOverlay.IsRunning);
				var rect = new Interop.NativeMethods.NativeRect();
				// the gauge is moved into the taskbar's room once its window is made
				SpinWait.SpinUntil(() => run.Do(w => Interop.NativeMethods.GetWindowRect(Application.OpenForms.OfType<OverlayForm>().Single().Handle, ref rect)) && rect.Right == 1100 - 4, 5000);
				var rebarRect = new Interop.NativeMethods.NativeRect();
				Interop.NativeMethods.GetWindowRect(rebar, ref rebarRect);
				Assert.Equal(1100 - 4, rect.Right);
				Assert.Equal(994 + 994 + 30, rect.Top + rect.Bottom);
				Assert.True(rebarRect.Right <= rect.Left);

				Tick(false);
				Assert.False(TaskbarBatteryOverlay.IsRunning);
				Interop.NativeMethods.GetWindowRect(rebar, ref rebarRect);
				Assert.Equal(1100, rebarRect.Right);
			}
			finally
			{
				Tick(false);
				Xlib.XCloseDisplay(display);
				Tick(true);
			}
		}

		// On battery, the battery standby time, the APM and the acoustic level chosen on the disk tab
		// go to the disk and into the settings.
		[Fact]
		public void DiskPowerChoicesAreSentToTheDiskAndSaved()
		{
			string[] combos = { "AcStandbyCombo", "apmCombo", "acousticCombo" };
			int[] before = run.Do(w => combos.Select(c => run.Get<ComboBox>(c).SelectedIndex).ToArray());
			void Choose(params int[] indices) => run.Do(w => { for (int i = 0; i < combos.Length; i++) run.Get<ComboBox>(combos[i]).SelectedIndex = indices[i]; });
			try
			{
				Choose(3, 2, 1);
				Assert.Equal("60", run.Machine("disk.0.standby"));
				Assert.Equal("254", run.Machine("disk.0.apm"));
				Assert.Equal("128", run.Machine("disk.0.aam"));
				Assert.Equal(60, SettingsStore.GetByte("HDControl", "IdleTimeBattery0", 0));
				Assert.Equal(254, SettingsStore.GetByte("HDControl", "AdvancedPowerManagement0", 0));
				Assert.Equal(128, SettingsStore.GetByte("HDControl", "AcousticManagement0", 0));
			}
			finally
			{
				Choose(before);
			}
		}

		// A disk at the tab's warning temperature gives a balloon; at its shutdown temperature the
		// warning balloon and the request to shut Windows down (the poll's SMART step).
		[Fact]
		public void DiskTemperatureLimitsGiveBalloonAndShutdown()
		{
			string log = run.Device + ".shutdown";
			string previous = Environment.GetEnvironmentVariable("NHC_SHUTDOWN_LOG");
			Environment.SetEnvironmentVariable("NHC_SHUTDOWN_LOG", log);
			var balloons = new System.Collections.Generic.List<string>();
			EventHandler shown = (s, e) => balloons.Add(Application.OpenForms.Cast<Form>().Last().Text);
			run.Do(w => w.DischargeTrayIcon.BalloonTipShown += shown);
			try
			{
				Assert.Equal("131°F", Text("TempWarningLabel"));
				run.Machine("disk.0.attr.C2", "0022 57 57 57");
				Monitor();
				Assert.Equal(new[] { "WARNING! -> Hard Disk 0 temperature equal or higher than 131°F" }, balloons);
				Assert.False(File.Exists(log));

				Assert.Equal("167°F", Text("TempShutdownLabel"));
				run.Machine("disk.0.attr.C2", "0022 76 76 76");
				Monitor();
				Assert.StartsWith("WARNING! -> The Hard Disk temperature reaches 167°F", balloons.Last());
				Assert.Single(File.ReadAllLines(log));
			}
			finally
			{
				Environment.SetEnvironmentVariable("NHC_SHUTDOWN_LOG", previous);
				File.Delete(log);
				run.Machine("disk.0.attr.C2", "0002 137 137 40");
				run.Do(w => w.DischargeTrayIcon.BalloonTipShown -= shown);
				Monitor();
			}
		}

		// The SMART icon of the disk tab opens the SMART form: the disk's attributes with their
		// thresholds (one below its threshold is a warning).
		[Fact]
		public void SmartFormOpensFromTheTabAndListsAttributes()
		{
			run.Machine("disk.0.attr.5", "0033 4 4 900");
			Monitor();
			Click(run, "ConfigureIcon");
			var form = Form<SmartForm>(run);
			try
			{
				var rows = run.Do(w => ProfilesMonitoringWindowTests.Field<ListView>(form, "attributesListView").Items.Cast<ListViewItem>().ToDictionary(i => i.Text, i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()));
				Assert.Equal(new[] { "01", "03", "04", "05", "09", "0C", "C2" }, rows.Keys.OrderBy(k => k, StringComparer.Ordinal));
				Assert.Equal(new[] { "05", "Reallocated Sector Count", "5", "4", "4", "WARNING", "900", "000000000384" }, rows["05"]);
				Assert.Equal(new[] { "62", "100", "100", "OK" }, rows["01"].Skip(2).Take(4));
			}
			finally
			{
				run.Do(w => form.Close());
				run.Machine("disk.0.attr.5", "0033 100 100 0");
				Monitor();
			}
		}
	}
}
