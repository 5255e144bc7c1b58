/*
 * Runs as a Windows service that loads a hardware subsystem, opens IPC and takes a named run mutex
 * to keep a single instance, then drives a one-second maintenance timer. Each tick calls into
 * HardwareSubsystem and now and then reapplies the process working-set limits. StopService tears
 * down the timer, IPC, subsystem and mutex in that order, then kills the process. State is kept in
 * static fields because Main, the service callbacks and the timer handler all share it.
 */
namespace Notebook_Hardware_Control
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using System.Windows.Forms;
    using System.Threading;
    using System.Timers;

    public class HardwareControlService : ServiceBase
    {
        public const string ApplicationExecutable = "garvetra.exe";
        public const string ServiceExecutable = "nhcservice.exe";
        private const string ServiceDisplayName = "Notebook Hardware Control Service";
        private const string AlreadyRunningMessage = "ERROR -> Can't start Notebook Hardware Control Service!\n\nReason: The Service is already running!!";
        private const string IpcInitFailedMessage = "ERROR -> Initialisation of the Inter-Process Communication (IPC) failed!\n\nError code: ";

        public static Process CurrentProcess = Process.GetCurrentProcess();
        public static String ApplicationPath = "";
        private static System.Timers.Timer MaintenanceTimer = new System.Timers.Timer();
        /// <summary>
        /// Starting at 95 puts the first trim on the sixth tick (96 to 101), then every 101 ticks
        /// after the reset to 0.
        /// </summary>
        private static int TickCount = 95;
        public static Mutex RunMutex;

        private System.ComponentModel.Container components;

        private static void Main()
        {
            #region get process info
   	        DetermineApplicationPath();
	        #endregion

            #region setup timer
            // The timer stays off until OnStart has finished; the handler is attached once per
            // process here.
            MaintenanceTimer.Enabled = false;
            MaintenanceTimer.Interval = 1000;
            MaintenanceTimer.Elapsed += new ElapsedEventHandler(OnTimerElapsed);
            #endregion

            #region load application
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new HardwareControlService() };
            ServiceBase.Run(ServicesToRun);
            #endregion
	    }

        public HardwareControlService()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();

            ServiceName = "Notebook Hardware Control Service";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// If OpenExisting succeeds, createdNew keeps whatever the caller passed, so callers set it
        /// to false first; on any failure the result is null with createdNew false.
        /// </summary>
        public static Mutex OpenOrCreateMutex(String name, ref bool createdNew)
        {
            Mutex mutex = null;

            try
            {
                mutex = Mutex.OpenExisting(name);
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                try
                {
                    // Mono keeps a named Mutex within its process: the name is made through kernel32, which every process sees.
                    uint handle = Interop.Kernel32.CreateMutex(IntPtr.Zero, true, name);
                    if (handle != 0)
                    {
                        // Win32 error 183 means the named object already existed, so the handle
                        // then refers to a mutex another process made.
                        createdNew = Marshal.GetLastWin32Error() != 183;
                        // This Mutex is unnamed; the name lives only on the kernel32 handle, and
                        // its initial ownership follows createdNew.
                        mutex = new Mutex(createdNew);
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }

            if (mutex == null)
            {
                createdNew = false;
            }

            return mutex;
        }

        private static void DetermineApplicationPath()
        {
	        ApplicationPath = CurrentProcess.MainModule.FileName.ToString();
	        // The trailing backslash is kept, e.g. C:\Tools\nhcservice.exe gives C:\Tools\; with
	        // no backslash iPos is -1 and the path becomes empty.
	        int iPos = ApplicationPath.LastIndexOf("\\");
	        ApplicationPath = ApplicationPath.Remove(iPos + 1, ApplicationPath.Length - iPos - 1);		
        }
		
        private static void TrimWorkingSet()
        {
            IntPtr minimum = IntPtr.Zero;
            // Reads both limits and writes them back through the Process setters; the timer
            // handler catches anything this throws.
            IntPtr maximum = CurrentProcess.MaxWorkingSet;
            minimum = CurrentProcess.MinWorkingSet;
            CurrentProcess.MaxWorkingSet = maximum;
            CurrentProcess.MinWorkingSet = minimum;
        }

        public static void ShowError(String message)
        {
            // ServiceNotification lets the box appear on the active desktop although a service has
            // no window of its own.
            MessageBox.Show(message, "Notebook Hardware Control Service", MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
        }
		
        public static void StopService()
        {
            // The timer goes off first so no tick calls the subsystem after it is torn down; Kill
            // ends the process, so nothing after this call runs.
            MaintenanceTimer.Enabled = false;
            HardwareIpcServer.Shutdown();
            HardwareSubsystem.ӷ();
            if (RunMutex != null)
            {
                RunMutex.Close();
                RunMutex = null;
            }
            CurrentProcess.Kill();
        }

        protected override void OnStart(string[] args)
        {
            #region load the hardware access subsystem (if available)
            HardwareSubsystem.Ӱ();
            #endregion
            #region try to open the Inter-Process Communication (IPC)
            int errorCode = HardwareIpcServer.CreateSharedResources();
            // On failure StopService kills the process, so StartListening is reached only when the
            // shared resources exist.
            if (errorCode != 0)
            {
                ShowError(IpcInitFailedMessage + errorCode.ToString());
                StopService();
            }
            HardwareIpcServer.StartListening();
            #endregion
            #region make sure the service runs only once
            bool createdNew = false;
            // Up to 1000 tries 10 ms apart, roughly ten seconds, give an exiting instance time to
            // release the name; DoEvents keeps messages pumping meanwhile.
            for (int attempt = 0; attempt < 1000; attempt++)
            {
                RunMutex = OpenOrCreateMutex("Run: Notebook Hardware Control Service", ref createdNew);
                if (createdNew)
                {
                    break;
                }
                System.Threading.Thread.Sleep(10);
                System.Windows.Forms.Application.DoEvents();
            }
            if (!createdNew)
            {
                ShowError(AlreadyRunningMessage);
                CurrentProcess.Kill();
            }
            #endregion
            // Enabled only once the single-instance check has passed.
            MaintenanceTimer.Enabled = true;
        }

        protected override void OnStop()
        {
            StopService();
        }
		
        private static void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // Disabled during the work so a slow tick can't overlap the next; the following
            // interval counts from re-enabling.
            MaintenanceTimer.Enabled = false;
            HardwareSubsystem.Ӳ();
            TickCount++;
            // A failed trim is ignored and the counter still resets.
            if (TickCount > 100)
            {
                try
                {
                    TrimWorkingSet();
                }
                catch
                {
                }
                TickCount = 0;
            }
            MaintenanceTimer.Enabled = true;
        }
    }
}
