/*
 * Runs the main form's lifecycle: startup, hiding and showing the window, closing, custom window
 * messages, power events and process exit. On load the form either shows at once, when
 * hasInvalidArgs is set, or turns fully transparent and hides itself on its first activation.
 * HideMainWindow and ShowMainWindow share the ٽ guard and flip ConfirmDialogs, which
 * OnToggleWindow reads to choose a direction. WndProc turns a registered message's WParam/LParam
 * codes into actions and sets پ on WM_QUERYENDSESSION, which is what lets OnMainFormClosing allow
 * the close. Every exit path goes through ReleaseResources and ends in KillProcess, and suspend
 * and resume pause and restart the same two timers.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
namespace Notebook_Hardware_Control
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Stores the window handle and the base Size in ٻ, which ShowMainWindow restores later.
        /// With hasInvalidArgs set, the window appears at once and OnFirstActivated is never
        /// hooked. Otherwise the opacity is saved in ټ and set to 0, so the form is not seen before
        /// its first activation hides it.
        /// </summary>
        void OnMainFormLoad(object sender, EventArgs e)
        {
            WindowHandle = this.Handle;

            ٻ = base.Size;
            // A cast to Bitmap gives null for a null image and throws InvalidCastException for any
            // other image type.
            InitializeGraph( (Bitmap)GraphBox.BackgroundImage );

            // The startup monitoring state follows SensorGraphOverlay.ShowTaskbarIcon; WndProc
            // codes 0xA0000 and 0xA0001 can change it later.
            if (SensorGraphOverlay.ShowTaskbarIcon)
                StartMonitoring();
            else
                StopMonitoring();

            if (hasInvalidArgs)
            {
                ShowMainWindow();
                ReapplyWorkingSet();
                return;
            }

            ټ = Opacity;
            Opacity = 0;

            Activated += OnFirstActivated;
        }

        /// <summary>
        /// ٽ is checked on entry and held for the whole sequence, so a nested call from a message
        /// pumped by DoEvents returns without acting. ShowMainWindow uses the same flag, so neither
        /// can start while the other runs. The window is minimized and hidden twice with a pump
        /// between, once as FixedSingle and once as FixedToolWindow, and ends in FixedToolWindow
        /// style with Visible false.
        /// </summary>
        public void HideMainWindow()
        {
             if(ٽ)
                  return;
             ٽ  = true;

             // ConfirmDialogs false records the hidden state that OnToggleWindow checks.
             ConfirmDialogs = false;

            WindowState = FormWindowState.Minimized;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Hide();
            Application.DoEvents();

            WindowState = FormWindowState.Minimized;

            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Hide();
            Application.DoEvents();

            // The Exit menu item is enabled only while hidden; ShowMainWindow disables it again.
            ExitMenuItem.Enabled = true;

            ConfirmDialogs = false;

            WindowState = FormWindowState.Minimized;

            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ReapplyWorkingSet();
            Visible = false;
            Refresh();
            Application.DoEvents();

            ٽ= false;
        }

        /// <summary>
        /// A visible form is hidden before the close is decided, so the window disappears even when
        /// the close is cancelled. پ is set only in WndProc, on message 17.
        /// </summary>
        void OnMainFormClosing(object sender, CancelEventArgs e)
        {
            if(Visible)
            {
                HideMainWindow();
                ReapplyWorkingSet();
            }

            // Closing is only allowed while the session is ending.
            if(!پ)
                e.Cancel = true;
        }

        /// <summary>
        /// Unsubscribing first makes this run once. The transparent form is hidden, and only then
        /// is the opacity saved at load restored, so it stays unseen until ShowMainWindow.
        /// </summary>
        void OnFirstActivated(object sender, EventArgs e)
        {
            Activated -= OnFirstActivated;
            HideMainWindow();
            Opacity = ټ;
            ReapplyWorkingSet();
        }

        void OnExitClick(object sender, EventArgs e)
        {
            Shutdown();
        }

        /// <summary>
        /// Before showing, it refreshes what the window displays: the voltage display only when
        /// CpuControl.Family is nonzero, then CPU state, memory and power. AddSample runs and the
        /// size saved at load is restored. The form then goes through minimized and normal states
        /// with message pumps, and AlertHelper.ActivateWindow brings it forward before the final
        /// Visible and Refresh.
        /// </summary>
        public void ShowMainWindow()
        {
              if(ٽ)
                  return;
             ٽ  = true;

             ConfirmDialogs = true;

             if (CpuControl.Family != 0)
                  UpdateVoltageDisplay();

             CpuControl.ReadState();

             UpdateMemoryDisplay();
             RefreshPowerState();

             ExitMenuItem.Enabled = false;

             ConfirmDialogs = true;

             AddSample();
             Size = ٻ;
             WindowState = FormWindowState.Minimized;
             FormBorderStyle = FormBorderStyle.FixedSingle;

             Show();
            Application.DoEvents();

            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.FixedSingle;

             Show();
             Application.DoEvents();

             AlertHelper.ActivateWindow(this);

            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.FixedSingle;

             Visible = true;
             Refresh();
            Application.DoEvents();

          ٽ= false;
        }

        void OnTrayIconDoubleClick(object sender, EventArgs e)
        {
            ShowMainWindow();
        }

        /// <summary>
        /// ConfirmDialogs is true only after ShowMainWindow and false after HideMainWindow, so it
        /// picks the opposite of the current state.
        /// </summary>
        void OnToggleWindow(object sender, EventArgs e)
        {
            if (!ConfirmDialogs)
            {
                ShowMainWindow();
                return;
            }
            else
            {
                HideMainWindow();
                return;
            }
        }

        /// <summary>
        /// Reads both working-set limits and assigns the same values back, which re-applies them
        /// through the process object. Any exception is swallowed, so callers on any thread carry
        /// on.
        /// </summary>
        void ReapplyWorkingSet()
        {
            // Mono: MaxWorkingSet/MinWorkingSet throw (README); the update check calls this on its own thread
            try
            {
                IntPtr maxWorkingSet = CurrentProcess.MaxWorkingSet;
                IntPtr minWorkingSet = CurrentProcess.MinWorkingSet;
                CurrentProcess.MaxWorkingSet = maxWorkingSet;
                CurrentProcess.MinWorkingSet = minWorkingSet;
            }
            catch { }
        }

         /// <summary>
         /// The form's Text is the caption; ServiceNotification puts the box on the active desktop
         /// even while the form is hidden.
         /// </summary>
         public void ShowError(string s) // message box
        {
            MessageBox.Show(s,Text, MessageBoxButtons.OK, MessageBoxIcon.Error,
                                   MessageBoxDefaultButton.Button1,MessageBoxOptions.ServiceNotification);
        }

           /// <summary>
           /// Usable without a form instance; the caption comes from an unpacked literal, not from
           /// a form's Text.
           /// </summary>
           public  static void ShowStaticError(string s)
        {
            MessageBox.Show(s, string.Intern(global::Literals.StringUnpacker.Unpack("", 2072830010)), MessageBoxButtons.OK, MessageBoxIcon.Error,
                                MessageBoxDefaultButton.Button1,MessageBoxOptions.ServiceNotification);
        }

		/// <summary>
		/// Every message, handled or not, still reaches base.WndProc at the end. Any exception,
		/// from the handlers or from the base call, is swallowed, so a failing action never escapes
		/// the message loop. For the registered message, WParam selects a command group and LParam
		/// the action within it.
		/// </summary>
		protected override void WndProc(ref Message msg)
		{
	     	try
	     	{
		          if (msg.Msg == 17)  // WM_QUERYENDSESSION
		          {
		              پ = true;
		          }
		          else if (msg.Msg == (int)WindowMessages.MessageId)
		          {
		              // The cast goes through int so the high bit survives: a WParam holding
		              // -65536 becomes 0xFFFF0000 and matches the third group.
		              uint command = (uint)(int)msg.WParam;

		              if (command == 0x10000)
		              {
		                  switch ((int)msg.LParam)
		                  {
		                      case 0:
		                          Configuration.UpdatePowerStatus();
		                          if (BatteryMonitor.OnAcPower)
		                          {
		                              // Steps the AC speed selection through indices 0 to 3 and
		                              // wraps; index 3 becomes 4 and wraps to 0, and -1 (no
		                              // selection) becomes 0.
		                              int next = acSpeedCombo.SelectedIndex + 1;
		                              if (next >= 4)
		                                  next = 0;
		                              acSpeedCombo.SelectedIndex = next;
		                          }
		                          else
		                          {
		                              // Same four-step cycle for the battery selection, chosen
		                              // when BatteryMonitor.OnAcPower is false after the status
		                              // refresh.
		                              int next = dcSpeedCombo.SelectedIndex + 1;
		                              if (next >= 4)
		                                  next = 0;
		                              dcSpeedCombo.SelectedIndex = next;
		                          }
		                          break;

		                      // LParam 1 to 4 call the throttle handlers Level0, Level2, Level1
		                      // and Level3 in that order, with null sender and args.
		                      case 1:
		                          OnThrottleLevel0Click(null, null);
		                          break;

		                      case 2:
		                          OnThrottleLevel2Click(null, null);
		                          break;

		                      case 3:
		                          OnThrottleLevel1Click(null, null);
		                          break;

		                      case 4:
		                          OnThrottleLevel3Click(null, null);
		                          break;
		                  }
		              }
		              else if (command == 0x20000)
		              {
		                  switch ((int)msg.LParam)
		                  {
		                      case 0:
		                          // Selections are restored only when both combo boxes are
		                          // enabled; otherwise code 0 does nothing.
		                          if (PositionComboBox.Enabled && ModeComboBox.Enabled)
		                              RestoreSelections();
		                          break;

		                      case 1:
		                          CleanProfileRegistry();
		                          break;
		                  }
		              }
		              else if (command == 0xFFFF0000)
		              {
		                  switch ((int)msg.LParam)
		                  {
		                      // Code 0 exits through Shutdown, which kills the process, so no
		                      // further handling of this message takes place.
		                      case 0:
		                          Shutdown();
		                          break;

		                      case 1:
		                          ShowMainWindow();
		                          break;

		                      case 2:
		                          HideMainWindow();
		                          break;

		                      case 0xA0000:
		                          StartMonitoring();
		                          break;

		                      case 0xA0001:
		                          StopMonitoring();
		                          break;

		                      // Code 0xB0000 asks TaskbarBatteryOverlay to reposition its windows,
		                      // the same call made below for colour and theme changes.
		                      case 0xB0000:
		                          TaskbarBatteryOverlay.PositionWindows(true);
		                          break;
		                  }
		              }
		          }
		          else if (msg.Msg == 536)  // WM_POWERBROADCAST
		          {
		              // PBT_POWERSETTINGCHANGE
		              if ((int)msg.WParam == 32787 && PowerPlanManager.PolicyAvailable)
		                  RefreshIfChanged();
		          }
		          else if (TaskbarBatteryOverlay.IsSingleLayout)
		          {
		              // WM_DWMCOLORIZATIONCOLORCHANGED, WM_DWMCOMPOSITIONCHANGED, WM_THEMECHANGED
		              if (msg.Msg == 800 || msg.Msg == 798 || msg.Msg == 794)
		                  TaskbarBatteryOverlay.PositionWindows(true);
		          }

		          // Handled messages still get default processing here, including the system's own
		          // reply to WM_QUERYENDSESSION.
		          base.WndProc(ref msg);
			}catch{}
		}

        /// <summary>
        /// Tries the normal Shutdown. If it throws, it repeats the core steps directly, Interop
        /// shutdown, affinity restore and a guarded Dispose, and then kills the process anyway.
        /// </summary>
        void ForceExit()
        {
            try
            {
                Shutdown();
            }catch{
                Interop.Shutdown();
		  MsrAccess.RestoreAffinity();
                try{
                    base.Dispose();
                }catch{}

                KillProcess();
            }
        }

        /// <summary>
        /// ReleaseResources(true) also closes ServiceChannel. KillProcess then ends the process at
        /// once, so no code after this call runs.
        /// </summary>
        public void Shutdown()
        {
		  ReleaseResources(true);

            KillProcess();
        }

         public  static void KillProcess() // final exit
        {
            CurrentProcess.Kill();
        }

        /// <summary>
        /// Both timers stop first, so no periodic work runs while devices and settings are being
        /// reset. Each of the four tray icons is hidden and disposed in its own try, so a failure
        /// on one does not skip the rest. ServiceChannel is closed only when unloadDriver is true,
        /// and disposing the form comes last.
        /// </summary>
        public void ReleaseResources(bool unloadDriver)
        {
		  ProfileLoader.PollScheduler.PauseTimer();

            DelayTimer.Enabled = false;

            HideTrayIcon();

            ProfileLoader.ProcessDevices(true);

            CpuPowerController.ApplyPendingChange();
            ResetClockOverrides();
	  PowerPlanManager.RemovePowerNotification();

            try{ThirdStatusIcon.Visible=false; ThirdStatusIcon.Dispose(); ThirdStatusIcon=null;}catch{}
	     try{ChargeTrayIcon.Visible=false; ChargeTrayIcon.Dispose(); ChargeTrayIcon=null;}catch{}
		try{DischargeTrayIcon.Visible=false; DischargeTrayIcon.Dispose(); DischargeTrayIcon=null;}catch{}

            try{
                BatteryTrayIcon.Visible=false;
	                BatteryTrayIcon.Dispose();
                    BatteryTrayIcon=null;
            }catch{}

	Interop.Shutdown();
	MsrAccess.RestoreAffinity();

	if (unloadDriver)
	{
		ServiceChannel.Close();
	}

		try{base.Dispose();}
		catch{}
        }

        /// <summary>
        /// Application exit and session ending both take the same Shutdown path and so end the
        /// process.
        /// </summary>
        void OnApplicationExit(object sender, EventArgs e)
	   {
		   Shutdown();
	   }

        void OnSessionEnding(object sender, SessionEndingEventArgs e)  // OS make this event while turning off windows
       {
            Shutdown();
       }

        /// <summary>
        /// When removeService and IsConnected both hold, ReleaseResources(false) keeps
        /// ServiceChannel open through cleanup. This branch closes it itself after
        /// QuickBootClear(false), then starts the helper and stops and deletes the service before
        /// exiting. With releaseResources false no cleanup runs, but the mutex is still closed and
        /// the helper still started.
        /// </summary>
        public void ExitApplication(bool releaseResources, bool removeService)
        {
            if (releaseResources)
            {
                if (removeService && IsConnected)
                    ReleaseResources(false);
                else
                    ReleaseResources(true);
            }

	         try{InstanceMutex.Close();
	             InstanceMutex=null;
	             }catch{}

                   // Priority boosting is switched back on before exit; failures are ignored.
                   try{CurrentProcess.PriorityBoostEnabled=true;}catch{}

            if (removeService && IsConnected)
            {
                QuickBootClear(false);
                ServiceChannel.Close();

                LaunchGarvetraProcess();
                ServiceLauncher.StopAndDeleteService();

                KillProcess();
                return;
            }

	         LaunchGarvetraProcess();

	         KillProcess();
        }

        /// <summary>
        /// Starts an executable from AppDirectory, its name taken from an unpacked literal, without
        /// the shell. Start returning false and Start throwing each show an error box, and neither
        /// stops the caller from going on to kill the process.
        /// </summary>
        void LaunchGarvetraProcess()
        {
            try
            {
                bool  msg = (new System.Diagnostics.Process()
                {
                    StartInfo =
                    {
                        FileName= AppDirectory + string.Intern(global::Literals.StringUnpacker.Unpack("", 878290777)),
                        Arguments = "",
                        UseShellExecute = false
                    }
                }.Start());

	     if (!msg)
	        MessageBox.Show("ERROR! -> Can't start the process garvetra.exe",Text ,
                             MessageBoxButtons.OK, MessageBoxIcon.Error,
                             MessageBoxDefaultButton.Button1,MessageBoxOptions.ServiceNotification);
            }
            catch (Exception msg2)
            {
             MessageBox.Show(string.Intern(global::Literals.StringUnpacker.Unpack("", 1184087365))+msg2.Message,Text ,
                             MessageBoxButtons.OK, MessageBoxIcon.Error,
                             MessageBoxDefaultButton.Button1,MessageBoxOptions.ServiceNotification);
            }
        }

        /// <summary>
        /// StatusChange only refreshes power status and applies any change of source. Resume also
        /// runs RestoreAfterResume first, passes resuming as true, and sets the overlay countdown
        /// to 3. Suspend only pauses timers, and other modes are ignored.
        /// </summary>
        void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch(e.Mode)
            {
                case  PowerModes.StatusChange:

                     Configuration.UpdatePowerStatus();
                     ApplyPowerSourceChange(false);
                     break;

                case PowerModes.Resume:

                     Configuration.UpdatePowerStatus();
				 RestoreAfterResume();

                    ApplyPowerSourceChange(true);

 				   TaskbarBatteryOverlay.SetCountdown(3);
				   break;

                case PowerModes.Suspend:

                    PauseForSuspend();
                   break;
            }
        }

      /// <summary>
      /// Blocks the thread that raised the event for 5000 ms before resetting batteries. When
      /// PowerPolicy.Succeeded and CpuControl.Family is 0, the active AC or DC policy value 0, 1 or
      /// 2 is set to 3 and applied, then set back and applied again; for example AC value 1 applies
      /// 3 and then 1. A value outside 0 to 2 matches no case and is left as is. The timers stopped
      /// by PauseForSuspend restart at the end.
      /// </summary>
      void  RestoreAfterResume()
        {
            System.Threading.Thread.Sleep(5000);

		    Configuration.ResetAllBatteries();

		   if(PowerPolicy.Succeeded)
		   {
			   UpdateThrottleState(false);
			    if(CpuControl.Family == 0)
			    {
                       if (BatteryMonitor.OnAcPower)
                       {
                           switch(PowerPolicy.AcPolicyValue)
                           {
						          case 2:
                                    PowerPolicy.AcPolicyValue = 3;
						                 UpdateThrottleState(true);
						                 PowerPolicy.AcPolicyValue = 2;
						                 UpdateThrottleState(true);
						                 break;

                                case 1:
                                    PowerPolicy.AcPolicyValue = 3;
						                 UpdateThrottleState(true);
						                 PowerPolicy.AcPolicyValue = 1;
						                 UpdateThrottleState(true);
						                 break;

                                case 0:
                                    PowerPolicy.AcPolicyValue = 3;
						                 UpdateThrottleState(true);
						                 PowerPolicy.AcPolicyValue = 0;
						                 UpdateThrottleState(true);
						                 break;
                           }
                       }
                       else
                       {
                           switch(PowerPolicy.DcPolicyValue)
                           {
						          case 2:
                                    PowerPolicy.DcPolicyValue = 3;
						                 UpdateThrottleState(true);
						                 PowerPolicy.DcPolicyValue = 2;
						                 UpdateThrottleState(true);
						                 break;

                                case 1:
                                    PowerPolicy.DcPolicyValue = 3;
						                 UpdateThrottleState(true);
						                 PowerPolicy.DcPolicyValue = 1;
						                 UpdateThrottleState(true);
						                 break;

                                case 0:
                                    PowerPolicy.DcPolicyValue = 3;
						                 UpdateThrottleState(true);
						                 PowerPolicy.DcPolicyValue = 0;
						                 UpdateThrottleState(true);
						                 break;
                           }
                       }
			    }
		   }
		   else
		   {
			   // Without a successful policy, the performance state is applied only when
			   // OsDetector.CurrentOsVersion converts to an int below 2.
			   if ((int)OsDetector.CurrentOsVersion < 2)
			       ApplyPerformanceState();
		   }

            if (DiskPowerControl.SmartSupported)
                UpdateMonitoringState();

            DelayTimer.Enabled = true;
            ProfileLoader.PollScheduler.ResumeTimer();
        }

        void PauseForSuspend()
        {
            ProfileLoader.PollScheduler.PauseTimer();

		     DelayTimer.Enabled = false;
        }

        /// <summary>
        /// The tray icon updates on every call. Everything after that runs only when the AC state
        /// differs from ٿ, which is then updated, so repeated events from the same source stop
        /// early. The throttle update is skipped when resuming because RestoreAfterResume has
        /// already made it under the same PowerPolicy.Succeeded condition. Brightness control is
        /// used when available, and CPU stress mode only otherwise.
        /// </summary>
        void ApplyPowerSourceChange(bool resuming)
        {
                  int x;
                  UpdateTrayIcon();

                  if(BatteryMonitor.OnAcPower == ٿ)
                        return;

                  ٿ = BatteryMonitor.OnAcPower;

                  if(!resuming && PowerPolicy.Succeeded)
                        UpdateThrottleState(false);

                    if(ProfileLoader.BrightnessControl.IsAvailable)
                        ProfileLoader.BrightnessControl.ApplyPowerState(true);
                    else if(CpuDriver.IsSupported)
                        CpuDriver.SetStressMode(true);

                  if(DiskPowerControl.IsAvailable)
                  {
                        x = 0;
                        // Sets a power timer for each index in DiskPowerControl.Drives, using the
                        // new AC state.
                        while(x < DiskPowerControl.Drives.Length)
                        {
                            DiskPower.SetPowerTimer(x, BatteryMonitor.OnAcPower);
                            x++;
                        }
                  }

                  UpdateStatusIcons();

                 SetTrayVisibility(true);

            // Raises ځ to the next step: below 45 becomes 45, 45 to 94 becomes 95, and 95 or more
            // is left alone; for example 30 becomes 45 and 60 becomes 95.
            if (ځ < 45)
                ځ = 45;
            else if (ځ < 95)
                ځ = 95;
        }
    }
}
