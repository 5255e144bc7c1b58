using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The driver, battery and disk jobs against the device stand-in's machine, kept for these tests
	/// in a file of their own ($NHC_DEVICE_STATE), which each test starts from the defaults.
	/// </summary>
	public class DeviceTests : IDisposable
	{
		static readonly string State = Path.Combine(Path.GetTempPath(), "nhc_device_tests_" + System.Diagnostics.Process.GetCurrentProcess().Id);
		readonly string previous = Environment.GetEnvironmentVariable("NHC_DEVICE_STATE");
		readonly OsDetector.WindowsVersion version = OsDetector.CurrentOsVersion;
		readonly bool admin = MainForm.IsAdmin;
		static readonly FieldInfo Window = typeof(MainForm).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
		readonly object window = Window.GetValue(null);

		public DeviceTests()
		{
			uint value = 0;
			File.Delete(State);
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", State);
			// Any request makes the stand-in write its default machine.
			DeviceControl.ReadIndexedValue(0u, 0u, 0u, 0u, ref value);
			Notebook_Hardware_Control.Interop.Initialize();
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", previous);
			OsDetector.CurrentOsVersion = version;
			MainForm.IsAdmin = admin;
			Window.SetValue(null, window);
			File.Delete(State);
			File.Delete(State + ".lock");
		}

		static void Set(string key, string value)
		{
			var lines = File.ReadAllLines(State).ToList();
			int at = lines.FindIndex(l => l.StartsWith(key + "="));
			if (at < 0)
				lines.Add(key + "=" + value);
			else
				lines[at] = key + "=" + value;
			File.WriteAllLines(State, lines);
		}

		static uint Name(string name) => BitConverter.ToUInt32(System.Text.Encoding.ASCII.GetBytes(name), 0);

		// The driver is found, then the namespace is walked as ThermalController does: \_TZ_, its
		// thermal zone and the zone's objects, whose values are the machine's.
		[Fact]
		public void EnumerateDevicesAndTheEntriesListTheNamespace()
		{
			Set("acpi._TZ_.THRM._TMP", "method 3312");
			Assert.True(HardwareAccess.EnumerateDevices());
			bool partial = false, found = false;
			uint depth = 0, scope = 0;
			Assert.True(HardwareAccess.QueryStatus(new[] { Name("_TZ_") }, ref partial, ref depth, ref found, ref scope));
			Assert.True(found);
			HardwareAccess.Entry[] zones = HardwareAccess.GetEntries(HardwareAccess.GetDeviceInfo(scope)[0].Value03, 0u, true, HardwareAccess.RegionSize832K, 0);
			Assert.Equal(new[] { Name("THRM") }, zones.Select(z => z.Key));
			HardwareAccess.Entry[] objects = HardwareAccess.GetEntries(HardwareAccess.GetDeviceInfo(zones[0].Value)[0].Value03, 0u, true, HardwareAccess.RegionSize512K, 0);
			Assert.Contains(Name("_CRT"), objects.Select(o => o.Key));
			int temperature = 0;
			Assert.True(HardwareAccess.TryReadFlag(Name("_TMP"), zones[0].Value, ref temperature));
			Assert.Equal(3312, temperature);
		}

		// A value of a device (the panel's brightness) set through the driver is read back; an object
		// the device does not have is refused.
		[Fact]
		public void ADeviceValueSetThroughTheDriverReadsBack()
		{
			bool partial = false, found = false;
			uint depth = 0, panel = 0;
			int value = 0;
			HardwareAccess.QueryStatus(new[] { Name("_SB_"), Name("PCI0"), Name("GFX0"), Name("LCD0") }, ref partial, ref depth, ref found, ref panel);
			Assert.True(found);
			Assert.True(HardwareAccess.SendFlagValue(Name("_BQC"), panel, 40));
			Assert.True(HardwareAccess.TryReadFlag(Name("_BQC"), panel, ref value));
			Assert.Equal(40, value);
			Assert.False(HardwareAccess.TryReadFlag(Name("_XYZ"), panel, ref value));
		}

		// The battery's capacities and charge state, and a change of the machine on the next refresh.
		[Fact]
		public void BatteryMonitorReportsTheBatteryAndItsChange()
		{
			Set("battery.0.full", "48000");
			Set("battery.0.remaining", "36000");
			Set("battery.0.ac", "0");
			Set("battery.0.rate", "-12000");
			var monitor = new BatteryMonitor();
			Assert.Equal(1u, BatteryMonitor.BatteryCount);
			Assert.Equal(48000u, BatteryMonitor.CurrentStatus.FullCapacity);
			Assert.Equal(36000u, BatteryMonitor.CurrentStatus.RemainingCapacity);
			Assert.Equal(75, BatteryMonitor.CurrentStatus.Percent);
			Assert.False(BatteryMonitor.OnAcPower);
			Assert.Equal("Lithium Ion", BatteryMonitor.Batteries[0].Chemistry);

			Set("battery.0.remaining", "12000");
			Set("battery.0.ac", "1");
			Set("battery.0.rate", "9000");
			monitor.UpdatePowerStatus();
			Assert.Equal(12000u, BatteryMonitor.CurrentStatus.RemainingCapacity);
			Assert.Equal(25, BatteryMonitor.CurrentStatus.Percent);
			Assert.True(BatteryMonitor.OnAcPower);
		}

		// With the alternative mode the system gives no overall time, so the batteries' times are
		// summed, also when two are equal: 39400 mWh at 15200 mW is 9331 s each.
		[Fact]
		public void BatteryTimesAreSummedWhenTheSystemGivesNone()
		{
			Set("battery.count", "2");
			Set("battery.1.remaining", "39400");
			Set("battery.1.rate", "-15200");
			BatterySettingsForm.useAlternativeFunctionChecked = true;
			try
			{
				new BatteryMonitor();
				Assert.Equal(2 * 9331u, BatteryMonitor.CurrentStatus.TimeRemaining);
			}
			finally
			{
				BatterySettingsForm.useAlternativeFunctionChecked = false;
			}
		}

		// Wear is the full-charge capacity against the design capacity: 45000 of 50000 is 10 %.
		[Fact]
		public void BatteryWearComesFromDesignAndFullCapacity()
		{
			Set("battery.0.design", "50000");
			Set("battery.0.full", "45000");
			new BatteryMonitor();
			Assert.Equal("10 %", BatteryMonitor.Batteries[0].PercentText);
		}

		// With no battery the monitor says so (flag 1) and counts none.
		[Fact]
		public void BatteryMonitorWithoutBatteryReportsNone()
		{
			Set("battery.count", "0");
			new BatteryMonitor();
			Assert.Equal(0u, BatteryMonitor.BatteryCount);
			Assert.Equal(1u, BatteryMonitor.CurrentStatus.Flags);
		}

		// DiskPowerControl reports to the main window (MainForm.Instance), which would build a whole one: a bare
		// window with the controls of its disk temperature.
		static void BareMainWindow()
		{
			var window = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
			var flags = BindingFlags.NonPublic | BindingFlags.Instance;
			typeof(MainForm).GetField("ApmLabel", flags).SetValue(window, new Label());
			typeof(MainForm).GetField("WarningIcon", flags).SetValue(window, new PictureBox());
			typeof(MainForm).GetField("diskTempLabel", flags).SetValue(window, new Label());
			window.toolTip = new ToolTip();
			window.diskCombo = new StickyTextComboBox();
			window.diskCombo.Items.Add("");
			window.diskCombo.SelectedIndex = 0;
			Window.SetValue(null, window);
		}

		static DiskPowerControl ScanDisk()
		{
			BareMainWindow();
			// OsDetector knows only Windows versions; the disk jobs run from Windows 2000 on.
			OsDetector.CurrentOsVersion = OsDetector.WindowsVersion.WindowsXp;
			MainForm.IsAdmin = true;
			DiskPowerControl.WarningTemperature = 55;
			DiskPowerControl.CriticalTemperature = 60;
			var disks = new DiskPowerControl();
			disks.ScanDrives();
			return disks;
		}

		// The disk is found by IDENTIFY, and its SMART attributes and temperature are read.
		[Fact]
		public void ScanDrivesFindsTheDiskAndItsSmartAttributes()
		{
			Set("disk.0.model", "TEST DISK 80");
			Set("disk.0.attr.C2", "0022 70 65 41");
			DiskPowerControl disks = ScanDisk();
			Assert.True(DiskPowerControl.IsAvailable);
			Assert.Equal("TEST DISK 80", DiskPowerControl.Drives[0].Model);
			Assert.True(disks.ReadSmartStatus(0));
			Assert.True(disks.MonitorTemperature(0));
			Assert.Equal(41, DiskPowerControl.Drives[0].Temperature);
			Assert.Contains(DiskPowerControl.SmartAttributes, a => a.AttributeId == 9 && a.RawValue == 5318u);
			Assert.False(DiskPowerControl.Drives[0].TemperatureAlarm);
		}

		// An attribute down to its threshold makes SMART report a problem.
		[Fact]
		public void AnAttributeAtItsThresholdRaisesTheDiskAlarm()
		{
			Set("disk.0.attr.5", "0033 5 5 900");
			DiskPowerControl disks = ScanDisk();
			disks.ReadSmartStatus(0);
			disks.MonitorTemperature(0);
			Assert.True(DiskPowerControl.Drives[0].TemperatureAlarm);
		}

		// The acoustic level set on the disk is the one the next scan finds.
		[Fact]
		public void AnAcousticLevelSetOnTheDiskIsFoundByTheNextScan()
		{
			DiskPowerControl disks = ScanDisk();
			Assert.True(disks.SetAcousticLevel(128, 0));
			ScanDisk();
			Assert.Equal(128, DiskPowerControl.Drives[0].AcousticLevel);
		}
	}
}
