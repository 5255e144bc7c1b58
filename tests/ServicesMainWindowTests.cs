using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	// ServiceLauncher and AlertService use the main window (its names and tray icons).
	public class ServicesMainWindowTests
	{
		static bool ServiceProcessRuns()
		{
			foreach (string dir in Directory.GetDirectories("/proc"))
			{
				try
				{
					string cmdline = File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\0', ' ');
					if (cmdline.Contains("mono-service.exe") && cmdline.Contains(MainForm.ix))
						return true;
				}
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
			}
			return false;
		}

		[Fact]
		public void EnsureServiceStartedRunsTheInstalledServiceUnderMonoService()
		{
			Assert.True(File.Exists(Path.Combine(NhcmsgTests.Bin, MainForm.ix)), MainForm.ix + " is not built");
			ServiceLauncher.StopAndDeleteService();
			Assert.False(ServiceLauncher.EnsureServiceStarted());
			Assert.True(new ServiceLauncher().EnsureServiceExecutable());
			try
			{
				Assert.True(ServiceLauncher.EnsureServiceStarted());
				Assert.True(AlertHelper.IsRunning(MainForm.iw));
				Assert.True(ServiceProcessRuns());
			}
			finally
			{
				ServiceLauncher.StopAndDeleteService();
			}
			Assert.False(AlertHelper.IsRunning(MainForm.iw));
			Assert.False(ServiceProcessRuns());
		}

		[Fact]
		public void BalloonShowsOnTheFirstShownTrayIcon()
		{
			// A bare main window (its constructor starts the whole program) with its first status icon.
			var form = CpuMachine.PutBareMainWindow();
			NotifyIcon icon = form.FirstStatusIcon = new NotifyIcon();
			icon.Icon = SystemIcons.Information;
			icon.Visible = true;
			bool shown = false;
			icon.BalloonTipShown += (s, e) => shown = true;
			try
			{
				AlertService.Configure(5);
				AlertService.ShowBalloon("Notebook Hardware Control", "New Version", Notebook_Hardware_Control.Interop.ShellMethods.BalloonIcon.Info, uint.MaxValue);
				var watch = Stopwatch.StartNew();
				while (!shown && watch.ElapsedMilliseconds < 5000)
				{
					Application.DoEvents();
					Thread.Sleep(20);
				}
				Assert.True(shown);
			}
			finally
			{
				icon.Visible = false;
			}
		}
	}
}
