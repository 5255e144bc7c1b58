using System;
using System.IO;
using System.Linq;
using System.Threading;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	// The platform layer on this machine: CPU load, memory and SMBIOS, power plans.
	public class PlatformTests
	{
		// Idle and total time of the first processor from Linux, in clock ticks.
		static (ulong idle, ulong total) Cpu0Times()
		{
			string line = File.ReadAllLines("/proc/stat").First(l => l.StartsWith("cpu0 "));
			ulong[] v = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(ulong.Parse).ToArray();
			return (v[3] + v[4], v.Take(8).Aggregate(0ul, (a, b) => a + b));
		}

		[Fact]
		public void CpuLoadMonitorReturnsThisMachinesLoad()
		{
			bool valid = false;
			CpuLoadMonitor monitor = CpuLoadMonitor.GetInstance(ref valid);
			Assert.True(valid);

			// Every processor is kept busy while the monitor and Linux measure the same second.
			bool stop = false;
			var threads = Enumerable.Range(0, Environment.ProcessorCount)
				.Select(_ => new Thread(() => { while (!Volatile.Read(ref stop)) { } }) { IsBackground = true }).ToList();
			threads.ForEach(t => t.Start());
			Thread.Sleep(200);
			var before = Cpu0Times();
			byte load = monitor.getCpuLoad(1000);
			var after = Cpu0Times();
			Volatile.Write(ref stop, true);
			threads.ForEach(t => t.Join());

			ulong total = after.total - before.total;
			int expected = (int)((total - (after.idle - before.idle)) * 100 / total);
			Assert.InRange(load, 50, 100);
			Assert.InRange((int)load, expected - 15, expected + 15);
		}

		[Fact]
		public void HardwareInfoReportsThisMachinesMemoryAndSmbiosStrings()
		{
			Interop.Initialize();
			new HardwareInfo();

			ulong total = ulong.Parse(File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:"))
				.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
			Assert.Equal(HardwareInfo.FormatSize(total), HardwareInfo.OperatingSystemInfo.TotalMemory);

			// The firmware's strings, where Linux lets them be read.
			string vendor = "/sys/class/dmi/id/sys_vendor";
			if (File.Exists("/sys/firmware/dmi/tables/DMI") && File.Exists(vendor))
			{
				try { File.ReadAllBytes("/sys/firmware/dmi/tables/DMI"); }
				catch (UnauthorizedAccessException) { return; }
				Assert.Equal(File.ReadAllText(vendor).Trim(), HardwareInfo.ComputerSystemInfo.Manufacturer);
			}
		}

		// The plans live in a store of their own for these tests.
		static void UsePlanStore()
		{
			Environment.SetEnvironmentVariable("NHC_POWRPROF_STORE", Path.Combine(Path.GetTempPath(), "nhc-tests-powrprof-" + Environment.UserName));
			SettingsStore.Load(Path.Combine(Path.GetTempPath(), "nhc-tests-settings.xml"), 0);
		}

		[Fact]
		public void PowerPlanManagerWritesProcessorStatesAndReadsThemBack()
		{
			UsePlanStore();
			PowerPlanManager.RegisterPowerNotifications(IntPtr.Zero);
			Assert.True(PowerPlanManager.PolicyAvailable);
			byte min = (byte)(10 + DateTime.Now.Second % 30), max = (byte)(min + 40);

			Assert.True(PowerPlanManager.WritePlanSetting(0, min));
			Assert.True(PowerPlanManager.WritePlanSetting(3, max));

			// A fresh enumeration reads the plan back from the system.
			PowerPlanManager.RegisterPowerNotifications(IntPtr.Zero);
			var plan = PowerPlanManager.PlanSettingsList[PowerPlanManager.CurrentPowerPlane];
			Assert.True(plan.Valid);
			Assert.Equal(min, plan.MinDynamicAc);
			Assert.Equal(max, plan.MaxDynamicDc);
		}

		[Fact]
		public void PowerPlanManagerRefusesAStateAbove100AndKeepsTheOldOne()
		{
			UsePlanStore();
			PowerPlanManager.RegisterPowerNotifications(IntPtr.Zero);
			byte before = PowerPlanManager.PlanSettingsList[PowerPlanManager.CurrentPowerPlane].MaxDynamicAc;

			Assert.False(PowerPlanManager.WritePlanSetting(1, 150));

			PowerPlanManager.RegisterPowerNotifications(IntPtr.Zero);
			Assert.Equal(before, PowerPlanManager.PlanSettingsList[PowerPlanManager.CurrentPowerPlane].MaxDynamicAc);
		}
	}
}
