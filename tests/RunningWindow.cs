using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Notebook_Hardware_Control;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Tests.RunningWindowLast", "tests")]

namespace Tests
{
	// garvetra's main window as its Main makes it (the settings file loaded, then the window built as
	// MainForm.Instance and run on a thread of its own), on a machine of its own: the tests of the "running
	// window" collection go through its controls.
	public sealed class RunningWindow : IDisposable
	{
		public readonly string Device = Path.Combine(Path.GetTempPath(), "nhc_running_window");
		public readonly string Settings = Path.Combine(Path.GetTempPath(), "nhc_running_window.xml");
		public readonly string PowerPlans = Path.Combine(Path.GetTempPath(), "nhc_running_window.powrprof");
		public MainForm Window;
		static readonly FieldInfo instance = typeof(MainForm).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);

		public RunningWindow()
		{
			File.Delete(Device);
			File.Delete(PowerPlans);
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", Device);
			Environment.SetEnvironmentVariable("NHC_POWRPROF_STORE", PowerPlans);
			var ready = new ManualResetEvent(false);
			var thread = new Thread(() =>
			{
				MainForm.LoadSettingsFile(Settings);
				instance.SetValue(null, null);
				Window = MainForm.Instance;
				// in the tray, as after a start: the window hides itself at its first activation
				Window.Activated += (s, e) => Window.BeginInvoke((Action)(() => ready.Set()));
				Window.Load += (s, e) => Window.BeginInvoke((Action)Window.Activate);
				Application.Run(Window);
			});
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
			Assert.True(ready.WaitOne(60000), "the main window did not start (a window manager activates it)");
			for (int i = 0; i < 100 && Do(w => w.Visible || Get<bool>("ٽ")); i++)
				Thread.Sleep(100);
		}

		// Runs on the window's thread, with the window as MainForm.Instance again (other tests put bare ones in)
		// and the machine and power plans of this window.
		public T Do<T>(Func<MainForm, T> action)
		{
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", Device);
			Environment.SetEnvironmentVariable("NHC_POWRPROF_STORE", PowerPlans);
			instance.SetValue(null, Window);
			return (T)Window.Invoke(action, Window);
		}

		public void Do(Action<MainForm> action) => Do<object>(w => { action(w); return null; });

		// Sets key=value on the window's machine. The stand-in reads its file at every request and
		// writes it through a rename: the new file comes in by a rename too, again when a write of
		// the running program came between.
		public void Machine(string key, string value)
		{
			while (!File.ReadLines(Device).Contains(key + "=" + value))
			{
				// in its place: the SMART attributes come in the file's order
				var lines = File.ReadAllLines(Device).Select(l => l.StartsWith(key + "=") ? key + "=" + value : l).ToList();
				if (!lines.Contains(key + "=" + value))
					lines.Add(key + "=" + value);
				File.WriteAllLines(Device + ".new", lines);
				File.Replace(Device + ".new", Device, null);
				Thread.Sleep(50);
			}
		}

		public string Machine(string key) => File.ReadAllLines(Device).First(l => l.StartsWith(key + "=")).Substring(key.Length + 1);

		// A control or other member of the window, by its field name.
		public T Get<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static).GetValue(Window);

		public void Dispose()
		{
			Do(w =>
			{
				w.DelayTimer.Enabled = false;
				foreach (var icon in new[] { w.BatteryTrayIcon, w.SecondStatusIcon, w.ThirdStatusIcon, w.FirstStatusIcon, w.ChargeTrayIcon, w.DischargeTrayIcon })
					if (icon != null)
						icon.Visible = false;
				w.Hide();
				// its message loop ends without the program's handler of its end (ApplicationExit), which
				// would end the process as Exit does: a loop that stays keeps the unload of the tests' domain waiting
				Application.ApplicationExit -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), w, "OnApplicationExit");
				Application.ExitThread();
			});
			File.Delete(Device);
			File.Delete(PowerPlans);
		}
	}

	[CollectionDefinition("running window")]
	public class RunningWindowCollection : ICollectionFixture<RunningWindow> { }

	// The running window's tests go last: the whole program, once built in this process, keeps its
	// statics and its window messages.
	public class RunningWindowLast : ITestCollectionOrderer
	{
		public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
			collections.OrderBy(c => c.DisplayName == "running window" ? 1 : 0).ToList();
	}
}
