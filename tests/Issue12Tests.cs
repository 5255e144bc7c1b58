using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NativePowerApi = Notebook_Hardware_Control.Interop.NativePowerApi;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	// The machine of the CPU jobs (issue 12): the device stand-in's Core 2 Duo, the power schemes and
	// plans and the settings, each in a file of these tests.
	public class Issue12Machine : IDisposable
	{
		readonly string prefix = Path.Combine(Path.GetTempPath(), "nhc_issue12_" + System.Diagnostics.Process.GetCurrentProcess().Id);
		readonly string previousDevice = Environment.GetEnvironmentVariable("NHC_DEVICE_STATE");
		readonly string previousStore = Environment.GetEnvironmentVariable("NHC_POWRPROF_STORE");
		public readonly ᆭ Cpu;

		public Issue12Machine()
		{
			Dispose(false);
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", prefix + "_device");
			Environment.SetEnvironmentVariable("NHC_POWRPROF_STORE", prefix + "_powrprof");
			SettingsStore.Load(prefix + "_settings.xml", 0);
			Interop.Initialize();
			// ᆭ's voltage control takes Ӗ.Instance: a bare window, as in CpuTests.
			CpuMachine.PutBareMainWindow();
			Cpu = new ᆭ();
		}

		void Dispose(bool restore)
		{
			foreach (string file in new[] { "_device", "_powrprof", "_settings.xml" })
				File.Delete(prefix + file);
			if (restore)
			{
				Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", previousDevice);
				Environment.SetEnvironmentVariable("NHC_POWRPROF_STORE", previousStore);
			}
		}

		public void Dispose()
		{
			Dispose(true);
		}
	}

	public class Issue12Tests : IClassFixture<Issue12Machine>
	{
		readonly ᆭ Cpu;

		public Issue12Tests(Issue12Machine machine)
		{
			Cpu = machine.Cpu;
			BatteryMonitor.NeedsRefresh = true;
		}

		static NativePowerApi.ProcessorPowerPolicy ActiveScheme()
		{
			uint active = 0;
			var policy = new NativePowerApi.ProcessorPowerPolicy();
			Assert.True(NativePowerApi.GetActivePwrScheme(ref active));
			Assert.True(NativePowerApi.ReadProcessorPwrScheme(active, ref policy));
			return policy;
		}

		// §1.9, XP path: the AC and DC speed of a preset go into the active power scheme's processor policy.
		[Fact]
		public void SpeedPresetIsWrittenToTheActivePowerScheme()
		{
			Ӗ.IsAdmin = true;
			Assert.True(PowerPolicy.CanWritePolicy());
			PowerPolicy.AcPolicyValue = 2;
			PowerPolicy.DcPolicyValue = 1;
			PowerPolicy.ApplyProcessorPolicy(true);
			Assert.Equal(2, ActiveScheme().ProcessorPolicyAc.DynamicThrottle);
			Assert.Equal(1, ActiveScheme().ProcessorPolicyDc.DynamicThrottle);

			// Dynamic switching over a degrading throttle goes through 0 first and ends at 3.
			PowerPolicy.AcPolicyValue = 3;
			PowerPolicy.ApplyProcessorPolicy(true);
			Assert.Equal(3, ActiveScheme().ProcessorPolicyAc.DynamicThrottle);
			Assert.Equal(1, ActiveScheme().ProcessorPolicyDc.DynamicThrottle);
		}

		// §1.9, Vista+ path: a preset sets the plan's minimum and maximum processor state.
		[Fact]
		public void SpeedPresetSetsThePlansProcessorStates()
		{
			PowerPlanManager.RegisterPowerNotifications(IntPtr.Zero);
			Assert.True(PowerPlanManager.WritePlanValues(true, 2));
			Assert.True(PowerPlanManager.WritePlanValues(false, 0));

			PowerPlanManager.RegisterPowerNotifications(IntPtr.Zero);
			var plan = PowerPlanManager.PlanSettingsList[PowerPlanManager.CurrentPowerPlane];
			Assert.Equal(0, plan.MaxDynamicAc);
			Assert.Equal(100, plan.MinDynamicDc);
			Assert.Equal(2, PowerPolicy.AcPolicyValue);
			Assert.Equal(0, PowerPolicy.DcPolicyValue);
		}

		// §1.9/§1.23: the popup of a preset shows and fades away.
		[Fact]
		public void SpeedPresetPopupShowsAndGoes()
		{
			Ӗ.ResourceType = typeof(Ӗ);
			Ӡ.hideLogos = false;
			BatteryOverlayController.UpdateDisplayState(1);
			Assert.True(SpinWait.SpinUntil(() => Application.OpenForms.Cast<Form>().Any(f => f is AlphaOverlayForm && f.Visible), 5000));
			Assert.True(SpinWait.SpinUntil(() => Interlocked.Read(ref BatteryOverlayController.SharedState.WorkerActive) == 0, 10000));
		}

		// §1.10: clock modulation (MSR 0x19A) of the AC setting halves the effective clock only.
		[Fact]
		public void ClockModulationOfThePowerSourceSlowsTheClock()
		{
			Cpu.ᆮ.setTargetPerformanceState(ᆭ.ᆼ, ᆭ.ᆺ);
			Assert.True(PerfStateHelper.CalculateVidStep(4, true));
			Assert.True(PerfStateHelper.SetPerformanceLimit());
			ᆭ.ᇏ();
			Assert.Equal(ᆭ.ᆰ / 2, ᆭ.ᆯ);

			Assert.False(PerfStateHelper.CalculateVidStep(8, true));
			Assert.True(PerfStateHelper.SetPerformanceLimit());
			ᆭ.ᇏ();
			Assert.Equal(ᆭ.ᆰ, ᆭ.ᆯ);
		}

		// §1.10: with dynamic switching the multiplier follows the load.
		[Fact]
		public void DynamicSwitchingFollowsTheLoad()
		{
			var window = (Ӗ)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(Ӗ));
			window.CpuMonitor = Cpu;
			MethodInfo apply = typeof(Ӗ).GetMethod("ApplyPerformanceState", BindingFlags.NonPublic | BindingFlags.Instance);
			PowerPolicy.AcPolicyValue = 3;
			// The monitor that CpuLoadMonitor.GetInstance takes here (its single instance is left to PlatformTests).
			Ӗ.ٷ = new CpuLoadByNtQuery(ref Ӗ.IsLocked);
			Ӗ.ٷ.getCpuLoad();
			bool stop = false;
			var threads = Enumerable.Range(0, Environment.ProcessorCount)
				.Select(_ => new Thread(() => { while (!Volatile.Read(ref stop)) { } }) { IsBackground = true }).ToList();
			threads.ForEach(t => t.Start());
			try
			{
				Thread.Sleep(500);
				apply.Invoke(window, null);
			}
			finally
			{
				Volatile.Write(ref stop, true);
				threads.ForEach(t => t.Join());
			}
			ᆭ.ᇏ();
			Assert.Equal(ᆭ.ᆺ, ᆭ.ᆾ);

			// No load measured (the monitor not valid) counts as idle.
			Ӗ.IsLocked = false;
			apply.Invoke(window, null);
			ᆭ.ᇏ();
			Assert.Equal(ᆭ.ᆹ, ᆭ.ᆾ);
			Assert.Equal(ᆭ.ᆻ, ᆭ.ᆽ);
		}

		// §1.12: while cpucheck runs, the poll holds the multiplier and voltage of the row under test
		// in state 0, also when row 0 itself is off.
		[Fact]
		public void VoltageTestHoldsTheStateUnderTest()
		{
			Cpu.ᆮ.setTargetPerformanceState(ᆭ.ᆼ, ᆭ.ᆺ);
			ᆭ.ᇃ[0] = false;
			ᆭ.ᇄ = true;
			ᆭ.StateValues[0] = 7;
			ᆭ.StateLevels[0] = 2;
			try
			{
				Cpu.Poll();
			}
			finally
			{
				ᆭ.ᇄ = false;
			}
			ᆭ.ᇏ();
			Assert.Equal(7, ᆭ.ᆾ);
			Assert.Equal("1.0125V", Cpu.ᆮ.convertNumberVoltage(ᆭ.ᆽ));
		}

		// §1.13: the overview's memory and uptime figures are this machine's.
		[Fact]
		public void OverviewMemoryAndUptimeAreThisMachines()
		{
			string[] meminfo = File.ReadAllLines("/proc/meminfo");
			Func<string, ulong> kb = name => ulong.Parse(meminfo.First(l => l.StartsWith(name + ":")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
			AlertHelper.UpdateMemoryStatus();
			Assert.Equal(kb("MemTotal"), AlertHelper.MemoryStatus.מ);
			Assert.InRange(AlertHelper.MemoryStatus.ן, 1ul, AlertHelper.MemoryStatus.מ);

			double up = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
			string[] parts = AlertHelper.bai().Split(new[] { " days, ", ":" }, StringSplitOptions.None);
			double shown = int.Parse(parts[0]) * 86400 + int.Parse(parts[1]) * 3600 + int.Parse(parts[2]) * 60 + int.Parse(parts[3]);
			Assert.InRange(shown, up - 3, up + 3);
		}
	}
}
