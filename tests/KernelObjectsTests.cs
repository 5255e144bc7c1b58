using System.Diagnostics;
using System.IO;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	public class KernelObjectsTests
	{
		// Takes the named mutex as Form1.Main does and waits; with a second argument it only answers whether it made it.
		const string Holder = @"
using System;
using System.Threading;
using Notebook_Hardware_Control;
static class Holder
{
	static int Main(string[] args)
	{
		bool createdNew = false;
		AlertHelper.CreateMutex(args[0], ref createdNew);
		if (args.Length > 1)
			return createdNew ? 1 : 0;
		Console.WriteLine(createdNew);
		Thread.Sleep(Timeout.Infinite);
		return 0;
	}
}";

		[Fact]
		public void NamedMutexOfAKilledProcessIsGone()
		{
			string name = "Tests.Holder." + Process.GetCurrentProcess().Id;
			string exe = ServicesTests.CompileInBin("holder.exe", Holder, typeof(AlertHelper).Assembly.Location);
			var holder = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" " + name) { UseShellExecute = false, RedirectStandardOutput = true });
			try
			{
				Assert.Equal("True", holder.StandardOutput.ReadLine());
				Assert.Equal(0, NhcmsgTests.RunMono("holder.exe", name, "probe"));
				// The programs end with Process.Kill on themselves: their handles close as on Windows.
				holder.Kill();
				Assert.True(holder.WaitForExit(10000));
				Assert.Equal(1, NhcmsgTests.RunMono("holder.exe", name, "probe"));
			}
			finally
			{
				if (!holder.HasExited)
					holder.Kill();
				File.Delete(exe);
				File.Delete(exe + ".config");
			}
		}
	}
}
