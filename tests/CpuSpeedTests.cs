using System;
using System.Drawing;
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
	// The machine of the CPU jobs: the device stand-in's Core 2 Duo, the power schemes and
	// plans and the settings, each in a file of these tests.
	public class CpuSpeedMachine : IDisposable
	{
		readonly string prefix = Path.Combine(Path.GetTempPath(), "nhc_cpu_speed_" + System.Diagnostics.Process.GetCurrentProcess().Id);
		readonly string previousDevice = Environment.GetEnvironmentVariable("NHC_DEVICE_STATE");
		readonly string previousStore = Environment.GetEnvironmentVariable("NHC_POWRPROF_STORE");
		public readonly CpuControl Cpu;

		public CpuSpeedMachine()
		{
			Dispose(false);
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", prefix + "_device");
			Environment.SetEnvironmentVariable("NHC_POWRPROF_STORE", prefix + "_powrprof");
			SettingsStore.Load(prefix + "_settings.xml", 0);
			Interop.Initialize();
			// CpuControl's voltage control takes MainForm.Instance: a bare window, as in CpuTests.
			CpuMachine.PutBareMainWindow();
			Cpu = new CpuControl();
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

	public class CpuSpeedTests : IClassFixture<CpuSpeedMachine>
	{
		readonly CpuControl Cpu;

		public CpuSpeedTests(CpuSpeedMachine machine)
		{
			Cpu = machine.Cpu;
			BatteryMonitor.OnAcPower = true;
		}

		static NativePowerApi.ProcessorPowerPolicy ActiveScheme()
		{
			uint active = 0;
			var policy = new NativePowerApi.ProcessorPowerPolicy();
			Assert.True(NativePowerApi.GetActivePwrScheme(ref active));
			Assert.True(NativePowerApi.ReadProcessorPwrScheme(active, ref policy));
			return policy;
		}

		// XP path: the AC and DC speed of a preset go into the active power scheme's processor policy.
		[Fact]
		public void SpeedPresetIsWrittenToTheActivePowerScheme()
		{
			MainForm.IsAdmin = true;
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

		// With dynamic switching the multiplier follows the load.
		[Fact]
		public void DynamicSwitchingFollowsTheLoad()
		{
			var window = (MainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(MainForm));
			window.CpuMonitor = Cpu;
			MethodInfo apply = typeof(MainForm).GetMethod("ApplyPerformanceState", BindingFlags.NonPublic | BindingFlags.Instance);
			PowerPolicy.AcPolicyValue = 3;
			// The monitor that CpuLoadMonitor.GetInstance takes here (its single instance is left to PlatformTests).
			MainForm.ٷ = new CpuLoadByNtQuery(ref MainForm.IsLocked);
			MainForm.ٷ.getCpuLoad();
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
			CpuControl.ReadState();
			Assert.Equal(CpuControl.MaxMultiplier, CpuControl.CurrentMultiplier);

			// No load measured (the monitor not valid) counts as idle.
			MainForm.IsLocked = false;
			apply.Invoke(window, null);
			CpuControl.ReadState();
			Assert.Equal(CpuControl.MinMultiplier, CpuControl.CurrentMultiplier);
			Assert.Equal(CpuControl.MinVoltage, CpuControl.CurrentVoltage);
		}

		// The overview's memory and uptime figures are this machine's.
		[Fact]
		public void OverviewMemoryAndUptimeAreThisMachines()
		{
			string[] meminfo = File.ReadAllLines("/proc/meminfo");
			Func<string, ulong> kb = name => ulong.Parse(meminfo.First(l => l.StartsWith(name + ":")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
			AlertHelper.UpdateMemoryStatus();
			Assert.Equal(kb("MemTotal"), AlertHelper.MemoryStatus.TotalPhysical);
			Assert.InRange(AlertHelper.MemoryStatus.AvailablePhysical, 1ul, AlertHelper.MemoryStatus.TotalPhysical);

			double up = double.Parse(File.ReadAllText("/proc/uptime").Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
			string[] parts = AlertHelper.UptimeText().Split(new[] { " days, ", ":" }, StringSplitOptions.None);
			double shown = int.Parse(parts[0]) * 86400 + int.Parse(parts[1]) * 3600 + int.Parse(parts[2]) * 60 + int.Parse(parts[3]);
			Assert.InRange(shown, up - 3, up + 3);
		}
	}

	// What a user's hand does on the running window: a click on a label or picture (what its Click
	// handlers get), and a click that opens a modal dialog, which is then found on the screen.
	static class WindowInput
	{
		public static void Click(Control control) =>
			typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });

		// The dialog is used once it has the focus, when it is shown in full.
		public static T OpenDialog<T>(RunningWindow run, Control control) where T : Form
		{
			run.Do(w => w.BeginInvoke((Action)(() => Click(control))));
			return WaitFor<T>(f => f.ContainsFocus);
		}

		public static T WaitFor<T>(Func<T, bool> match) where T : Form
		{
			T found = null;
			Assert.True(SpinWait.SpinUntil(() => (found = Forms().OfType<T>().FirstOrDefault(f => f.Visible && match(f))) != null, 20000), typeof(T).Name + " did not show");
			return found;
		}

		// Closes the message boxes of the program (its error messages), as their OK does.
		public static void CloseMessageBoxes()
		{
			foreach (Form box in Forms().Where(f => f.GetType().Name == "MessageBoxForm"))
				box.Invoke((Action)box.Close);
		}

		public static void WaitClosed(Form form) =>
			Assert.True(SpinWait.SpinUntil(() => !Forms().Contains(form), 20000), form.GetType().Name + " did not close");

		// The list as it stands (read again when the window's thread changed it while it was read).
		static Form[] Forms()
		{
			while (true)
			{
				try
				{
					return Application.OpenForms.Cast<Form>().ToArray();
				}
				catch (InvalidOperationException)
				{
				}
			}
		}
	}

	// The CPU jobs from garvetra's running window, on its Vista path (OsDetector takes
	// Mono as Vista).
	[Collection("running window")]
	public class CpuSpeedWindowTests
	{
		readonly RunningWindow run;
		readonly ComboBox selector;

		public CpuSpeedWindowTests(RunningWindow run)
		{
			this.run = run;
			selector = run.Get<ComboBox>("modeCombo");
		}

		// The active plan's minimum and maximum processor state of the power source in use, as the
		// program reads them back from the power plans.
		int[] PlanStates(bool ac) => run.Do(w =>
		{
			PowerPlanManager.TryApplyPlan();
			var plan = PowerPlanManager.PlanSettingsList[PowerPlanManager.CurrentPowerPlane];
			return ac ? new[] { (int)plan.MinDynamicAc, (int)plan.MaxDynamicAc, (int)plan.AcValue, (int)plan.AcDefault }
				: new[] { (int)plan.MinDynamicDc, (int)plan.MaxDynamicDc, (int)plan.DcValue, (int)plan.DcDefault };
		});

		// Clicks a label of the CPU Speed tab; its selector opens over it, 4 pixels up and left.
		void OpenSelector(MainForm w, Label label)
		{
			w.ShowMainWindow();
			run.Get<TabControl>("MainTabs").SelectedIndex = 1;
			WindowInput.Click(label);
			Assert.Equal(label.PointToScreen(new Point(-4, -4)), selector.PointToScreen(Point.Empty));
		}

		// The mode label of the power source in use opens the selector, and a
		// preset sets the plan's minimum and maximum processor state (saved under ProcessorPolicy);
		// Default from the tray menu (the one CPU speed item the licence check leaves) sets the
		// plan's defaults, and the popup shows while the logos are not hidden.
		[Fact]
		public void SpeedPresetSetsThePlansProcessorStates()
		{
			bool ac = run.Do(w => BatteryMonitor.OnAcPower);
			Label mode = run.Get<Label>(ac ? "acModeLabel" : "dcModeLabel");
			bool hideLogos = TrayIconOptions.hideLogos;
			try
			{
				run.Do(w =>
				{
					// the preset as a start has it: the poll stores the states of any plan in use as the preset
					// (the plan list test's second plan, when a poll came while it was active)
					foreach (string preset in new[] { "LastMinStateBatOptAC", "LastMinStateBatOptDC" })
						typeof(PowerPlanManager).GetField(preset, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, (byte)5);
					OpenSelector(w, mode);
					selector.SelectedIndex = 1;
				});
				Assert.Equal("Battery optimized", mode.Text);
				Assert.Equal(new[] { 5, 50 }, PlanStates(ac).Take(2));
				Assert.Equal(50, run.Do(w => SettingsStore.GetByte("ProcessorPolicy", ac ? "LastMaxStateBatOptAC" : "LastMaxStateBatOptDC", 0)));

				TrayIconOptions.hideLogos = false;
				run.Do(w => run.Get<ToolStripMenuItem>("ramMenuItem").PerformClick());
				int[] states = PlanStates(ac);
				Assert.Equal(states.Skip(2), states.Take(2));
				Assert.Equal("Dynamic switching", mode.Text);
				WindowInput.WaitFor<AlphaOverlayForm>(f => true);
				Assert.True(SpinWait.SpinUntil(() => Interlocked.Read(ref BatteryOverlayController.SharedState.WorkerActive) == 0, 10000));
			}
			finally
			{
				TrayIconOptions.hideLogos = hideLogos;
			}
		}

		// A plan chosen in the plan list becomes the active plan and is saved; its processor
		// states show.
		[Fact]
		public void PowerPlanListSetsTheActivePlan()
		{
			ComboBox plans = run.Get<ComboBox>("powerPlanCombo");
			try
			{
				run.Do(w => plans.SelectedIndex = 1);
				Assert.Equal(1, run.Do(w =>
				{
					PowerPlanManager.TryApplyPlan();
					return PowerPlanManager.CurrentPowerPlane;
				}));
				Assert.Equal(1, run.Do(w => SettingsStore.GetInt("ProcessorPolicy", "CurrentPowerPlane", -1)));
				Assert.Equal(PlanStates(true)[1] + "%", run.Get<Label>("acMaxStateLabel").Text);
			}
			finally
			{
				run.Do(w => plans.SelectedIndex = 0);
			}
		}

		// The clock modulation label of the power source in use opens its selector; 50 % is
		// saved, and the poll writes it to MSR 0x19A, which halves the effective clock.
		[Fact]
		public void ClockModulationOfThePowerSourceSlowsTheClock()
		{
			bool ac = run.Do(w => BatteryMonitor.OnAcPower);
			// LoadClockModulation shows the AC setting in AcThrottleLabel and the DC one in DcThrottleLabel.
			Label label = run.Get<Label>(ac ? "AcThrottleLabel" : "DcThrottleLabel");
			try
			{
				run.Do(w =>
				{
					OpenSelector(w, label);
					selector.SelectedIndex = 4;
				});
				Assert.Equal("50%", label.Text);
				Assert.Equal(4, run.Do(w => SettingsStore.GetByte("ProcessorPolicy", ac ? "ClockModulationAC" : "ClockModulationDC", 0)));
				Assert.True(SpinWait.SpinUntil(() => run.Do(w =>
				{
					CpuControl.ReadState();
					return CpuControl.CurrentClock == CpuControl.MultiplierClock / 2;
				}), 10000));
			}
			finally
			{
				run.Do(w =>
				{
					OpenSelector(w, label);
					selector.SelectedIndex = 0;
				});
			}
		}

		// Apply of a ticked row starts the stability test under the progress dialog, and the
		// poll holds the row's voltage and multiplier (MSR 0x199, read back from 0x198) while it
		// runs. The test program's name is emptied: AppDirectory plus it is the mono binary (as Main
		// computes it), which ends at once on the process id it is given, so the program reports
		// calculation errors and the row is not saved.
		[Fact]
		public void VoltageTestHoldsTheStateUnderTest()
		{
			string directory = MainForm.AppDirectory;
			TabControl tabs = run.Get<TabControl>("MainTabs");
			try
			{
				run.Do(w =>
				{
					typeof(MainForm).GetMethod("GetAppLocation", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
					w.ShowMainWindow();
					tabs.SelectedIndex = 2;
					w.Core0Enabled.Checked = true;
					w.Core0Voltage.SelectedIndex = 3;
					w.Core0Multiplier.SelectedIndex = 1;
					w.BeginInvoke((Action)run.Get<Button>("ApplyButton").PerformClick);
				});
				VoltageTestDialog progress = WindowInput.WaitFor<VoltageTestDialog>(f => true);
				Form box = WindowInput.WaitFor<Form>(f => f.GetType().Name == "MessageBoxForm");
				Assert.True(SpinWait.SpinUntil(() => run.Do(w =>
				{
					CpuControl.ReadState();
					return CpuControl.CurrentMultiplier == CpuControl.MinMultiplier + 1 && CpuControl.CurrentVoltage == 3;
				}), 5000));
				// The user's click on OK, then the mouse on the main window: Mono ends a modal loop that
				// was closed from within its wait at the next event of the display.
				Point ok = run.Do(w => { Button button = box.Controls.OfType<Button>().First(); return button.PointToScreen(new Point(button.Width / 2, button.Height / 2)); });
				Point main = run.Do(w => w.PointToScreen(new Point(w.ClientSize.Width / 2, w.ClientSize.Height / 2)));
				StartTests.Tool("xdotool", "mousemove --sync " + ok.X + " " + ok.Y + " click 1");
				Assert.True(SpinWait.SpinUntil(() =>
				{
					StartTests.Tool("xdotool", "mousemove --sync " + main.X + " " + main.Y + " mousemove_relative --sync 1 1");
					return run.Do(w => !Application.OpenForms.Cast<Form>().Contains(progress));
				}, 20000), "VoltageTestDialog did not close");
				Assert.False(CpuControl.StateEnabled[0]);
				Assert.Equal("", run.Do(w => SettingsStore.GetString("CPUVoltage", "Multiplier0", "")));
			}
			finally
			{
				WindowInput.CloseMessageBoxes();
				StartTests.Tool("xdotool", "mousemove 1279 1023"); // the hand off the windows again
				MainForm.AppDirectory = directory;
				// leaving the tab unticks the row that did not pass
				run.Do(w => tabs.SelectedIndex = 0);
			}
		}
	}
}
