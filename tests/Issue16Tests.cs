using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	// Issue 16: a machine of the device stand-in in a file of these tests, a bare main window
	// (Ӗ.Instance, never constructed), the main window's resources, and a settings file of their own.
	public class Issue16Machine : IDisposable
	{
		readonly string state = Path.Combine(Path.GetTempPath(), "nhc_issue16_" + System.Diagnostics.Process.GetCurrentProcess().Id);
		readonly string previous = Environment.GetEnvironmentVariable("NHC_DEVICE_STATE");
		readonly string previousDirectory = Ӗ.AppDirectory;
		public readonly string AppPath;

		public Issue16Machine()
		{
			File.Delete(state);
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", state);
			Interop.Initialize();
			CpuMachine.PutBareMainWindow();
			Ӗ.ResourceType = typeof(Ӗ);
			// Main's AppDirectory is the program's path (its separator emptied), and the licence
			// file's name is emptied: the licence file is this path itself.
			AppPath = state + "_app";
			Ӗ.AppDirectory = AppPath;
			SettingsStore.Load(state + "_settings.xml", 0);
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("NHC_DEVICE_STATE", previous);
			Ӗ.AppDirectory = previousDirectory;
			foreach (string file in new[] { state, AppPath, state + "_settings.xml" })
				File.Delete(file);
		}
	}

	public class Issue16Tests : IClassFixture<Issue16Machine>
	{
		readonly Issue16Machine machine;

		public Issue16Tests(Issue16Machine machine)
		{
			this.machine = machine;
		}

		// WMI throws on Mono and this host has no SMBIOS tables: the memory is this machine's.
		[Fact]
		public void HardwareInfoGivesThisMachinesMemory()
		{
			new HardwareInfo();
			ulong kb = ulong.Parse(File.ReadLines("/proc/meminfo").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
			Assert.Equal(HardwareInfo.FormatSize(kb * 1024), HardwareInfo.OperatingSystemInfo.TotalMemory);
			Assert.Equal(1, HardwareInfo.DiskCount);
		}

		[Fact]
		public void ReportsListEveryGroupWithTheMemory()
		{
			using (var reports = new Access_Reports())
			{
				string text = reports.Controls.OfType<TextBox>().Single().Text;
				Assert.Contains("[ProcessorInfo]", text);
				Assert.Contains("[Disk 0]", text);
				Assert.Contains("TotalMemory".PadRight(28) + HardwareInfo.OperatingSystemInfo.TotalMemory, text);
			}
		}

		// Fills the registration form, presses OK and gives back the message box's text.
		static string Register(string name, string serial)
		{
			string shown = null;
			using (var form = new RegistrationForm())
			{
				var timer = new System.Windows.Forms.Timer { Interval = 100 };
				timer.Tick += (s, e) =>
				{
					var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
					if (box != null)
					{
						timer.Stop();
						shown = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
						box.Close();
						form.Close();
					}
					else if (shown == null)
					{
						shown = "";
						var boxes = form.Controls.OfType<TextBox>().ToList();
						boxes.Single(b => b.Name == "textBox_name").Text = name;
						boxes.Single(b => b.Name == "textBox_serial").Text = serial;
						var ok = form.Controls.OfType<Button>().Single(b => b.Name == "btnOK");
						form.BeginInvoke((Action)(() => ok.PerformClick()));
					}
				};
				timer.Start();
				form.ShowDialog();
				timer.Dispose();
			}
			return shown;
		}

		[Fact]
		public void WrongSerialIsRefusedAndNoLicenceIsWritten()
		{
			File.Delete(machine.AppPath);
			Assert.Equal("The serial number is not valid.", Register("Alice Example", "0123456789AB-0123456789AB-0123456789AB-0123456789AB"));
			Assert.Equal("The name is too short (minimum 5 character)", Register("Al", "0123456789AB-0123456789AB-0123456789AB-0123456789AB"));
			Assert.False(File.Exists(machine.AppPath));
		}

		// Unregistered: a licence file that does not check out is deleted, nothing is registered and
		// the start's licence worker (and the kill loop behind it) is not started.
		[Fact]
		public void UnregisteredStartDeletesABadLicenceAndStartsNoWorker()
		{
			File.WriteAllBytes(machine.AppPath, new byte[400]);
			LicenseManager.LoadLicense(ref RegistrationForm.SavedName, ref RegistrationForm.SavedCompany, ref RegistrationForm.SavedSerial, ref RegistrationForm.StatusCode, ref RegistrationForm.SavedKey);
			Assert.False(File.Exists(machine.AppPath));
			Assert.Equal(0, RegistrationForm.StatusCode);

			Ӗ main = Ӗ.Instance;
			typeof(Ӗ).GetMethod("InitializeAndStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(main, null);
			Assert.False((bool)typeof(Ӗ).GetField("workerStarted", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main));
			Assert.Null(typeof(Ӗ).GetField("workerThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main));
		}

		[Fact]
		public void AboutOpensAndTheUpdateCheckReadsTheVersionText()
		{
			using (var about = new AboutForm())
			{
				about.Show();
				Assert.Equal("check for updates", about.Controls.OfType<Button>().Single(b => b.Name == "button_checkupdates").Text);
			}

			// The version text of a server on this machine (test data).
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var server = new Thread(() =>
			{
				using (var client = listener.AcceptTcpClient())
				{
					var stream = client.GetStream();
					stream.Read(new byte[4096], 0, 4096);
					byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 9\r\n\r\n2.0.0.1\r\n");
					stream.Write(reply, 0, reply.Length);
				}
			});
			server.Start();
			Assert.Equal("2.0.0.1", AlertHelper.GetVersion("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/garvetra_ver.txt", 5));
			server.Join();
			listener.Stop();

			// The check as the About button runs it: the code's URL is emptied, so no version is read;
			// it ends without a throw on Mono (the working-set calls).
			Assert.Equal("", AlertHelper.GetVersion("", 30));
			Ӗ main = Ӗ.Instance;
			typeof(Ӗ).GetField("ٹ", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(main, true);
			main.CheckForUpdate();
			Assert.False((bool)typeof(Ӗ).GetField("ٸ", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main));
		}

		// The ATI card of the device stand-in: found on the PCI bus, its clocks read from the PLL, a
		// clock override entered in ClockDialog set in the card and reported back by atipdlxx.dll.
		[Fact]
		public void AtiClockOverrideIsSetInTheCard()
		{
			DeviceConfigurator.ConfigureDevice();
			Assert.Equal(GraphicsAdapter.VendorKind.Ati, GraphicsAdapter.Vendor);
			Assert.Equal(0x71C5, AtiClockControl.State.DeviceId);
			AtiClockControl.Initialize();
			Assert.Equal(47025u, AtiClockControl.State.DefaultXClk);
			Assert.Equal(38925u, AtiClockControl.State.DefaultMClk);

			// as the main window's settings load sets them (ATI.cs), from an empty settings file
			AtiClockControl.Targets.Clock01XClk = AtiClockControl.State.DefaultXClk;
			AtiClockControl.Targets.Clock01MClk = AtiClockControl.State.DefaultMClk;
			using (var dialog = new ClockDialog(1))
			{
				dialog.Show();
				dialog.Controls.OfType<NumericUpDown>().First().Value = 500m;
				dialog.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
			}
			Assert.Equal(50000u, AtiClockControl.Targets.Clock01XClk);
			Assert.Equal("50000", SettingsStore.GetString("ATI", "Clock01XCLK", ""));

			AtiClockControl.Targets.OverrideActive = true;
			AtiClockControl.Targets.UseClock01 = true;
			BatteryMonitor.NeedsRefresh = true;
			AtiClockControl.ApplyFanPolicy(true);
			Assert.True(ClockControl.AtiPowerPlay.ReadClockInfo());
			// the feedback divider is whole: 500 MHz becomes 499.50 MHz
			Assert.Equal(49950u, ClockControl.Clocks.EngineClock);
			Assert.Equal(38925u, ClockControl.Clocks.MemoryClock);
		}

		[Fact]
		public void AtiPowerPlayAndPerformanceStatesAreKept()
		{
			bool on = false;
			byte states = 0;
			Assert.True(ClockControl.AtiPowerPlay.ReadPowerCaps(ref states));
			Assert.Equal(3, states);
			Assert.True(ClockControl.AtiPowerPlay.SetPowerPlay(false, ref on));
			Assert.True(ClockControl.AtiPowerPlay.ReadPowerPlay(ref on));
			Assert.False(on);
			Assert.True(ClockControl.AtiPowerPlay.SetPowerPlay(true, ref on));
			Assert.True(on);
			Assert.True(ClockControl.AtiPowerPlay.SetPerformanceStates(2, 0, 1));
			int ac = -1, dc = -1, low = -1;
			Assert.True(ClockControl.AtiPowerPlay.ReadPerformanceStates(ref ac, ref dc, ref low));
			Assert.Equal((2, 0, 1), (ac, dc, low));
		}

		// nvcpl.dll's own levels, as the NVIDIA driver holds them: battery, AC
		[System.Runtime.InteropServices.DllImport("nvcpl.dll")]
		static extern bool nvGetPwrMzrLevel(ref uint battery, ref uint ac);

		[Fact]
		public void PowerMizerLevelsFollowTheTargets()
		{
			PowerModeController.targetBatteryLevel = PowerModeController.PowerLevel.LevelTwo;
			PowerModeController.targetAcLevel = PowerModeController.PowerLevel.LevelOne;
			PowerModeController.autoApply = true;
			PowerModeController.SyncLevels();
			Assert.Equal(PowerModeController.PowerLevel.LevelTwo, PowerModeController.batteryLevel);
			Assert.Equal(PowerModeController.PowerLevel.LevelOne, PowerModeController.acLevel);
			uint battery = 0, ac = 0;
			Assert.True(nvGetPwrMzrLevel(ref battery, ref ac));
			Assert.Equal((2u, 1u), (battery, ac));
		}
	}
}
