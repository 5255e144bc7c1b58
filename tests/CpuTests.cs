using System;
using System.IO;
using System.Linq;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	// The machine of the device stand-in in a state file of the CPU tests: a Core 2 Duo T7200.
	public class CpuMachine : IDisposable
	{
		readonly string state = Path.Combine(Path.GetTempPath(), "nhc_cpu_tests_" + System.Diagnostics.Process.GetCurrentProcess().Id);
		readonly string previous = Environment.GetEnvironmentVariable("NHC_DEVICE_STATE");

		// The CPU control, made once the machine is there: MSR 0x198 06160C26_00000C26 gives
		// multipliers 6..12 and voltage ids 0x16..0x26.
		public readonly CpuControl Cpu;

		public CpuMachine()
		{
			File.Delete(state);
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", state);
			Interop.Initialize();
			// CpuControl's voltage control takes MainForm.Instance, which would build a whole main window: a bare one.
			CpuMachine.PutBareMainWindow();
			Cpu = new CpuControl();
		}

		// A main window without its constructor (which starts the whole program), put in as MainForm.Instance.
		internal static MainForm PutBareMainWindow()
		{
			var window = (MainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
			typeof(MainForm).GetField("instance", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, window);
			return window;
		}

		// Sets key=value in the state file (a new file, so the stand-in reads it again).
		public void Set(string key, string value)
		{
			var lines = File.ReadAllLines(state).Where(l => !l.StartsWith(key + "=")).ToList();
			lines.Add(key + "=" + value);
			File.WriteAllLines(state + ".new", lines);
			File.Delete(state);
			File.Move(state + ".new", state);
		}

		public string Get(string key)
		{
			return File.ReadAllLines(state).First(l => l.StartsWith(key + "=")).Substring(key.Length + 1);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", previous);
			File.Delete(state);
		}
	}

	public class CpuTests : IClassFixture<CpuMachine>
	{
		readonly CpuMachine machine;

		public CpuTests(CpuMachine machine)
		{
			this.machine = machine;
			Cpu = machine.Cpu;
		}

		readonly CpuControl Cpu;

		[Fact]
		public void DetectsTheCore2WithItsMultipliersAndVoltages()
		{
			Assert.Equal(CpuControl.CpuFamily.Core2, CpuControl.Family);
			Assert.Equal(6, CpuControl.MinMultiplier);
			Assert.Equal(12, CpuControl.MaxMultiplier);
			Assert.Equal("0.9875V", Cpu.Driver.convertNumberVoltage(CpuControl.MinVoltage));
			Assert.Equal("1.1875V", Cpu.Driver.convertNumberVoltage(CpuControl.MaxVoltage));
			Assert.Equal("Intel Core 2 Duo Processor 2000MHz (666MHz FSB)", CpuControl.ProcessorName);
		}

		[Fact]
		public void TargetStateReadsBack()
		{
			Cpu.Driver.setTargetPerformanceState(3, 8);
			CpuControl.ReadState();
			Assert.Equal(8, CpuControl.CurrentMultiplier);
			Assert.Equal(3, CpuControl.CurrentVoltage);
			Assert.Equal("1.0250V", Cpu.Driver.convertNumberVoltage(CpuControl.CurrentVoltage));
			Assert.Equal(1333u, CpuControl.MultiplierClock);
		}

		// A Mobile Pentium 4's voltage id 16 (a regulator that is on) reads as its table's 1.450V; the
		// Core 2's control is made again at the end, which sets the machine's values back.
		[Fact]
		public void MobilePentium4VoltageIdReadsAsItsVoltage()
		{
			string status = machine.Get("msr.198");
			machine.Set("msr.198", status.Substring(0, 12) + "0C10");
			try
			{
				var pentium4 = new Pentium4VoltageControl();
				Assert.Equal("1.450V", pentium4.convertNumberVoltage(CpuControl.CurrentVoltage));
			}
			finally
			{
				machine.Set("msr.198", status);
				new ProcessorVoltageControl();
				CpuControl.ReadState();
			}
		}

		[Fact]
		public void ClockModulationLowersTheEffectiveClockOnly()
		{
			Cpu.Driver.setTargetPerformanceState(CpuControl.MaxVoltage, CpuControl.MaxMultiplier);
			machine.Set("msr.19A", "0000000000000018");
			try
			{
				CpuControl.ReadState();
				Assert.Equal(2000u, CpuControl.MultiplierClock);
				Assert.Equal(1000u, CpuControl.CurrentClock);
			}
			finally
			{
				machine.Set("msr.19A", "0000000000000000");
			}
		}

		[Fact]
		public void TemperaturePastTheClockDownLimitClocksDown()
		{
			var form = (MainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
			form.CpuMonitor = Cpu;
			Cpu.Driver.setTargetPerformanceState(CpuControl.MaxVoltage, CpuControl.MaxMultiplier);
			ThermalController.ReservedFlagA = 80;
			ThermalController.ReservedFlagB = 95;
			machine.Set("cpu.temperature", "85");
			try
			{
				Assert.True(ThermalController.InitializeCoreZones());
				ThermalController.RefreshTemperatures();
				Assert.Equal(85, ThermalController.GetCurrentCoreTemperature());
				CpuTemperatureMonitor.MonitorCpuTemperature(ThermalController.GetCurrentCoreTemperature(), form);
				CpuControl.ReadState();
				Assert.Equal(CpuControl.MinMultiplier, CpuControl.CurrentMultiplier);
				Assert.Equal(CpuControl.MinVoltage, CpuControl.CurrentVoltage);
			}
			finally
			{
				machine.Set("cpu.temperature", "52");
			}
		}

		[Fact]
		public void PollKeepsTheVoltageOfAStateThatIsOn()
		{
			Cpu.Driver.setTargetPerformanceState(CpuControl.MaxVoltage, 10);
			CpuControl.StateValues[1] = 10;
			CpuControl.StateLevels[1] = 5;
			CpuControl.StateEnabled[1] = true;
			try
			{
				Cpu.Poll();
				CpuControl.ReadState();
				Assert.Equal(10, CpuControl.CurrentMultiplier);
				Assert.Equal(5, CpuControl.CurrentVoltage);
			}
			finally
			{
				CpuControl.StateEnabled[1] = false;
			}
		}

		// The ATI card of the machine: PLL reference divider 12, feedback dividers 0xD1 (engine)
		// and 0xAD (memory), post dividers 2, from 27 MHz.
		[Fact]
		public void AtiClockOverrideSetsTheEngineClockOnAc()
		{
			BatteryMonitor.OnAcPower = true; // on AC, whatever battery state an earlier test left
			DeviceConfigurator.ConfigureDevice();
			AtiClockControl.Initialize();
			Assert.Equal(47025u, AtiClockControl.State.DefaultXClk);
			Assert.Equal(38925u, AtiClockControl.State.DefaultMClk);
			AtiClockControl.Targets.Clock01XClk = 40000;
			AtiClockControl.Targets.Clock01MClk = 38925;
			AtiClockControl.Targets.UseClock01 = true;
			AtiClockControl.Targets.OverrideActive = true;
			AtiClockControl.ApplyFanPolicy(true);
			Assert.Equal("00B1AD0C", machine.Get("gpu.pll.A"));
			AtiClockControl.Targets.OverrideActive = false;
			AtiClockControl.ApplyFanPolicy(true);
			Assert.Equal("00D1AD0C", machine.Get("gpu.pll.A"));
		}

		// What a loaded ACPI profile calls (ProfileLoader hands these to HardwareBridge).
		[Fact]
		public void ProfileCallsReachTheAcpiObjects()
		{
			int value = 0;
			Assert.True(RegisterBindings.ReadValueHandler("\\_TZ.THRM._TMP", ref value));
			Assert.Equal(3252, value);
			Assert.True(RegisterBindings.ReadNamedValueHandler("\\_SB.PCI0.GFX0.LCD0._BCL", "2", ref value));
			Assert.Equal(20, value);
			Assert.Equal(1, RegisterBindings.WriteFieldAtHandler("\\_SB.PCI0.LPCB.EC0.ECRM", 5, 1, 8, 4));
			Assert.Equal(1, RegisterBindings.ReadFieldAtHandler("\\_SB.PCI0.LPCB.EC0.ECRM", ref value, 1, 8, 4));
			Assert.Equal(5, value);
			Assert.False(RegisterBindings.CheckMethodExists("\\_SB.PCI0.LPCB.EC0.NONE"));
		}

		[Fact]
		public void WriteBitsKeepsTheBitsOutsideTheMask()
		{
			uint low = 0, high = 0;
			Assert.True(MsrAccess.TryGetResult(0x19A, ref low, ref high));
			machine.Set("msr.19A", "0000000100000001");
			Assert.True(MsrAccess.TryWriteBits(0x19A, 0x12, 0, 0x1E, 0));
			Assert.True(MsrAccess.TryGetResult(0x19A, ref low, ref high));
			Assert.Equal(0x13u, low);
			Assert.Equal(1u, high);
		}
	}
}
