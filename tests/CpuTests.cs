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

		public CpuMachine()
		{
			File.Delete(state);
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", state);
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
		}

		[Fact]
		public void CpuIdGivesTheCore2()
		{
			SystemInfo.Read();
			Assert.Equal(1u, SystemInfo.HardwareInfo.VendorId);
			Assert.Equal(6u, SystemInfo.HardwareInfo.Family);
			Assert.Equal(15u, SystemInfo.HardwareInfo.Model);
			Assert.Equal(2, SystemInfo.HardwareInfo.Cores);
			Assert.True(SystemInfo.HardwareInfo.Eist);
			Assert.Contains("T7200", SystemInfo.HardwareInfo.BrandString);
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
