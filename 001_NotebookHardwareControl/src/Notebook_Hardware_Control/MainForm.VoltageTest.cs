/*
 * Runs a stability test for each checked core row. For a core whose selected voltage or multiplier
 * differs from its current state, the chosen pair is placed temporarily in state slot 0 and an
 * external check process is launched. A modal progress dialog then counts down on a 250 ms timer.
 * The test ends either when the countdown runs out or when the process exits, and the exit code
 * chooses the error shown. StartTest then saves every core not flagged in coreTestFailed,
 * re-initializes and may warn about multipliers missing from the controller's code table.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using Literals;

namespace Notebook_Hardware_Control
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Exit codes compared in OnCpuCheckExited; any other code from the process is reported as
		/// a calculation error.
		/// </summary>
		private const int WrongArgumentExitCode = 43690;
		private const int LibraryMissingExitCode = 56797;

		/// <summary>
		/// Failure flags are cleared first so a failure from an earlier run cannot stop saving now.
		/// Rows run in order 0 to 7, each blocking in its own modal dialog. Only a successful core
		/// 0 also calls SetControlsEnabled(true).
		/// </summary>
		private void StartTest(object sender, EventArgs e)
		{
			for (int i = 0; i < coreTestFailed.Length; i++)
			{
				coreTestFailed[i] = 0;
			}
			// With applyingAll false, ConfigureCoreAndStart skips rows whose values already match
			// the current state, and SetupProgressDialog uses the ط timeout.
			applyingAll = false;
			if (Core0Enabled.CheckState == CheckState.Checked)
			{
				// SelectedIndex is passed as a byte index; ConfigureCoreAndStart adds
				// MinMultiplier to turn it into a multiplier.
				ConfigureCoreAndStart(0, (byte)Core0Voltage.SelectedIndex, (byte)Core0Multiplier.SelectedIndex);
				if (coreTestFailed[0] == 0)
				{
					CpuControl.StateEnabled[0] = true;
					SetRowDisabledColor(0);
					SetControlsEnabled(true);
				}
			}
			if (Core1Enabled.CheckState == CheckState.Checked)
			{
				ConfigureCoreAndStart(1, (byte)Core1Voltage.SelectedIndex, (byte)Core1Multiplier.SelectedIndex);
				if (coreTestFailed[1] == 0)
				{
					CpuControl.StateEnabled[1] = true;
					SetRowDisabledColor(1);
				}
			}
			if (Core2Enabled.CheckState == CheckState.Checked)
			{
				ConfigureCoreAndStart(2, (byte)Core2Voltage.SelectedIndex, (byte)Core2Multiplier.SelectedIndex);
				if (coreTestFailed[2] == 0)
				{
					CpuControl.StateEnabled[2] = true;
					SetRowDisabledColor(2);
				}
			}
			if (Core3Enabled.CheckState == CheckState.Checked)
			{
				ConfigureCoreAndStart(3, (byte)Core3Voltage.SelectedIndex, (byte)Core3Multiplier.SelectedIndex);
				if (coreTestFailed[3] == 0)
				{
					CpuControl.StateEnabled[3] = true;
					SetRowDisabledColor(3);
				}
			}
			if (Core4Enabled.CheckState == CheckState.Checked)
			{
				ConfigureCoreAndStart(4, (byte)Core4Voltage.SelectedIndex, (byte)Core4Multiplier.SelectedIndex);
				if (coreTestFailed[4] == 0)
				{
					CpuControl.StateEnabled[4] = true;
					SetRowDisabledColor(4);
				}
			}
			if (Core5Enabled.CheckState == CheckState.Checked)
			{
				ConfigureCoreAndStart(5, (byte)Core5Voltage.SelectedIndex, (byte)Core5Multiplier.SelectedIndex);
				if (coreTestFailed[5] == 0)
				{
					CpuControl.StateEnabled[5] = true;
					SetRowDisabledColor(5);
				}
			}
			if (Core6Enabled.CheckState == CheckState.Checked)
			{
				ConfigureCoreAndStart(6, (byte)Core6Voltage.SelectedIndex, (byte)Core6Multiplier.SelectedIndex);
				if (coreTestFailed[6] == 0)
				{
					CpuControl.StateEnabled[6] = true;
					SetRowDisabledColor(6);
				}
			}
			if (Core7Enabled.CheckState == CheckState.Checked)
			{
				ConfigureCoreAndStart(7, (byte)Core7Voltage.SelectedIndex, (byte)Core7Multiplier.SelectedIndex);
				if (coreTestFailed[7] == 0)
				{
					CpuControl.StateEnabled[7] = true;
					SetRowDisabledColor(7);
				}
			}
			// A core is saved whenever its flag is still 0, including unchecked or unchanged rows;
			// only cores flagged by OnCpuCheckExited are skipped.
			for (int core = 0; core < 8; core++)
			{
				if (coreTestFailed[core] == 0)
				{
					SaveRowValues(core);
					SaveVoltageSetting(core);
				}
			}
			InitializeOnStartup();
			ShowMultiplierWarning();
		}

		/// <summary>
		/// Does nothing unless PowerPolicy.Succeeded. Collects each enabled core's multiplier that
		/// is not in CodeTable; a value shared by two cores is listed twice. With CodeTable {6, 8,
		/// 10} and enabled cores at 7 and 8, the balloon lists "6, 8, 10" and then "7".
		/// </summary>
		private void ShowMultiplierWarning()
		{
			if (!PowerPolicy.Succeeded)
			{
				return;
			}
			int unusedCount = 0;
			// Eight slots are enough because at most one entry is added per core.
			byte[] unusedMultipliers = new byte[8];
			for (int core = 0; core < 8; core++)
			{
				if (!CpuControl.StateEnabled[core])
				{
					continue;
				}
				bool found = false;
				for (int i = 0; i < CpuPowerController.CodeTable.Length; i++)
				{
					if (CpuControl.StateValues[core] == CpuPowerController.CodeTable[i])
					{
						found = true;
					}
				}
				if (!found)
				{
					unusedMultipliers[unusedCount] = CpuControl.StateValues[core];
					unusedCount++;
				}
			}
			if (unusedCount == 0)
			{
				return;
			}
			// Reads CodeTable[0] unconditionally, so the table must hold at least one entry here.
			string usedList = CpuPowerController.CodeTable[0].ToString();
			for (int i = 1; i < CpuPowerController.CodeTable.Length; i++)
			{
				usedList = string.Concat(usedList, ", ", CpuPowerController.CodeTable[i]);
			}
			string unusedList = string.Concat("\n\nNot used multiplier by custom dynamic switching: ", unusedMultipliers[0].ToString());
			for (int i = 1; i < unusedCount; i++)
			{
				unusedList = string.Concat(unusedList, ", ", unusedMultipliers[i].ToString());
			}
			AlertHelper.ShowBalloonTip(ApplyButton, 2, "WARNING!", string.Concat("Custom dynamic switching and probably also the system dynamic switching only set the multiplier: ", usedList, unusedList), ن, 8);
		}

		/// <summary>
		/// Example: index 3 with MinMultiplier 6 gives multiplier 9. Slot 0's values and the
		/// CustomMultiplier flag are saved, replaced for the test and restored at the end, even if
		/// the process failed to start. ApplyPerformanceState is then called.
		/// </summary>
		private void ConfigureCoreAndStart(int core, byte voltage, byte multiplier)
		{
			multiplier = (byte)(multiplier + CpuControl.MinMultiplier);
			if (CpuControl.StateLevels[core] == voltage && CpuControl.StateValues[core] == multiplier && !applyingAll)
			{
				return;
			}
			testedCore = core;
			bool savedFlag = CpuControl.CustomMultiplier;
			byte savedValue = CpuControl.StateValues[0];
			byte savedLevel = CpuControl.StateLevels[0];
			// The test always runs through slot 0, whichever core is being tested; testedCore
			// records which core a failure belongs to.
			CpuControl.CustomMultiplier = true;
			CpuControl.StateValues[0] = multiplier;
			CpuControl.StateLevels[0] = voltage;
			voltageTestDialog = new VoltageTestDialog();
			voltageTestDialog.Closing += new CancelEventHandler(OnProgressDialogClosing);
			voltageTestDialog.ApplyTestMode(applyingAll);
			// Cleared before the process starts so OnCpuCheckExited will report an exit that
			// happens while the dialog is open.
			ۈ = false;
			cpuCheckProcess = new Process();
			bool startFailed = false;
			try
			{
				// Raises Exited on the form's UI thread, so the handler can touch the dialog and
				// form controls.
				cpuCheckProcess.SynchronizingObject = this;
				cpuCheckProcess.Exited += new EventHandler(OnCpuCheckExited);
				cpuCheckProcess.EnableRaisingEvents = true;
				cpuCheckProcess.StartInfo.FileName = string.Concat(AppDirectory, string.Intern(StringUnpacker.Unpack("", 283885170)));
				// The arguments include this application's process id.
				cpuCheckProcess.StartInfo.Arguments = string.Concat(string.Intern(StringUnpacker.Unpack("", 1923028385)), CurrentProcess.Id.ToString(), string.Intern(StringUnpacker.Unpack("", 1442187617)));
				cpuCheckProcess.StartInfo.UseShellExecute = false;
				cpuCheckProcess.Start();
			}
			catch
			{
				MessageBox.Show("ERROR! -> Can't start the process cpucheck.exe!", string.Intern(StringUnpacker.Unpack("", 2079511073)), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
				// No dialog is shown in this case and the core is not flagged as failed.
				startFailed = true;
			}
			if (!startFailed)
			{
				progressTimer = new System.Windows.Forms.Timer(components);
				progressTimer.Interval = 250;
				progressTimer.Tick += new EventHandler(OnProgressTick);
				SetupProgressDialog();
				progressTimer.Enabled = true;
				// Blocks until the dialog closes; timer ticks and the Exited handler run while it
				// is open.
				voltageTestDialog.ShowDialog();
				ۈ = true;
				progressTimer.Tick -= new EventHandler(OnProgressTick);
				progressTimer.Enabled = false;
				try
				{
					// Unhooked before Kill so that ending the process here does not run
					// OnCpuCheckExited. Both calls swallow exceptions, such as Kill on a process
					// that has already exited.
					cpuCheckProcess.Exited -= new EventHandler(OnCpuCheckExited);
				}
				catch
				{
				}
				try
				{
					cpuCheckProcess.Kill();
				}
				catch
				{
				}
				progressTimer.Dispose();
				progressTimer = null;
			}
			voltageTestDialog.Closing -= new CancelEventHandler(OnProgressDialogClosing);
			voltageTestDialog.Dispose();
			voltageTestDialog = null;
			cpuCheckProcess.Dispose();
			cpuCheckProcess = null;
			CpuControl.CustomMultiplier = savedFlag;
			CpuControl.StateValues[0] = savedValue;
			CpuControl.StateLevels[0] = savedLevel;
			ApplyPerformanceState();
		}

		/// <summary>
		/// The dialog labels start with the main form's current values. The tick rate is 1000 / 250
		/// = 4, so the total tick count ۊ is 4 times the timeout; a 30-second ط would give 120
		/// ticks.
		/// </summary>
		private void SetupProgressDialog()
		{
			voltageTestDialog.CpuMultiplierValueLabel.Text = MultiplierLabel.Text;
			voltageTestDialog.CpuVoltageValueLabel.Text = VoltageLabel.Text;
			voltageTestDialog.CpuLoadValueLabel.Text = StatusLabel2.Text;
			ۉ = 1000 / progressTimer.Interval;
			ۋ = 0;
			ی = 0;
			if (applyingAll)
			{
				ۊ = ۉ * ظ;
				secondsLeft = ظ;
				voltageTestDialog.TimeOutValueLabel.Text = string.Concat(new object[] { 15, "min ", 0, "sec  (", ۑ, ")" });
				return;
			}
			ۊ = ۉ * ط;
			secondsLeft = ط;
			voltageTestDialog.TimeOutValueLabel.Text = string.Concat(ط, " seconds");
		}

		/// <summary>
		/// The timer is stopped while a tick runs, so Application.DoEvents cannot re-enter this
		/// handler. Every 4 ticks, one second is subtracted and the labels are refreshed; 75
		/// seconds left shows as "1min 15sec" in the long mode.
		/// </summary>
		private void OnProgressTick(object sender, EventArgs e)
		{
			progressTimer.Enabled = false;
			if (ۋ < ۊ)
			{
				ۋ++;
				ی++;
				Application.DoEvents();
				// A hidden ControlBox means OnCpuCheckExited is showing a message. The counters
				// jump to the end, and the next block drops secondsLeft to 0.
				if (!voltageTestDialog.ControlBox)
				{
					ی = ۉ;
					secondsLeft = 1;
					ۋ = ۊ;
				}
				if (ی >= ۉ)
				{
					ی = 0;
					secondsLeft--;
					if (applyingAll)
					{
						voltageTestDialog.TimeOutValueLabel.Text = string.Concat(new object[] { secondsLeft / 60, "min ", secondsLeft % 60, "sec  (", ۑ, ")" });
					}
					else
					{
						voltageTestDialog.TimeOutValueLabel.Text = string.Concat(secondsLeft, " seconds");
					}
					voltageTestDialog.CpuMultiplierValueLabel.Text = MultiplierLabel.Text;
					voltageTestDialog.CpuVoltageValueLabel.Text = VoltageLabel.Text;
					voltageTestDialog.CpuLoadValueLabel.Text = StatusLabel2.Text;
				}
				progressTimer.Enabled = true;
				return;
			}
			// When the countdown is over, the dialog closes only if its ControlBox is visible.
			// Otherwise the timer is restarted to try again on the next tick.
			ۏ = false;
			Application.DoEvents();
			if (voltageTestDialog.ControlBox)
			{
				ۈ = true;
				voltageTestDialog.Close();
			}
			else
			{
				progressTimer.Enabled = true;
			}
		}

		/// <summary>
		/// Set whenever the dialog closes, including when the user closes it early, so a later
		/// process exit shows no message.
		/// </summary>
		private void OnProgressDialogClosing(object sender, CancelEventArgs e)
		{
			ۈ = true;
		}

		/// <summary>
		/// Unhooks itself so it runs at most once per process. DoEvents lets pending closing events
		/// set ۈ before it is checked. The ControlBox is hidden while the message box is open,
		/// which keeps OnProgressTick from closing the dialog underneath it. All exceptions are
		/// swallowed.
		/// </summary>
		private void OnCpuCheckExited(object sender, EventArgs e)
		{
			try
			{
				cpuCheckProcess.Exited -= new EventHandler(OnCpuCheckExited);
				int exitCode = cpuCheckProcess.ExitCode;
				if (exitCode == WrongArgumentExitCode)
				{
					Application.DoEvents();
					if (!ۈ)
					{
						voltageTestDialog.ControlBox = false;
						MessageBox.Show("ERROR! -> wrong argument!", string.Intern(StringUnpacker.Unpack("", 805000355)), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
						voltageTestDialog.ControlBox = true;
						ۈ = true;
						voltageTestDialog.Close();
					}
				}
				else if (exitCode == LibraryMissingExitCode)
				{
					Application.DoEvents();
					if (!ۈ)
					{
						voltageTestDialog.ControlBox = false;
						MessageBox.Show("ERROR! -> cpucheck.dll / cpuburn.dll not found!", string.Intern(StringUnpacker.Unpack("", 321685382)), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
						voltageTestDialog.ControlBox = true;
						ۈ = true;
						voltageTestDialog.Close();
					}
				}
				else
				{
					Application.DoEvents();
					if (!ۈ)
					{
						voltageTestDialog.ControlBox = false;
						// Only this branch flags the core, which makes StartTest skip marking it
						// enabled and skip saving it.
						coreTestFailed[testedCore] = 1;
						MessageBox.Show("ERROR! -> The CPU made calculation errors!\n\n!!!  THE CPU IS NOT STABLE WITH THIS VOLTAGE  !!!", string.Intern(StringUnpacker.Unpack("", 1835453275)), MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
						voltageTestDialog.ControlBox = true;
						ۈ = true;
						voltageTestDialog.Close();
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Each row's changed and updated handlers only recolor that row through SetRowActiveColor.
		/// </summary>
		private void OnCore0Changed(object sender, EventArgs e)
		{
			SetRowActiveColor(0);
		}

		private void OnCore0Updated(object sender, EventArgs e)
		{
			SetRowActiveColor(0);
		}

		private void OnCore1Changed(object sender, EventArgs e)
		{
			SetRowActiveColor(1);
		}

		private void OnCore1Updated(object sender, EventArgs e)
		{
			SetRowActiveColor(1);
		}

		private void OnCore2Changed(object sender, EventArgs e)
		{
			SetRowActiveColor(2);
		}

		private void OnCore2Updated(object sender, EventArgs e)
		{
			SetRowActiveColor(2);
		}

		private void OnCore3Changed(object sender, EventArgs e)
		{
			SetRowActiveColor(3);
		}

		private void OnCore3Updated(object sender, EventArgs e)
		{
			SetRowActiveColor(3);
		}

		private void OnCore4Changed(object sender, EventArgs e)
		{
			SetRowActiveColor(4);
		}

		private void OnCore4Updated(object sender, EventArgs e)
		{
			SetRowActiveColor(4);
		}

		private void OnCore5Changed(object sender, EventArgs e)
		{
			SetRowActiveColor(5);
		}

		private void OnCore5Updated(object sender, EventArgs e)
		{
			SetRowActiveColor(5);
		}

		private void OnCore6Changed(object sender, EventArgs e)
		{
			SetRowActiveColor(6);
		}

		private void OnCore6Updated(object sender, EventArgs e)
		{
			SetRowActiveColor(6);
		}

		private void OnCore7Changed(object sender, EventArgs e)
		{
			SetRowActiveColor(7);
		}

		private void OnCore7Updated(object sender, EventArgs e)
		{
			SetRowActiveColor(7);
		}
	}
}
