using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	/// <summary>
	/// The ACPI profile on the device stand-in's machine in a state file of these tests,
	/// with a settings file of their own and a bare main window as MainForm.Instance.
	/// </summary>
	public class AcpiProfileTests : IDisposable
	{
		static readonly string State = Path.Combine(Path.GetTempPath(), "nhc_acpi_profile_" + System.Diagnostics.Process.GetCurrentProcess().Id);
		static readonly FieldInfo Window = typeof(MainForm).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
		readonly string previousState = Environment.GetEnvironmentVariable("NHC_DEVICE_STATE");
		readonly object window = Window.GetValue(null);
		readonly MainForm form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));

		public AcpiProfileTests()
		{
			uint value = 0;
			File.Delete(State);
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", State);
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
			foreach (string file in new[] { State, State + ".lock", State + ".xml" })
				File.Delete(file);
		}

		// The stand-in reads the file at every request and writes it through a rename: the new
		// file comes in by a rename too, and again when a write of a running program came between.
		public static void Set(string file, string key, string value)
		{
			while (!File.ReadLines(file).Contains(key + "=" + value))
			{
				var lines = File.ReadAllLines(file).Where(l => !l.StartsWith(key + "=")).ToList();
				lines.Add(key + "=" + value);
				File.WriteAllLines(file + ".new", lines);
				File.Replace(file + ".new", file, null);
				Thread.Sleep(50);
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
			string profile = Path.Combine(Path.GetDirectoryName(typeof(AcpiProfileTests).Assembly.Location), "..", "tests", "profile");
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
				DebuggerWindow.DebugLog.StartLogging();
				ProfileLoader.StartPolling();
				FieldInfo speed = assembly.GetType("Stand_in+Notebook+Fan").GetField("speed");
				Assert.Equal(2, speed.GetValue(null));
				Set(State, "acpi._SB_.PCI0.LPCB.EC0_.FANS", "method 5");
				ProfileLoader.TickDevices();
				Assert.Equal(5, speed.GetValue(null));
				Assert.False(ProfileLoader.IsUpdatePending);
				Assert.Contains(DebuggerWindow.DebugLog.Entries.Take(DebuggerWindow.DebugLog.Count), e => e.Path == "Stand_in.Notebook.Fan" && e.Kind == DebuggerWindow.DebugLog.EntryKind.Operation24);
			}
			finally
			{
				DebuggerWindow.DebugLog.StopLogging();
				ProfileLoader.Reset();
				File.Delete(output);
			}
		}

		// The loader's check reads the text that it compiles: a forbidden word after a string that
		// holds a comment marker, or alone after a longer name that holds it, stops the profile
		// with a message.
		[Theory]
		[InlineData("public class P { public static string s = \"//\"; } namespace N { }")]
		[InlineData("public class Pnamespace { } namespace N { }")]
		public void ProfileScriptWithAForbiddenWordIsRefused(string script)
		{
			File.WriteAllText(State + ".cs", script);
			try
			{
				var compile = System.Threading.Tasks.Task.Run(() => (bool)Private("CompileSource", State + ".cs", State + ".dll"));
				WindowInput.WaitFor<Form>(f => f.GetType().Name == "MessageBoxForm");
				WindowInput.CloseMessageBoxes();
				Assert.False(compile.Result);
			}
			finally
			{
				File.Delete(State + ".cs");
				File.Delete(State + ".dll");
			}
		}
	}

	// The thermal and ACPI jobs from the ACPI tab of garvetra's running window. Its
	// disable box starts ticked (a missing yes/no setting reads as yes): each test unticks it and
	// ticks it again at its end.
	[Collection("running window")]
	public class AcpiWindowTests
	{
		readonly RunningWindow run;

		public AcpiWindowTests(RunningWindow run)
		{
			this.run = run;
		}

		void Disable(bool disabled) => run.Do(w => run.Get<CheckBox>("clockDownCheckBox").Checked = disabled);

		// The CPU temperature of the machine, in the thermal zone and in the cores.
		void SetTemperature(int celsius)
		{
			run.Machine("acpi._TZ_.THRM._TMP", "method " + (celsius * 10 + 2732));
			run.Machine("cpu.temperature", celsius.ToString());
		}

		static int Zone(string label) => Array.FindIndex(ThermalController.CoreZoneIndices, z => ThermalController.Zones[z].Label == label);

		// Unticking the disable box turns the thermal control on, and is saved; the CPU
		// temperature shows on the overview and in the tray icons' tooltip, each zone's in the
		// sensor's tooltip, and they follow the machine.
		[Fact]
		public void ThermalZoneAndCoreSensorsGiveTheTemperatures()
		{
			try
			{
				Disable(false);
				Assert.Equal("0", run.Do(w => SettingsStore.GetString("DriverStates", "Disabled", "")));
				run.Do(w => w.ShowMainWindow());
				run.Machine("acpi._TZ_.THRM._TMP", "method 3432");
				run.Machine("cpu.temperature", "61");
				run.Do(w => ThermalController.CurrentCoreIndex = Zone("THRM"));
				string shown = TrayIconOptions.FormatTemperature(70);
				Assert.True(SpinWait.SpinUntil(() => run.Get<Label>("temperatureLabel").Text == shown, 10000));
				// in its level's colour, opaque: text of alpha 0 is not drawn
				Assert.Equal(255, run.Get<Label>("temperatureLabel").ForeColor.A);
				// the tray icons' tooltip line (the tooltip keeps its first 63 characters)
				Assert.True(SpinWait.SpinUntil(() => run.Get<string>("cpuTempLine") == "CPU Temp: " + shown, 10000));
				Assert.Contains("Core 0: " + TrayIconOptions.FormatTemperature(61), run.Do(w => run.Get<ToolTip>("toolTip").GetToolTip(run.Get<PictureBox>("sensorIcon"))));
			}
			finally
			{
				SetTemperature(52);
				Disable(true);
			}
		}

		// Sets a limit as the user does: a click on its label, the value (in the unit shown) in
		// the InputBox, OK.
		void SetLimit(string label, int celsius)
		{
			InputBox box = WindowInput.OpenDialog<InputBox>(run, run.Get<Label>(label));
			box.Invoke((Action)(() =>
			{
				box.Controls.OfType<TextBox>().Single().Text = TrayIconOptions.ToDisplayUnit((byte)celsius).ToString();
				box.DialogResult = ((Button)box.AcceptButton).DialogResult;
			}));
			WindowInput.WaitClosed(box);
			// the click's handler saves the value after the box is gone, then shows it
			Assert.True(SpinWait.SpinUntil(() => run.Do(w => run.Get<Label>(label).Text) == TrayIconOptions.FormatTemperature((byte)celsius), 10000));
		}

		// The clock-down and shut-down limits, set through their InputBox, are saved; past
		// the first the CPU is clocked down to its lowest state, past the second WarningNotifier
		// asks Windows to shut down (power off, forced if hung, reason hardware/environment), which
		// the user32 stand-in records.
		[Fact]
		public void TemperatureLimitsClockDownAndShutDown()
		{
			string log = run.Device + ".shutdown";
			string previousLog = Environment.GetEnvironmentVariable("NHC_SHUTDOWN_LOG");
			File.Delete(log);
			Environment.SetEnvironmentVariable("NHC_SHUTDOWN_LOG", log);
			try
			{
				Disable(false);
				SetLimit("ClockDownTempLabel", 60);
				SetLimit("ShutdownTempLabel", 90);
				Assert.Equal(new byte[] { 60, 90 }, run.Do(w => new[] { SettingsStore.GetByte("CPUTemperature", "CPUTempClockDown", 0), SettingsStore.GetByte("CPUTemperature", "CPUTempShutDown", 0) }));
				run.Do(w => w.CpuMonitor.Driver.setTargetPerformanceState(CpuControl.MaxVoltage, CpuControl.MaxMultiplier));
				SetTemperature(70);
				Assert.True(SpinWait.SpinUntil(() => run.Do(w =>
				{
					CpuControl.ReadState();
					return CpuControl.CurrentMultiplier == CpuControl.MinMultiplier;
				}), 10000));
				Assert.False(File.Exists(log));
				SetTemperature(92);
				Assert.True(SpinWait.SpinUntil(() => File.Exists(log), 10000));
				Assert.Equal("ExitWindowsEx flags=0x19 reason=0x1000C", File.ReadLines(log).First());
			}
			finally
			{
				SetTemperature(52);
				SetLimit("ClockDownTempLabel", 80);
				SetLimit("ShutdownTempLabel", 95);
				Disable(true);
				Environment.SetEnvironmentVariable("NHC_SHUTDOWN_LOG", previousLog);
				File.Delete(log);
			}
		}

		// The configuration icon of the ACPI tab opens ThermalConfigDialog, which lists the zones with their
		// temperatures; the zone chosen is the CPU temperature from then on, and is saved.
		[Fact]
		public void ConfigurationDialogSavesTheChosenZone()
		{
			try
			{
				Disable(false);
				ThermalConfigDialog dialog = WindowInput.OpenDialog<ThermalConfigDialog>(run, run.Get<PictureBox>("configIcon"));
				int core = Zone("Core 0");
				object thrm = dialog.Invoke((Func<object>)(() =>
				{
					ComboBox combo = dialog.Controls.OfType<ComboBox>().Single();
					combo.SelectedIndex = core;
					dialog.DialogResult = dialog.Controls.OfType<Button>().Single().DialogResult;
					return combo.Items[Zone("THRM")];
				}));
				WindowInput.WaitClosed(dialog);
				Assert.Equal("THRM: " + TrayIconOptions.FormatTemperature(52), thrm);
				Assert.Equal(core, ThermalController.CurrentCoreIndex);
				Assert.Equal(core, run.Do(w => SettingsStore.GetInt("CPUTemperatureStates", "CPUTempIndex", -1)));
			}
			finally
			{
				Disable(true);
			}
		}

		// With the thermal control on, the auto-configure box asks the loader for this
		// machine's profile, and is saved. As the code computes it (AppDirectory as Main sets it),
		// the loader's folder is AppDirectory plus an emptied name: under Mono the mono binary
		// itself, no folder, so nothing is loaded, the tab says so and the debugger's icon stays
		// disabled.
		[Fact]
		public void LoaderFindsNoProfileInTheFolderTheCodeComputes()
		{
			string directory = MainForm.AppDirectory;
			CheckBox acpi = run.Get<CheckBox>("acpiCheckBox");
			try
			{
				Disable(false);
				Assert.True(acpi.Enabled);
				run.Do(w =>
				{
					typeof(MainForm).GetMethod("GetAppLocation", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
					acpi.Checked = true;
				});
				Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, MainForm.AppDirectory);
				Assert.Equal("1", run.Do(w => SettingsStore.GetString("Options", "AutoACPIsystemConf", "")));
				Assert.False(ProfileLoader.IsReady);
				Assert.Equal("ACPI Control System is not yet configurated for this system.", run.Get<Label>("StatusLabel").Text);
				Assert.False(run.Get<PictureBox>("debuggerIcon").Enabled);
			}
			finally
			{
				run.Do(w => acpi.Checked = false);
				MainForm.AppDirectory = directory;
				Disable(true);
			}
		}
	}
}
