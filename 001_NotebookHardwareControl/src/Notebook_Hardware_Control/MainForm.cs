/*
 * Builds and starts the main window: it records the single-instance reference, lays out the UI,
 * then creates the hardware, battery, CPU, disk and licensing helpers and starts them through
 * InitializeAndStart. Any exception in that startup block shows a message box and tears the
 * process down. After startup it loads the tray and status icons from embedded resources and
 * adjusts layout metrics for a 120 DPI screen. It then starts the status loop, loads settings and
 * fills in the system description label. Last, it wires the tray, menu, hover and tab handlers,
 * enables the poll timer and starts the worker thread running CheckForUpdate.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Notebook_Hardware_Control;

public partial class MainForm : Form
{
    private byte iconSize = 16;
    /// <summary>
    /// These eight metrics hold the 96 DPI defaults; the constructor overwrites them only when the
    /// window reports exactly 120 DPI.
    /// </summary>
    private float dpiMetric1 = 6f;
    private float dpiMetric2 = 2f;
    private float dpiMetric3 = 7f;
    private float dpiMetric4 = 2f;
    private float dpiMetric5 = 3f;
    private float dpiMetric6 = 5f;
    private float dpiMetric7 = 7f;
    private float dpiMetric8 = 10f;
    private int warningLevel = 90;
    private uint lastReading = 4294967295u;
    private int textSize = 6;
    private int previousValueA = -100000;
    private int previousValueB = -100000;
    private uint updateInterval = 5u;
    private IntPtr iconHandle = IntPtr.Zero;
    private uint textColor = 16777215u;
    private byte textAlpha = byte.MaxValue;
    private Pen borderPen = new(Color.Black);
    private IntPtr secondIconHandle = IntPtr.Zero;
    private string statusText1 = "";
    private string statusText2 = "";
    private string statusText3 = "";
    private string statusText4 = "";
    private string statusText5 = "";
    private string statusText6 = "";
    private uint secondUpdateInterval = 5u;
    private uint secondTextColor = 16777215u;
    private byte secondTextAlpha = byte.MaxValue;
    private int cachedValueA = -100000;
    private int cachedValueB = -100000;
    private uint lastLevelA = byte.MaxValue;
    private uint lastLevelB = byte.MaxValue;
    private byte levelA = 175;
    private byte levelB = 175;
    /// <summary>
    /// Static, so all MainForm instances share this one 8-byte array.
    /// </summary>
    private static byte[] buffer = new byte[8];
    private byte opacity = 160;
    private StickyTextComboBox modeCombo = new();
    private byte highLevel = 254;
    private uint errorCode = 4026531839u;
    private bool autoRefresh = true;
    private uint highlightColor = uint.MaxValue;
    private uint dimColor = 3221225471u;
    private uint[] history = new uint[20];

    public MainForm()
    {
        ResourceType = GetType();
        // The instance is claimed only if none exists yet. Outside an explicit creatingInstance
        // pass, it is claimed only when the assembly entry point is declared on this form's type.
        // An exception in that check is swallowed, for example a NullReferenceException when
        // EntryPoint is null, since the ! operator only silences the compiler. In that case
        // instance stays null.
        if (instance == null)
        {
            if (!creatingInstance)
            {
                try
                {
                    if (Assembly.GetExecutingAssembly().EntryPoint!.DeclaringType == ResourceType)
                        instance = this;
                }
                catch
                {
                    // ignored
                }
            }
            else
            {
                instance = this;
            }
        }

        InitializeComponent();
        // The window icon comes from an embedded resource found relative to ResourceType;
        // string.Intern returns the pooled copy of the unpacked resource name.
        Icon = new Icon(ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 1163329500)));
        InitializeTabPages();
        try
        {
            // Platform.Initialize runs before any helper is built. LoadLicense fills
            // RegistrationForm's static name, company, serial, status and key fields through the
            // ref parameters.
            Platform.Initialize();
            Context = new DriverInstaller();
            ٷ = CpuLoadMonitor.GetInstance(ref IsLocked);
            LicenseManager.LoadLicense(ref RegistrationForm.SavedName, ref RegistrationForm.SavedCompany,
                                       ref RegistrationForm.SavedSerial, ref RegistrationForm.StatusCode,
                                       ref RegistrationForm.SavedKey);
            Probe = new ServiceLauncher();
            driverChannel = new DriverChannel();
            SystemInfo = new HardwareInfo();
            licenseManager = new LicenseManager();
            Configuration = new BatteryMonitor();
            CpuMonitor = new CpuControl();
            DiskPower = new DiskPowerControl();
            // InitializeAndStart runs only after every helper above has been assigned, because it
            // is the step that uses them together.
            InitializeAndStart();
            // Once startup has finished, the form drops its references to the driver channel and
            // the license manager, after releasing the manager's native buffer.
            driverChannel = null;
            licenseManager.ReleaseNativeBuffer();
            licenseManager = null;
        }
        catch (Exception ex)
        {
            // ServiceNotification shows the box on the active desktop. The steps after it run in
            // this order: platform shutdown, CPU affinity restore, form disposal and, last,
            // KillProcess.
            MessageBox.Show(ex.Message, string.Intern(Literals.StringUnpacker.Unpack("", 102107568)),
                            MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1,
                            MessageBoxOptions.ServiceNotification);
            Platform.Shutdown();
            MsrAccess.RestoreAffinity();
            base.Dispose();
            KillProcess();
        }

        // The five status icons are cleared and made visible, AlertService.Configure(5) runs while
        // they are shown with no image, and then they are hidden again. BatteryTrayIcon is not
        // part of this cycle.
        DischargeTrayIcon.Icon = null;
        ChargeTrayIcon.Icon = null;
        FirstStatusIcon.Icon = null;
        ThirdStatusIcon.Icon = null;
        SecondStatusIcon.Icon = null;
        DischargeTrayIcon.Visible = true;
        ChargeTrayIcon.Visible = true;
        FirstStatusIcon.Visible = true;
        ThirdStatusIcon.Visible = true;
        SecondStatusIcon.Visible = true;
        AlertService.Configure(5);
        DischargeTrayIcon.Visible = false;
        ChargeTrayIcon.Visible = false;
        FirstStatusIcon.Visible = false;
        ThirdStatusIcon.Visible = false;
        SecondStatusIcon.Visible = false;
        DischargeTrayIcon.Icon = new Icon(ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 186261004)));
        ChargeTrayIcon.Icon = new Icon(ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 1166723688)));
        FirstStatusIcon.Icon = new Icon(ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 892977712)));
        ThirdStatusIcon.Icon = new Icon(ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 784101327)));
        SecondStatusIcon.Icon = new Icon(ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 201006)));
        // The tray renderer loads its bitmaps from the same resource type as the icons above.
        TrayDrawing.TrayIconRenderer.LoadResourceBitmaps(ResourceType);

        Graphics graphics = Graphics.FromHwnd(Handle);
        // Only an exact 120 DPI match switches metrics. A 144 DPI screen, for example, keeps the
        // 96 DPI defaults.
        if (graphics.DpiX == 120f)
        {
            dpiMetric1 = 9f;
            dpiMetric2 = 2f;
            dpiMetric3 = 8f;
            dpiMetric4 = 4f;
            dpiMetric5 = 4f;
            dpiMetric6 = 6f;
            dpiMetric7 = 10f;
            dpiMetric8 = 12f;
        }

        // The status loop starts before LoadAllSettings(false) applies the stored settings.
        UpdateStatusLoop();
        LoadAllSettings(false);
        WindowMessages.Register();
        // When CpuControl.Family is 0, the label shows only the processor name and RAM, without
        // core count or FSB.
        if (CpuControl.Family == 0)
        {
            systemInfoLabel.Text = HardwareInfo.ProcessorInfo.Name + ",\n" + HardwareInfo.OperatingSystemInfo.TotalMemory + " RAM";
        }
        else
        {
            int coreCount = MsrAccess.CoreCount;
            // A count of 4 gives "\n4 CPU cores, ". Both 1 and 0 fall into the singular branch and
            // give "\n1 CPU core, ".
            string coreText = coreCount <= 1 ? "\n1 CPU core, " : "\n" + coreCount + " CPU cores, ";
            systemInfoLabel.Text = HardwareInfo.ProcessorInfo.Name + coreText + CpuControl.FsbClock + "MHz FSB, " +
                                   HardwareInfo.OperatingSystemInfo.TotalMemory + " RAM";
        }

        firstDialogButton.Click += FirstDialogButtonClick;
        firstDialogLabel.Click += FirstDialogMenuClick;
        exitLabel.Click += SecondDialogMenuClick;
        secondDialogButton.Click += SecondDialogButtonClick;
        toolTip.SetToolTip(
            tooltipTarget,
            "If the CPU Voltage is to low, the System will become unstable.\nFor safety reason it's recommended to disable Voltage Control on BIOS/Firmware flashing.");
        Application.ApplicationExit += OnApplicationExit;
        SystemEvents.SessionEnding += OnSessionEnding;
        // needsRefresh takes the current AC state before the PowerModeChanged handler is attached,
        // so later power changes start from this value.
        needsRefresh = BatteryMonitor.OnAcPower;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        // All six tray icons share one context menu and one double-click handler.
        ChargeTrayIcon.ContextMenuStrip = TrayMenu;
        DischargeTrayIcon.ContextMenuStrip = TrayMenu;
        FirstStatusIcon.ContextMenuStrip = TrayMenu;
        ThirdStatusIcon.ContextMenuStrip = TrayMenu;
        SecondStatusIcon.ContextMenuStrip = TrayMenu;
        BatteryTrayIcon.ContextMenuStrip = TrayMenu;
        ChargeTrayIcon.DoubleClick += OnTrayIconDoubleClick;
        DischargeTrayIcon.DoubleClick += OnTrayIconDoubleClick;
        FirstStatusIcon.DoubleClick += OnTrayIconDoubleClick;
        ThirdStatusIcon.DoubleClick += OnTrayIconDoubleClick;
        SecondStatusIcon.DoubleClick += OnTrayIconDoubleClick;
        BatteryTrayIcon.DoubleClick += OnTrayIconDoubleClick;
        ExitMenuItem.Click += OnExitClick;
        cpuMenuItem.Click += ThirdDialogClick;
        aboutMenuItem.Click += OpenHelpFile;
        // These five menu items map in order onto the throttle level 0 to 4 handlers, whatever
        // their names suggest.
        settingsMenuItem.Click += OnThrottleLevel0Click;
        helpMenuItem.Click += OnThrottleLevel1Click;
        fanMenuItem.Click += OnThrottleLevel2Click;
        tempMenuItem.Click += OnThrottleLevel3Click;
        ramMenuItem.Click += OnThrottleLevel4Click;
        // Each of the ten toolbar icons opens the support site on click. The hover handlers hang
        // on MouseMove, so each "Enter" handler runs on every mouse move over its icon, not once
        // on entry.
        GraphIcon.Click += OpenSupportSite;
        GraphIcon.MouseMove += GraphIconMouseEnter;
        GraphIcon.MouseLeave += GraphIconMouseLeave;
        ViewIcon.Click += OpenSupportSite;
        ViewIcon.MouseMove += ViewIconMouseEnter;
        ViewIcon.MouseLeave += ViewIconMouseLeave;
        ZoomIcon.Click += OpenSupportSite;
        ZoomIcon.MouseMove += ZoomIconMouseEnter;
        ZoomIcon.MouseLeave += ZoomIconMouseLeave;
        ExportIcon.Click += OpenSupportSite;
        ExportIcon.MouseMove += ExportIconMouseEnter;
        ExportIcon.MouseLeave += ExportIconMouseLeave;
        PrintIcon.Click += OpenSupportSite;
        PrintIcon.MouseMove += PrintIconMouseEnter;
        PrintIcon.MouseLeave += PrintIconMouseLeave;
        SaveIcon.Click += OpenSupportSite;
        SaveIcon.MouseMove += SaveIconMouseEnter;
        SaveIcon.MouseLeave += SaveIconMouseLeave;
        RefreshIcon.Click += OpenSupportSite;
        RefreshIcon.MouseMove += RefreshIconMouseEnter;
        RefreshIcon.MouseLeave += RefreshIconMouseLeave;
        HelpIcon.Click += OpenSupportSite;
        HelpIcon.MouseMove += HelpIconMouseEnter;
        HelpIcon.MouseLeave += HelpIconMouseLeave;
        SettingsIcon.Click += OpenSupportSite;
        SettingsIcon.MouseMove += SettingsIconMouseEnter;
        SettingsIcon.MouseLeave += SettingsIconMouseLeave;
        LogIcon.Click += OpenSupportSite;
        LogIcon.MouseMove += LogIconMouseEnter;
        LogIcon.MouseLeave += LogIconMouseLeave;
        // The six action boxes get only hover handlers here; no click handler is attached to them
        // in this constructor.
        PrimaryActionBox.MouseMove += PrimaryActionEnter;
        PrimaryActionBox.MouseLeave += PrimaryActionLeave;
        TertiaryActionBox.MouseMove += TertiaryActionEnter;
        TertiaryActionBox.MouseLeave += TertiaryActionLeave;
        SecondaryActionBox.MouseMove += SecondaryActionEnter;
        SecondaryActionBox.MouseLeave += SecondaryActionLeave;
        QuinaryActionBox.MouseMove += QuinaryActionEnter;
        QuinaryActionBox.MouseLeave += QuinaryActionLeave;
        QuaternaryActionBox.MouseMove += QuaternaryActionEnter;
        QuaternaryActionBox.MouseLeave += QuaternaryActionLeave;
        SenaryActionBox.MouseMove += SenaryActionEnter;
        SenaryActionBox.MouseLeave += SenaryActionLeave;
        MainTabs.SelectedIndexChanged += OnTabChanged;
        // The poll timer starts only after every handler is attached, and the profile scheduler is
        // resumed alongside it.
        DelayTimer.Tick += RunPollLoop;
        DelayTimer.Enabled = true;
        ProfileLoader.PollScheduler.ResumeTimer();
        // A Thread created with default settings is a foreground thread, so it keeps the process
        // alive until CheckForUpdate returns.
        workerThread = new Thread(CheckForUpdate);
        workerThread.Start();
    }
}
