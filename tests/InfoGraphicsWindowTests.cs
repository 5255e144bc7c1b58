using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Notebook_Hardware_Control;
using Xunit;

namespace Tests
{
	// Hardware information, licence, about/update/reports/help and graphics, each
	// from its control in garvetra's running window. The graphics tests need the vendors' DLLs where
	// the code looks for them (test.sh puts them there, README).
	[Collection("running window")]
	public class InfoGraphicsWindowTests
	{
		readonly RunningWindow run;

		public InfoGraphicsWindowTests(RunningWindow run)
		{
			this.run = run;
		}

		// Opens a modal dialog on the window's thread; step gets the forms then open (but the window)
		// every 100 ms, on that thread, until it returns true.
		void Modal(Action<MainForm> open, Func<Form[], bool> step)
		{
			run.Do(w =>
			{
				var timer = new System.Windows.Forms.Timer { Interval = 100 };
				timer.Tick += (s, e) =>
				{
					if (step(Application.OpenForms.Cast<Form>().Where(f => f != w && f.Visible).ToArray()))
						timer.Stop();
				};
				timer.Start();
				open(w);
				timer.Dispose();
			});
		}

		// Clicks a button of the Info tab as a user does, on the shown window; back to the tray after.
		void ClickOnInfoTab(MainForm w, string button)
		{
			w.ShowMainWindow();
			try
			{
				run.Get<TabControl>("MainTabs").SelectedTab = run.Get<TabPage>("qr");
				run.Get<Button>(button).PerformClick();
			}
			finally
			{
				w.HideMainWindow();
			}
		}

		static void Raise(Control control, string handler) =>
			control.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });

		// WMI throws on Mono and this host has no SMBIOS tables: the overview shows this machine's
		// processors and memory.
		[Fact]
		public void OverviewShowsThisMachinesCoresAndMemory()
		{
			ulong kb = ulong.Parse(File.ReadLines("/proc/meminfo").First().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1]);
			string text = run.Do(w => run.Get<Label>("systemInfoLabel").Text);
			Assert.Contains(Environment.ProcessorCount + " CPU core", text);
			Assert.EndsWith(HardwareInfo.FormatSize(kb * 1024) + " RAM", text);
		}

		// The Info tab's buttons open About and the reports; its icons and the tray's Help hand the
		// support page and the help file to the desktop (none here: the code's catch goes on).
		[Fact]
		public void InfoTabOpensAboutReportsAndHelp()
		{
			string about = null, report = null;
			Modal(w => ClickOnInfoTab(w, "firstDialogButton"), forms =>
			{
				AboutForm form = forms.OfType<AboutForm>().SingleOrDefault();
				about = form?.Controls.OfType<Button>().Single(b => b.Name == "button_checkupdates").Text;
				form?.Close();
				return form != null;
			});
			Assert.Equal("check for updates", about);
			Modal(w => ClickOnInfoTab(w, "secondDialogButton"), forms =>
			{
				Access_Reports form = forms.OfType<Access_Reports>().SingleOrDefault();
				report = form?.Controls.OfType<TextBox>().Single().Text;
				form?.Close();
				return form != null;
			});
			Assert.Contains("[ProcessorInfo]", report);
			Assert.Contains("[Disk 0]", report);
			Assert.Contains("TotalMemory".PadRight(28) + HardwareInfo.OperatingSystemInfo.TotalMemory, report);
			run.Do(w =>
			{
				WindowInput.Click(run.Get<PictureBox>("HelpIcon"));
				run.Get<ToolStripMenuItem>("aboutMenuItem").PerformClick();
			});
		}

		// The tray's Registration opens RegistrationForm, which refuses a wrong serial with its own
		// message; the licence check stays failed and its worker (and kill loop) unstarted.
		[Fact]
		public void RegistrationRefusesAWrongSerial()
		{
			string shown = null;
			Modal(w => run.Get<ToolStripMenuItem>("cpuMenuItem").PerformClick(), forms =>
			{
				Form box = forms.FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
				RegistrationForm form = forms.OfType<RegistrationForm>().SingleOrDefault();
				if (box != null)
				{
					shown = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
					box.Close();
					form.Close();
				}
				else if (form != null && shown == null)
				{
					shown = "";
					form.Controls.OfType<TextBox>().Single(b => b.Name == "textBox_name").Text = "Alice Example";
					form.Controls.OfType<TextBox>().Single(b => b.Name == "textBox_serial").Text = "0123456789AB-0123456789AB-0123456789AB-0123456789AB";
					form.BeginInvoke((Action)form.Controls.OfType<Button>().Single(b => b.Name == "btnOK").PerformClick);
				}
				return box != null;
			});
			Assert.Equal("The serial number is not valid.", shown);
			Assert.Equal(0, RegistrationForm.StatusCode);
			Assert.False(run.Get<bool>("workerStarted"));
		}

		// A licence file that does not check out is deleted at the start.
		[Fact]
		public void UnregisteredStartDeletesABadLicence()
		{
			string path = Path.Combine(Path.GetTempPath(), "nhc_bad_licence");
			run.Do(w =>
			{
				string directory = MainForm.AppDirectory;
				// the licence file's name is emptied: the file is AppDirectory itself
				MainForm.AppDirectory = path;
				File.WriteAllBytes(path, new byte[400]);
				LicenseManager.LoadLicense(ref RegistrationForm.SavedName, ref RegistrationForm.SavedCompany, ref RegistrationForm.SavedSerial, ref RegistrationForm.StatusCode, ref RegistrationForm.SavedKey);
				MainForm.AppDirectory = directory;
			});
			Assert.False(File.Exists(path));
			Assert.Equal(0, RegistrationForm.StatusCode);
		}

		// About's "check for updates": the code's URL is emptied, so no version is read, and the
		// balloon says so (after the start's own check, which waits 30 s).
		[Fact]
		public void AboutChecksForUpdatesWithABalloon()
		{
			for (var watch = Stopwatch.StartNew(); run.Get<bool>("updateCheckRunning") && watch.Elapsed.TotalSeconds < 60;)
				Thread.Sleep(500);
			Modal(w => ClickOnInfoTab(w, "firstDialogButton"), forms =>
			{
				AboutForm form = forms.OfType<AboutForm>().SingleOrDefault();
				form?.Controls.OfType<Button>().Single(b => b.Name == "button_checkupdates").PerformClick();
				form?.Close();
				return form != null;
			});
			string balloon = null;
			for (var watch = Stopwatch.StartNew(); balloon == null && watch.Elapsed.TotalSeconds < 30; Thread.Sleep(200))
				balloon = run.Do(w =>
				{
					// shown by this thread's message loop, as on the screen
					Form shown = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "BalloonWindow" && !f.InvokeRequired);
					shown?.Close();
					return shown?.Text;
				});
			Assert.Equal("\nFor news and program updates, visit the web page at: http://www.notebook-tools.example", balloon);
		}

		// PowerPlay of the ATI card (atipdlxx.dll) on the Graphics tab: the AC power-saving level and
		// PowerPlay itself, as the stand-in keeps them; the OEM bridge's ATI flag is set.
		[Fact]
		public void AtiPowerPlayFollowsTheGraphicsTab()
		{
			bool on = false;
			int ac = -1, dc = -1, low = -1;
			run.Do(w =>
			{
				Assert.True(run.Get<CheckBox>("powerplayEnableCheck").Enabled);
				Assert.True(OemBridge.AtiGraphics);
				TrackBar online = run.Get<TrackBar>("onlineTrack");
				online.Value = 1;
				Raise(online, "OnScroll");
				Assert.Equal("Balanced", run.Get<Label>("onlineValueLabel").Text);
				run.Get<CheckBox>("powerplayCheck").Checked = false;
			});
			Assert.True(ClockControl.AtiPowerPlay.ReadPowerPlay(ref on));
			Assert.False(on);
			run.Do(w => run.Get<CheckBox>("powerplayCheck").Checked = true);
			Assert.True(ClockControl.AtiPowerPlay.ReadPowerPlay(ref on));
			Assert.True(on);
			Assert.True(ClockControl.AtiPowerPlay.ReadPerformanceStates(ref ac, ref dc, ref low));
			Assert.Equal(1, ac);
		}

		// With PowerPlay off, the clock of the power source in use entered in ClockDialog is set in
		// the card by the poll, as the card's clock reports show.
		[Fact]
		public void AtiClockOverrideIsSetInTheCard()
		{
			run.Do(w => run.Get<CheckBox>("powerplayCheck").Checked = false);
			string label = BatteryMonitor.OnAcPower ? "clock01FrequencyLabel" : "clock02FrequencyLabel";
			Modal(w => WindowInput.Click(run.Get<Label>(label)), forms =>
			{
				ClockDialog dialog = forms.OfType<ClockDialog>().SingleOrDefault();
				if (dialog != null)
				{
					ProfilesMonitoringWindowTests.Field<NumericUpDown>(dialog, "engineClock").Value = 400m;
					ProfilesMonitoringWindowTests.Field<Button>(dialog, "okButton").PerformClick();
				}
				return dialog != null;
			});
			Assert.StartsWith("400.00 MHz / ", run.Do(w => run.Get<Label>(label).Text));
			// the feedback divider is whole: 400 MHz becomes 398.25 MHz
			for (var watch = Stopwatch.StartNew(); ClockControl.AtiPowerPlay.ReadClockInfo() && ClockControl.Clocks.EngineClock != 39825 && watch.Elapsed.TotalSeconds < 20;)
				Thread.Sleep(200);
			Assert.Equal(39825u, ClockControl.Clocks.EngineClock);
			run.Do(w => run.Get<CheckBox>("powerplayCheck").Checked = true);
		}

		// nvcpl.dll's own levels, as the NVIDIA driver holds them: battery, AC
		[System.Runtime.InteropServices.DllImport("nvcpl.dll")]
		static extern bool nvGetPwrMzrLevel(ref uint battery, ref uint ac);

		// The window's machine with an NVIDIA card: the start's NVIDIA branch (LoadAllSettings) loads
		// PowerMizer's controls, and the DC track sets the driver's level.
		[Fact]
		public void PowerMizerLevelFollowsTheGraphicsTab()
		{
			uint battery = 0, ac = 0;
			string[] levels = run.Do(w =>
			{
				try
				{
					run.Machine("pci.1.0.0.0", "042810DE");
					DeviceConfigurator.ConfigureDevice();
					Assert.True(PowerModeController.TryReadLevels());
					typeof(MainForm).GetMethod("LoadPowerMizerSettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w, null);
					TrackBar dc = run.Get<TrackBar>("dcModeTrack");
					dc.Value = 2;
					Raise(dc, "OnScroll");
					Assert.True(nvGetPwrMzrLevel(ref battery, ref ac));
					return new[] { run.Get<Label>("dcModeValueLabel").Text, ac.ToString() };
				}
				finally
				{
					run.Machine("pci.1.0.0.0", "71C51002");
					DeviceConfigurator.ConfigureDevice();
				}
			});
			Assert.Equal(new[] { "Balanced", "2" }, levels);
			Assert.Equal(GraphicsAdapter.VendorKind.Ati, GraphicsAdapter.Vendor);
		}
	}
}
