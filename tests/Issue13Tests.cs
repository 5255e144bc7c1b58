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
	/// Thermal and ACPI jobs (issue 13) on the device stand-in's machine in a state file of these
	/// tests, with a settings file and a shutdown log of their own and a bare main window as Ӗ.Instance.
	/// </summary>
	public class Issue13Tests : IDisposable
	{
		static readonly string State = Path.Combine(Path.GetTempPath(), "nhc_issue13_" + System.Diagnostics.Process.GetCurrentProcess().Id);
		static readonly FieldInfo Window = typeof(Ӗ).GetField("ސ", BindingFlags.NonPublic | BindingFlags.Static);
		readonly string previousState = Environment.GetEnvironmentVariable("NHC_DEVICE_STATE");
		readonly string previousLog = Environment.GetEnvironmentVariable("NHC_SHUTDOWN_LOG");
		readonly object window = Window.GetValue(null);
		readonly Ӗ form = (Ӗ)FormatterServices.GetUninitializedObject(typeof(Ӗ));

		public Issue13Tests()
		{
			uint value = 0;
			File.Delete(State);
			File.Delete(State + ".shutdown");
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", State);
			Environment.SetEnvironmentVariable("NHC_SHUTDOWN_LOG", State + ".shutdown");
			DeviceControl.ReadIndexedValue(0u, 0u, 0u, 0u, ref value);
			Notebook_Hardware_Control.Interop.Initialize();
			SystemInfo.Read();
			SettingsStore.Load(State + ".xml", 0);
			Window.SetValue(null, form);
			ThermalController.ResetState();
		}

		public void Dispose()
		{
			Window.SetValue(null, window);
			ThermalController.ResetState();
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", previousState);
			Environment.SetEnvironmentVariable("NHC_SHUTDOWN_LOG", previousLog);
			foreach (string file in new[] { State, State + ".lock", State + ".shutdown", State + ".xml" })
				File.Delete(file);
		}

		// A new file, so the stand-in reads the machine again.
		static void Set(string key, string value)
		{
			var lines = File.ReadAllLines(State).Where(l => !l.StartsWith(key + "=")).ToList();
			lines.Add(key + "=" + value);
			File.WriteAllLines(State + ".new", lines);
			File.Delete(State);
			File.Move(State + ".new", State);
		}

		static int Zone(string label) => Array.FindIndex(ThermalController.CoreZoneIndices, z => ThermalController.Zones[z].Label == label);

		// The ACPI thermal zone \_TZ_.THRM (_TMP in 1/10 K) and the two cores (MSR 0x19C) give the
		// CPU temperatures; a change of the machine shows on the next refresh.
		[Fact]
		public void ThermalZoneAndCoreSensorsGiveTheTemperatures()
		{
			Assert.True(HardwareAccess.EnumerateDevices());
			Assert.True(ThermalController.InitializeCoreZones());
			Assert.Equal(52, ThermalController.CoreTemperatures[Zone("THRM")]);
			Assert.Equal(52, ThermalController.CoreTemperatures[Zone("Core 0")]);
			Set("acpi._TZ_.THRM._TMP", "method 3532");
			Set("cpu.temperature.0", "61");
			ThermalController.RefreshTemperatures();
			Assert.Equal(80, ThermalController.CoreTemperatures[Zone("THRM")]);
			Assert.Equal(61, ThermalController.CoreTemperatures[Zone("Core 0")]);
		}

		// Past the shut-down limit WarningNotifier asks Windows to shut down (power off, forced if
		// hung, reason hardware/environment); the user32 stand-in records the request.
		[Fact]
		public void ShutDownLimitAsksWindowsToShutDown()
		{
			Set("cpu.temperature", "97");
			Assert.True(ThermalController.InitializeCoreZones());
			ThermalController.ReservedFlagA = 99;
			ThermalController.ReservedFlagB = 98;
			CpuTemperatureMonitor.MonitorCpuTemperature(ThermalController.GetCurrentCoreTemperature(), form);
			Assert.False(File.Exists(State + ".shutdown"));
			ThermalController.ReservedFlagB = 95;
			CpuTemperatureMonitor.MonitorCpuTemperature(ThermalController.GetCurrentCoreTemperature(), form);
			Assert.Equal(new[] { "ExitWindowsEx flags=0x19 reason=0x1000C" }, File.ReadAllLines(State + ".shutdown"));
		}

		// The configuration dialog lists the zones with their temperatures; the zone chosen is the
		// CPU temperature and is saved.
		[Fact]
		public void ConfigurationDialogSavesTheChosenZone()
		{
			Assert.True(HardwareAccess.EnumerateDevices());
			Assert.True(ThermalController.InitializeCoreZones());
			using (var dialog = new Ӟ())
			{
				var combo = dialog.Controls.OfType<ComboBox>().Single();
				Assert.Equal("THRM: 52°C", combo.Items[Zone("THRM")]);
				combo.SelectedIndex = Zone("Core 0");
			}
			Assert.Equal(Zone("Core 0"), ThermalController.CurrentCoreIndex);
			Assert.Equal(Zone("Core 0"), SettingsStore.GetInt("CPUTemperatureStates", "CPUTempIndex", -1));
		}

		// As the code computes it, the loader's folder is AppDirectory plus an emptied name: under
		// Mono the mono binary itself, no folder, so nothing is loaded.
		[Fact]
		public void LoaderFindsNoProfileInTheFolderTheCodeComputes()
		{
			string directory = Ӗ.AppDirectory;
			try
			{
				typeof(Ӗ).GetMethod("GetAppLocation", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
				Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, Ӗ.AppDirectory);
				ProfileLoader.IsLoadRequested = true;
				Assert.False(ProfileLoader.TryLoad());
				Assert.False(ProfileLoader.IsReady);
			}
			finally
			{
				ProfileLoader.IsLoadRequested = false;
				Ӗ.AppDirectory = directory;
			}
		}

		static object Private(string name, params object[] arguments) =>
			typeof(ProfileLoader).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);

		// The profile of tests/profile compiled by the loader (CodeDom), its devices read from the
		// product class and bound to the driver: init and refresh read the fan through ACPI, and the
		// debugger's log records the calls.
		[Fact]
		public void ProfileScriptCompilesAndItsDevicesRunOnTheDriver()
		{
			string profile = Path.Combine(Path.GetDirectoryName(typeof(Issue13Tests).Assembly.Location), "..", "tests", "profile");
			string output = State + ".dll";
			try
			{
				Assert.True((bool)Private("CompileSource", Path.Combine(profile, "Stand_in.cs"), output));
				Assembly assembly = Assembly.LoadFile(output);
				Assert.True((bool)Private("InitializeDevices", assembly.GetType("Stand_in").GetNestedType("Notebook")));
				Assert.True(new HardwareBridge().BindDriverMethod(assembly));
				Private("BindCallbacks");
				int fan = Array.FindIndex(ProfileLoader.Devices, d => d.DeviceName == "Fan");
				Assert.Equal("Fan of the embedded controller", ProfileLoader.Devices[fan].DescriptionText);
				ProfileLoader.Devices[fan].IsActive = true;
				ӟ.DebugLog.StartLogging();
				ProfileLoader.StartPolling();
				FieldInfo speed = assembly.GetType("Stand_in+Notebook+Fan").GetField("speed");
				Assert.Equal(2, speed.GetValue(null));
				Set("acpi._SB_.PCI0.LPCB.EC0_.FANS", "method 5");
				ProfileLoader.TickDevices();
				Assert.Equal(5, speed.GetValue(null));
				Assert.False(ProfileLoader.IsUpdatePending);
				Assert.Contains(ӟ.DebugLog.Entries.Take(ӟ.DebugLog.Count), e => e.Path == "Stand_in.Notebook.Fan" && e.Kind == ӟ.DebugLog.EntryKind.Operation24);
			}
			finally
			{
				ӟ.DebugLog.StopLogging();
				ProfileLoader.Reset();
				File.Delete(output);
			}
		}
	}
}
