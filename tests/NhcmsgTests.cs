using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
	// A window in this process that records the registered messages it receives.
	class MessageWindow : Form
	{
		public readonly List<Message> Received = new List<Message>();
		public readonly ManualResetEvent Ready = new ManualResetEvent(false);

		protected override void WndProc(ref Message m)
		{
			if (m.Msg >= 0xC000)
				lock (Received)
					Received.Add(m);
			base.WndProc(ref m);
		}

		public static MessageWindow Open()
		{
			MessageWindow window = null;
			var ready = new ManualResetEvent(false);
			var thread = new Thread(() =>
			{
				window = new MessageWindow { Text = "receiver", ShowInTaskbar = false };
				window.Load += (s, e) => ready.Set();
				Application.Run(window);
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			ready.WaitOne(10000);
			return window;
		}

		public Message? WaitFor(int msg, int milliseconds)
		{
			var watch = Stopwatch.StartNew();
			while (watch.ElapsedMilliseconds < milliseconds)
			{
				lock (Received)
					foreach (Message m in Received)
						if (m.Msg == msg)
							return m;
				Thread.Sleep(50);
			}
			return null;
		}

		public void CloseWindow() => Invoke((Action)Close);
	}

	public class NhcmsgTests
	{
		[DllImport("user32.dll")]
		static extern uint RegisterWindowMessage(string name);

		internal static string Bin => Path.GetDirectoryName(typeof(NhcmsgTests).Assembly.Location);

		internal static int RunMono(string exe, params string[] args)
		{
			var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + string.Join(" ", args)) { UseShellExecute = false };
			using (var process = Process.Start(info))
			{
				process.WaitForExit(30000);
				return process.ExitCode;
			}
		}

		[Fact]
		public void SwitchesReachAWindowInAnotherProcess()
		{
			uint id = RegisterWindowMessage("NotebookHardwareControl_WindowsMessage");
			Assert.True(id >= 0xC000);
			var window = MessageWindow.Open();
			try
			{
				Assert.Equal(0, RunMono("nhcmsg.exe", "-co"));
				Message? m = window.WaitFor((int)id, 10000);
				Assert.True(m.HasValue, "no message arrived");
				Assert.Equal(0x10000, m.Value.WParam.ToInt64());
				Assert.Equal(3, m.Value.LParam.ToInt64());
			}
			finally { window.CloseWindow(); }
		}

		[Fact]
		public void ProfileChangeWritesTheNameAndPostsTheMessage()
		{
			uint id = RegisterWindowMessage("NotebookHardwareControl_WindowsMessage");
			var window = MessageWindow.Open();
			try
			{
				Assert.Equal(0, RunMono("nhcmsg.exe", "-pc", "\"Some profile\""));
				Message? m = window.WaitFor((int)id, 10000);
				Assert.True(m.HasValue, "no message arrived");
				Assert.Equal(0x20000, m.Value.WParam.ToInt64());
				Assert.Equal(1, m.Value.LParam.ToInt64());
				using (var key = Registry.CurrentUser.OpenSubKey("Software\\telrevo\\GARVETRA"))
					Assert.Equal("Some profile", key.GetValue(null));
			}
			finally { window.CloseWindow(); }
		}
	}
}
