using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    public partial class MainForm : Form
    {
        public static bool autoUpdateEnabled = false;

        private const byte DefaultMinLoadAC = 20;

        private static byte[] get_څ;

        private static byte[] ڌ;

        private static bool bufferValid = false;

        private static bool bufferRejected = false;

        private static bool signatureMismatch = false;

        private static Action beforeSignatureCheck = delegate { };

        private static Action beforeValidation = delegate { };

        public static byte CpuLoad;

        public BatteryMonitor Configuration;

        private DriverInstaller Context;

        private ServiceLauncher Probe;

        private DriverChannel driverChannel;

        private HardwareInfo SystemInfo;

        private LicenseManager licenseManager;

        private Options3Ddetection serialLink;

        private Thread workerThread;

        private bool workerStarted;

        private long statusStarted;

        private long workerFinished;

        private byte[] currentKey;

        private int keyOffset;

        private Process cpuCheckProcess;

        private System.Windows.Forms.Timer progressTimer;

        private byte[] coreTestFailed = new byte[8];

        private string batteryDetails;

        private bool needsRefresh;

        private int mode;

        private int sampleIndex;

        private float lastPowerState;

        private bool isMonitoring;

        private bool isDialogOpen;

        private int dialogWaitInterval = 100;

        private bool dialogOpen;

        private Bitmap graphTemplate;

        private Bitmap graphBitmap;

        private Graphics graphics;

        private Bitmap savedBitmap;

        private long refreshBusy;

        private long imageSwapped;

        private byte graphIconState;

        private byte viewIconState;

        private byte zoomIconState;

        private byte exportIconState;

        private byte refreshIconState;

        private byte helpIconState;

        private byte settingsIconState;

        private byte logIconState;

        private byte currentPolicyState = byte.MaxValue;

        private int clockModulationState;

        private int clockLockState;

        private int refreshCountdown;

        private byte shownPowerMizerLevel = byte.MaxValue;

        private int pendingStep;

        private bool updateCheckRunning;

        private bool ٹ;

        private bool ٺ;

        private int ځ;

        private uint ڃ;

        private int ڣ;

        private string ڳ = "";

        private string ڴ = "";

        private string ڵ = "";

        private string cpuTempLine = "";

        private string ڷ = "";

        private string ڸ = "";

        private uint ڹ;

        private byte ں;

        private byte ڻ;

        private int ڼ;

        private int ڽ;

        private uint ھ;

        private uint ڿ;

        private byte ہ;

        private byte ۂ;

        private static bool CheckLock()
        {
            return SignatureMatches;
        }

        private void OnThrottleLevel4Click(object sender, EventArgs e)
        {
            ApplyThrottlePreset(4);
        }

        /// <summary>
        /// Reads the tray icon choices ("Taskbar") and the display options ("UserInterface") that
        /// LoadAllSettings uses right after.
        /// </summary>
        private void LoadSettings2()
        {
            TrayIconOptions.showCpuClockIcon = SettingsStore.GetBool("Taskbar", "ShowCPUclockIcon", true);
            TrayIconOptions.showCpuLoadIcon = SettingsStore.GetBool("Taskbar", "ShowCPUloadIcon", false);
            TrayIconOptions.showCpuTempIcon = SettingsStore.GetBool("Taskbar", "ShowCPUtempIcon", false);
            TrayIconOptions.showHdTempIcon = SettingsStore.GetBool("Taskbar", "ShowHDtempIcon", false);
            TrayIconOptions.hideLogos = SettingsStore.GetBool("UserInterface", "HideLogos", false);
            TrayIconOptions.useFahrenheit = SettingsStore.GetBool("UserInterface", "Fahrenheit", false);
        }

        /// <summary>
        /// Moves the cached sensor readings off their values, so the next RefreshSensors pass
        /// redraws every shown tray icon.
        /// </summary>
        private void ResetThresholds(bool redraw)
        {
            ڹ = uint.MaxValue;
            ں = byte.MaxValue;
            ڻ = byte.MaxValue;
            ڼ = ؾ;
            ڽ = ؾ;
            ResetAtiClocks();
            trayTextChanged = redraw;
        }

        private void UpdateTrayState()
        {
            trayTextChanged = true;
        }

        private void SetConnectionState(bool connected)
        {
            if (connected)
            {
                ApplyEnableState();
            }
            else
            {
                DisableEnableOption();
            }
        }

        private void ShowProfileMenu()
        {
            np.Visible = true;
        }

        private void HideProfileMenu()
        {
            np.Visible = false;
        }

        private void ShowProfileButtons()
        {
            ProfileBox.Visible = true;
            ProfileLabel.Visible = true;
            ProfileSelector.Visible = true;
        }

        private void HideProfileButtons()
        {
            ProfileBox.Visible = false;
            ProfileLabel.Visible = false;
            ProfileSelector.Visible = false;
        }

        /// <summary>
        /// Change 3D detection indicator
        /// </summary>
        private void UpdateIconControls()
        {
            if (ProfileEditorForm.ReservedFlagC)
            {
                DetectionComboBox.Enabled = true;
                detectionIconBox.Visible = true;
                return;
            }
            DetectionComboBox.Enabled = false;
            detectionIconBox.Visible = false;
        }

        /// <summary>
        /// method by clicking checkbox for the 3D detection profile
        /// </summary>
        private void SaveDetectionSettings(object sender, EventArgs e)
        {
            ProfileEditorForm.ReservedFlagC = autoStartCheck.Checked;
            if (!ProfileEditorForm.ReservedFlagC && ProfileEditorForm.ReservedFlagD)
                RefreshSelections2();
            UpdateIconControls();
            byte tmp = SettingsStore.m_lastStoredProfileID;
            SettingsStore.SetCurrentIndex(0);
            SettingsStore.SetBool("Process3Ddetection", "Enable", ProfileEditorForm.ReservedFlagC);
            SettingsStore.SetCurrentIndex(tmp);
        }

        /// <summary>
        /// method by selecting a profile in DetectionComboBox
        /// </summary>
        private void OnIconIndexChanged(object sender, EventArgs e)
        {
            ProfileEditorForm.ReservedByteD = (byte)DetectionComboBox.SelectedIndex;
            detectionIconBox.Image = ProfileEditorForm.LoadIconBitmap(ProfileEditorForm.SavedIconIds[ProfileEditorForm.ReservedByteD]);
            byte tmp = SettingsStore.m_lastStoredProfileID;
            SettingsStore.SetCurrentIndex(0);
            SettingsStore.SetByte("Process3Ddetection", "Index", ProfileEditorForm.ReservedByteD);
            SettingsStore.SetCurrentIndex(tmp);
        }

        /// <summary>
        /// leave the 3D detection profile and apply the selected profiles again
        /// </summary>
        private void RefreshSelections2()
        {
            ProfileEditorForm.ReservedFlagD = false;
            if (PositionComboBox.SelectedIndex != ProfileEditorForm.ReservedByteA)
                OnProfileSelectionChanged(null, null);
            if (ModeComboBox.SelectedIndex != ProfileEditorForm.ReservedByteB)
                OnModeSelectionChanged(null, null);
        }

        /// <summary>
        /// Fills the rows of the CPU voltage page as ApplyRowValues and CpuPowerController.LockState
        /// index them: the CoreNMultiplier lists hold the multipliers from CpuControl.MinMultiplier to CpuControl.MaxMultiplier (index = value -
        /// CpuControl.MinMultiplier), the CoreNVoltage lists the voltage levels from 0 to CpuControl.MaxVoltage (index = level).
        /// </summary>
        private void FillCoreLists()
        {
            StickyTextComboBox[] multipliers =
            {
                Core0Multiplier, Core1Multiplier, Core2Multiplier, Core3Multiplier,
                Core4Multiplier, Core5Multiplier, Core6Multiplier, Core7Multiplier
            };
            StickyTextComboBox[] levels =
            {
                Core0Voltage, Core1Voltage, Core2Voltage, Core3Voltage,
                Core4Voltage, Core5Voltage, Core6Voltage, Core7Voltage
            };
            for (int row = 0; row < multipliers.Length; row++)
            {
                multipliers[row].Items.Clear();
                for (int value = CpuControl.MinMultiplier; value <= CpuControl.MaxMultiplier; value++)
                {
                    multipliers[row].Items.Add(value + "x");
                }
                levels[row].Items.Clear();
                for (int level = 0; level <= CpuControl.MaxVoltage; level++)
                {
                    levels[row].Items.Add(level.ToString());
                }
            }
        }

        /// <summary>
        /// CPU clock tray icon
        /// </summary>
        private void UpdatePercentIcon()
        {
            SetTrayIconText(DischargeTrayIcon, CpuControl.MultiplierClock.ToString());
        }

        /// <summary>
        /// CPU load tray icon
        /// </summary>
        private void DrawLoadIcon()
        {
            SetTrayIconText(FirstStatusIcon, CpuLoad.ToString());
        }

        /// <summary>
        /// CPU temperature tray icon when cpu is set, hard disk temperature tray icon otherwise
        /// </summary>
        private void UpdateTrayIcons(bool cpu)
        {
            if (cpu)
            {
                SetTrayIconText(ThirdStatusIcon, TrayIconOptions.ToDisplayUnit((byte)ThermalController.GetCurrentCoreTemperature()).ToString());
            }
            else
            {
                SetTrayIconText(SecondStatusIcon, TrayIconOptions.ToDisplayUnit((byte)ڽ).ToString());
            }
        }

        /// <summary>
        /// battery charge tray icon
        /// </summary>
        private void DrawSummaryIcon()
        {
            SetTrayIconText(BatteryTrayIcon, BatteryMonitor.CurrentStatus.Percent.ToString());
        }

        /// <summary>
        /// The tray icon options (Options tab); the window takes up the choices when they close.
        /// </summary>
        private void OpenTrayIconOptions(object sender, EventArgs e)
        {
            trayIconOptions = new TrayIconOptions();
            trayIconOptions.ShowDialog(this);
            trayIconOptions.Dispose();
            trayIconOptions = null;
            LoadAllSettings(true);
        }

        /// <summary>
        /// The 3D-detection options with the process filter and the process explorer (Profiles tab).
        /// </summary>
        private void OpenDetectionOptions(object sender, EventArgs e)
        {
            serialLink = new Options3Ddetection();
            serialLink.ShowDialog(this);
            serialLink.Dispose();
        }

        private void SetTrayIconText(NotifyIcon trayIcon, string text)
        {
            Bitmap bitmap = new Bitmap(iconSize, iconSize);
            using (Graphics drawing = Graphics.FromImage(bitmap))
            using (Font font = new Font("Tahoma", textSize, FontStyle.Bold, GraphicsUnit.Point))
            using (Brush brush = new SolidBrush(Color.FromArgb(textAlpha, Color.FromArgb((int)textColor))))
            {
                // a dark ground under the white text: Mono draws each tray icon on SystemColors.Menu (white)
                drawing.Clear(Color.Black);
                drawing.DrawString(text, font, brush, 0f, dpiMetric2);
            }
            Icon previous = trayIcon.Icon;
            trayIcon.Icon = Icon.FromHandle(bitmap.GetHicon());
            bitmap.Dispose();
            if (previous != null)
            {
                previous.Dispose();
            }
        }
    }
}
