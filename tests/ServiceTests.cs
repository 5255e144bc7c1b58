extern alias nhcservice;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Notebook_Hardware_Control;
using Xunit;
using Server = nhcservice::Notebook_Hardware_Control.HardwareIpcServer;

namespace Tests
{
	public class ServiceTests
	{
		[DllImport("user32.dll")]
		static extern IntPtr FindWindow(string className, string title);

		[DllImport("user32.dll")]
		static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);

		[DllImport("user32.dll")]
		static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

		static int[] ObjectsOf(int pid)
		{
			// The kernel32 stand-in keeps unnamed objects in unlinked POSIX shared memory named after the process.
			var names = Regex.Matches(File.ReadAllText("/proc/" + pid + "/maps"), "/dev/shm/nhc-anon-" + pid + "-(\\d+)");
			return names.Cast<Match>().Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToArray();
		}

		static Process StartService(string state, string lockFile)
		{
			var info = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/mono-service.exe -l:" + lockFile + " \"" + Path.Combine(NhcmsgTests.Bin, "nhcservice.exe") + "\"") { UseShellExecute = false };
			info.EnvironmentVariables["NHC_DEVICE_STATE"] = state;
			return Process.Start(info);
		}

		[Fact]
		public void ServiceRunsOnceUnderMonoServiceWithItsIpcObjectsUntilStopped()
		{
			string state = Path.GetTempFileName(), lockFile = state + ".lock";
			File.Delete(state);
			var service = StartService(state, lockFile);
			Process second = null;
			try
			{
				var watch = Stopwatch.StartNew();
				while (ObjectsOf(service.Id).Length < 4 && watch.ElapsedMilliseconds < 30000 && !service.HasExited)
					Thread.Sleep(200);
				// Three semaphores and the shared memory; HardwareSubsystem.Ӱ opened the driver's device on the stand-in machine.
				Assert.Equal(4, ObjectsOf(service.Id).Length);
				Assert.True(File.Exists(state));
				// ServiceChannel opens the objects under the same emptied names, which name nothing, as on Windows.
				Assert.Equal(0u, Interop.Kernel32.OpenSemaphore(0x00100002, false, Literals.StringUnpacker.Unpack("", 1365961014)));
				Assert.Equal(123, Marshal.GetLastWin32Error());
				Assert.False(service.HasExited);

				// A second copy under another lock file shows the service's "already running" box; OK ends it.
				second = StartService(state, lockFile + "2");
				IntPtr box = IntPtr.Zero;
				watch.Restart();
				while ((box = FindWindow(null, "Notebook Hardware Control Service")) == IntPtr.Zero && watch.ElapsedMilliseconds < 60000 && !second.HasExited)
					Thread.Sleep(200);
				Assert.NotEqual(IntPtr.Zero, box);
				PostMessage(FindWindowEx(box, IntPtr.Zero, null, null), 0x10, IntPtr.Zero, IntPtr.Zero); // WM_CLOSE
				Assert.True(second.WaitForExit(15000), "the second copy did not end");
				Assert.False(service.HasExited);
				Process.Start("kill", "-TERM " + service.Id).WaitForExit();
				Assert.True(service.WaitForExit(15000), "the service did not stop");
			}
			finally
			{
				if (!service.HasExited)
					service.Kill();
				if (second != null && !second.HasExited)
					second.Kill();
				File.Delete(state);
				File.Delete(lockFile);
				File.Delete(lockFile + "2");
			}
		}

		[Fact]
		public void DiskRequestsUseTheSharedBuffersOfTheProgram()
		{
			IntPtr memory = Marshal.AllocHGlobal(3136);
			try
			{
				Marshal.Copy(new byte[3136], 0, memory, 3136);
				byte[] name = Encoding.Unicode.GetBytes(@"\\.\PhysicalDrive0" + "\0");
				Marshal.Copy(name, 0, memory, name.Length);
				Marshal.WriteInt32(memory, 3088, unchecked((int)0xC0000000));
				Marshal.WriteInt32(memory, 3092, 3);
				Marshal.WriteInt32(memory, 3100, 3);
				Marshal.WriteInt32(memory, 3104, 0);
				Assert.True(Server.CarryOut(memory, 512));
				int handle = Marshal.ReadInt32(memory, 3084);
				Assert.NotEqual(-1, handle);

				// SMART IDENTIFY as DiskPowerControl sends it: the command in its send buffer (1), the data to its receive buffer (2).
				byte[] command = new byte[32];
				command[0] = 0x00; command[1] = 0x02;
				command[10] = 0xEC;
				Marshal.Copy(command, 0, memory + 1024, 32);
				Marshal.WriteInt32(memory, 3088, handle);
				Marshal.WriteInt32(memory, 3092, 0x7C088);
				Marshal.WriteInt32(memory, 3096, 1);
				Marshal.WriteInt32(memory, 3100, 32);
				Marshal.WriteInt32(memory, 3104, 2);
				Marshal.WriteInt32(memory, 3108, 528);
				Assert.True(Server.CarryOut(memory, 514));
				Assert.Equal(1, Marshal.ReadInt32(memory, 3084));
				Assert.Equal(528, Marshal.ReadInt32(memory, 3112));
				byte[] model = new byte[40];
				Marshal.Copy(memory + 2048 + 16 + 54, model, 0, 40);
				Assert.NotEqual(new byte[40], model);

				Marshal.WriteInt32(memory, 3088, handle);
				Assert.True(Server.CarryOut(memory, 513));
				Assert.Equal(1, Marshal.ReadInt32(memory, 3084));
				Assert.False(Server.CarryOut(memory, 0)); // not a request: its result stays pending
			}
			finally
			{
				Marshal.FreeHGlobal(memory);
			}
		}
	}
}
