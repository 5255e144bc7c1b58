/*
 * Declares the state of the main window: named constants for file names, command-line switches,
 * key prefixes and numeric limits; references to helper windows, worker threads and timers;
 * drawing resources; and the designer controls used by the form's other partial-class files. No
 * logic runs here. Constants carry their values from compile time. Every other field starts at its
 * default (null, zero or false) until some other part of the class assigns it, so code reading
 * these fields cannot rely on them being set. Public fields and constants are reachable from other
 * classes, so renaming or retyping one is a change that reaches beyond this form.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
namespace Notebook_Hardware_Control
{
	public partial class MainForm : Form
	{
		/// <summary>
		/// Public const strings are copied into every assembly compiled against them, so changing
		/// one of these values also means rebuilding those assemblies. Changing a private const
		/// below affects only this class.
		/// </summary>
		public const string iq = "Notebook Hardware Control";
		/// <summary>
		/// Bare file names with no folder part. Whichever code uses them decides which directory
		/// they are looked up in.
		/// </summary>
		public const string ir = "garvetra.exe";
		public const string it = "nhcsafe.exe";
		public const string iu = "cpucheck.exe";
		public const string iv = "garvetra.dat";
		public const string iw = "Notebook Hardware Control Service";
		public const string ix = "nhcservice.exe";
		/// <summary>
		/// Compiled HTML Help file name. Because it is private, only this form can refer to it by
		/// this constant.
		/// </summary>
		private const string iy = "garvetra_help.chm";
		public const string iz = "settings.xml";
		/// <summary>
		/// Remote address of a plain-text file, fetched over HTTP. It is private, so only this form
		/// reaches it through this constant.
		/// </summary>
		private const string ؠ = "http://updates.example/garvetra/garvetra_ver.txt";
		/// <summary>
		/// Name for a named kernel object. The Global\ prefix puts it in the machine-wide
		/// namespace, so it is visible from every Windows session rather than only the current one.
		/// </summary>
		public const string ء = "Global\\GARVETRA_NotebookHardwareControl";
		/// <summary>
		/// These three prefixes end in an equals sign, matching key=value text. Matching on them is
		/// exact, so case and spacing must agree with the text being parsed.
		/// </summary>
		private const string آ = "NHCPID=";
		private const string أ = "SMBADR=";
		private const string ؤ = "checkType=";
		/// <summary>
		/// Command-line style switches. Only -quiet is public, so other classes can test for it,
		/// while the other two stay private to this form.
		/// </summary>
		public const string إ = "-quiet";
		private const string ئ = "-uninstall";
		private const string ا = "-show";
		/// <summary>
		/// Edition suffixes that begin with two spaces, a hyphen and two more spaces. Appended
		/// after a title, they keep that spacing as it stands.
		/// </summary>
		private const string ب = "  -  Personal Edition";
		private const string ة = "  -  Professional Edition";
		/// <summary>
		/// Byte constants hold 0 to 255, and a value outside that range would not compile. C#
		/// performs arithmetic on bytes as int, so a result stored back into a byte field needs an
		/// explicit cast. For example, adding 60 and 250 gives 310, and casting that to byte wraps
		/// it to 54 in an unchecked context.
		/// </summary>
		private const byte ت = 40;
		private const byte ث = 60;
		/// <summary>
		/// In C#, combining a uint with an int in a binary arithmetic expression promotes both to
		/// long, so results from this constant may need a cast.
		/// </summary>
		private const uint ج = 75u;
		public const byte ح = 20;
		private const byte خ = 55;
		private const byte د = 100;
		private const byte ذ = 75;
		private const byte ر = 110;
		public const byte ز = 20;
		private const byte س = 30;
		private const byte ش = 60;
		private const byte ص = 40;
		private const byte ض = 80;
		private const int ط = 30;
		private const int ظ = 900;
		private const int ع = 8;
		private const byte غ = 2;
		private const uint ػ = 5u;
		/// <summary>
		/// 255 is the largest value a byte can hold. The uint constant on the next line holds the
		/// same number.
		/// </summary>
		private const byte ؼ = 255;
		private const uint ؽ = 255u;
		private const int ؾ = -100000;
		/// <summary>
		/// Unsigned constant. Comparing or combining it with an int widens both operands to long.
		/// </summary>
		private const uint ؿ = 16777215u;
		private const byte ـ = 255;
		private const byte ف = 175;
		private const byte ق = 250;
		/// <summary>
		/// Colour value stored as a signed 32-bit int. Any such value with its top bit set reads as
		/// negative, which is why this one is below zero.
		/// </summary>
		private const int DisabledRowColor = -8355585;
		/// <summary>
		/// Setting names in AC and DC variants, one for each power source. The two strings differ
		/// only in that suffix.
		/// </summary>
		private const string ل = "DefaultProcessorThrottleAC";
		private const string م = "DefaultProcessorThrottleDC";
		private const int ن = 10;
		private const int ه = 20;
		/// <summary>
		/// The f suffix is needed here. Written as 3.5 alone, the literal would be a double, which
		/// does not convert implicitly to float.
		/// </summary>
		private const float و = 3.5f;
		private const int ى = 2;
		private const int ي = 130;
		private const int ja = 70;
		/// <summary>
		/// Being static, this single Mutex reference is shared by every MainForm instance and lives
		/// as long as the process. A Mutex is owned by the thread that acquired it, and releasing
		/// it from any other thread throws.
		/// </summary>
		public static Mutex InstanceMutex;
		/// <summary>
		/// Process objects hold an operating-system handle and implement IDisposable. Replacing
		/// this reference does not release the old handle.
		/// </summary>
		private Process jh;
		/// <summary>
		/// WinForms controls must be touched only from the thread that created them. Code running
		/// on this thread, or on the other Thread field further down, has to reach the form through
		/// Invoke or BeginInvoke.
		/// </summary>
		private Thread jl;
		/// <summary>
		/// A System.Windows.Forms.Timer raises Tick on the UI thread through the message loop. Its
		/// handler may touch controls directly, but the window stops responding for as long as the
		/// handler runs.
		/// </summary>
		private System.Windows.Forms.Timer jm;
		/// <summary>
		/// Static field, so one value is shared by all MainForm instances for the life of the
		/// process.
		/// </summary>
		public static byte jp;
		public CpuControl CpuMonitor;
		public DiskPowerControl DiskPower;
		public SmartForm ٯ;
		public DebuggerWindow DebuggerDialog;
		private VoltageTestDialog voltageTestDialog;
		public SensorGraphOverlay sensorGraph;
		private TrayIconOptions trayIconOptions;
		private BatterySettingsForm batterySettingsForm;
		/// <summary>
		/// Static like InstanceMutex, so this monitor reference outlives any single form instance
		/// and is visible to every class that can see MainForm.
		/// </summary>
		public static CpuLoadMonitor ٷ;
		private System.Drawing.Size ٻ;
		private double ټ;
		private bool ٽ;
		private bool پ;
		private bool ٿ;
		private int ڀ;
		private int ڂ;
		private bool ڄ;
		private Thread ډ;
		private long ڤ;
		private long ڥ;
		private int ڦ;
		private int ڧ;
		/// <summary>
		/// Each Icon wraps a native handle. When one of these two fields is replaced, the old icon
		/// still holds its handle until it is disposed.
		/// </summary>
		private Icon _ګ;
		private Icon _ڰ;
		private bool trayTextChanged;
		private bool ۀ;
		private int previousTabIndex;
		private bool ۄ;
		private int ۅ;
		private byte ۆ;
		private int testedCore;
		private bool ۈ;
		private int ۉ;
		private int ۊ;
		private int ۋ;
		private int ی;
		private int secondsLeft;
		private bool ۏ;
		private bool applyingAll;
		private int ۑ;
		private int ے;
		private byte _ۓ;
		private byte kb;
		private byte kd;
		private string ki;
		private int kk;
		private int kl;
		private int km;
		/// <summary>
		/// These two bitmaps, the Graphics and the two pens are disposable GDI+ objects kept across
		/// calls. A Graphics created from a Bitmap has to be disposed before that Bitmap, and
		/// drawing through it after the bitmap is gone throws.
		/// </summary>
		private Bitmap ko;
		private Bitmap kp;
		private Graphics kq;
		private Pen ۥ;
		private Pen ۦ;
		private bool kr;
		private bool ks;
		private bool kt;
		private byte ku;
		private byte kv;
		private byte kw;
		private byte kx;
		private byte ۮ;
		private byte ۯ;
		private byte ky;
		private byte kz;
		private byte la;
		private byte lb;
		private Bitmap lc;
		private PictureBox ld;
		private long le;
		private long lf;
		/// <summary>
		/// Holds TabPage references separately from MainTabs. A page removed from the tab control
		/// stays alive, with its child controls, for as long as this array refers to it.
		/// </summary>
		private TabPage[] allTabPages;
		private Label lh;
		private Label ۺ;
		private PictureBox GraphIcon;
		private Label ۼ;
		private Label li;
		/// <summary>
		/// Public, so other classes can start, stop or change the interval of this UI-thread timer.
		/// </summary>
		public System.Windows.Forms.Timer lj;
		/// <summary>
		/// First of six NotifyIcon fields in this class; each shows its own tray icon while its
		/// Visible property is true. An icon that is not hidden or disposed before exit can stay
		/// drawn in the tray until the pointer passes over it.
		/// </summary>
		public NotifyIcon ThirdStatusIcon;
		/// <summary>
		/// In the usual designer pattern, this container collects non-control components such as
		/// timers and tool tips, so that disposing it releases them together.
		/// </summary>
		private IContainer components;
		private TabControl MainTabs;
		private Label lm;
		private Label ln;
		/// <summary>
		/// Public, so other classes can attach or change tool-tip text on controls.
		/// </summary>
		public ToolTip toolTip;
		private Label lp;
		private Label lq;
		private Button lr;
		private PictureBox ls;
		public Label lt;
		public Label lu;
		public Label lv;
		private PictureBox lw;
		private PictureBox lx;
		public PictureBox ly;
		public CheckBox lz;
		public Label ܐ;
		public Label ma;
		public Label ܒ;
		private Label ܓ;
		private Label ܔ;
		public Label ܕ;
		private Label ܖ;
		private Label ܗ;
		private Label ܘ;
		public Label ܙ;
		private Label ܚ;
		public Label ܛ;
		private PictureBox ܜ;
		private PictureBox ܝ;
		private Label ܞ;
		public Label ܟ;
		private Label ܠ;
		public StickyTextComboBox ܡ;
		public CheckBox ܢ;
		public CheckBox ܣ;
		public StickyTextComboBox ܤ;
		public StickyTextComboBox ܥ;
		public StickyTextComboBox ܦ;
		public PictureBox ܧ;
		public StickyTextComboBox ܨ;
		public StickyTextComboBox ܩ;
		public StickyTextComboBox ܪ;
		public StickyTextComboBox ܫ;
		public StickyTextComboBox ܬ;
		public StickyTextComboBox ܭ;
		public CheckBox ܮ;
		public CheckBox ܯ;
		public StickyTextComboBox mb;
		public StickyTextComboBox mc;
		public CheckBox md;
		public CheckBox me;
		public StickyTextComboBox mf;
		public StickyTextComboBox mg;
		public CheckBox mh;
		public CheckBox mi;
		public StickyTextComboBox mj;
		public StickyTextComboBox mk;
		private Panel ml;
		public NotifyIcon BatteryTrayIcon;
		public NotifyIcon SecondStatusIcon;
		private Label mo;
		private Label mp;
		private Label mq;
		private TabPage ԅ;
		private TabPage mr;
		private TabPage ms;
		private TabPage mt;
		private TabPage mu;
		private TabPage mv;
		private PictureBox mw;
		private PictureBox mx;
		private PictureBox my;
		public PictureBox mz;
		private Label na;
		private Label nb;
		private Label nc;
		public NotifyIcon FirstStatusIcon;
		private Label ݍ;
		private Label ݎ;
		private Label ݏ;
		private Label ݐ;
		private PictureBox ݑ;
		private Label ݒ;
		private Label ݓ;
		private Label ݔ;
		private CheckBox systemTrayIconCheck;
		private Label ݖ;
		private Label ݗ;
		private CheckBox disableOnDcCheck;
		private Label ݙ;
		private CheckBox enableMonitoringCheck;
		private PictureBox SenaryActionBox;
		private Button ݜ;
		private PictureBox ݝ;
		private Label ݞ;
		private Label ݟ;
		private PictureBox QuaternaryActionBox;
		private Label ݡ;
		private PictureBox HelpIcon;
		private PictureBox ݣ;
		private PictureBox SaveIcon;
		private TabPage ݥ;
		private Label ݦ;
		private Label ݧ;
		private PictureBox ݨ;
		private Label ݩ;
		private PictureBox ݪ;
		private StickyTextComboBox acousticCombo;
		public Label ݬ;
		private PictureBox ݭ;
		private StickyTextComboBox apmCombo;
		public Label ݯ;
		private PictureBox ݰ;
		public StickyTextComboBox diskCombo;
		private GroupBox ݲ;
		private Label ݳ;
		private Label diskTempLabel;
		private PictureBox ݵ;
		public Label ݶ;
		public Label ݷ;
		private PictureBox SettingsIcon;
		private PictureBox ݹ;
		private TabPage ӗ;
		private PictureBox ݺ;
		private Label ݻ;
		private PictureBox ݼ;
		private Label ݽ;
		private Label ݾ;
		private PictureBox ݿ;
		private Label ހ;
		private PictureBox ށ;
		private PictureBox ނ;
		private PictureBox ރ;
		public PictureBox ބ;
		private PictureBox ޅ;
		private PictureBox ކ;
		private PictureBox އ;
		public PictureBox ވ;
		public PictureBox މ;
		private Label ފ;
		private Label ދ;
		private Label ތ;
		private Label ލ;
		private PictureBox ގ;
		private PictureBox ޏ;
		/// <summary>
		/// Static, so these two fields hold their values independently of any one MainForm object
		/// and are shared across the whole process.
		/// </summary>
		private static MainForm instance;
		private static bool creatingInstance;
		private PictureBox ޒ;
		private PictureBox ޓ;
		public Label ޔ;
		private StickyTextComboBox ޕ;
		private PictureBox ޖ;
		private PictureBox ޗ;
		private StickyTextComboBox ޘ;
		private Panel ޙ;
		private Label ޚ;
		private CheckBox ޛ;
		private PictureBox ޜ;
		private Label ޝ;
		private CheckBox ޞ;
		private PictureBox ޟ;
		private Panel ޠ;
		private PictureBox ޡ;
		private Label ޢ;
		private Label ޣ;
		private Label ޤ;
		private Label ޥ;
		private PictureBox ne;
		private StickyTextComboBox nf;
		private StickyTextComboBox ng;
		private StickyTextComboBox nh;
		private StickyTextComboBox ni;
		private PictureBox nj;
		private PictureBox nk;
		private PictureBox nl;
		private PictureBox nm;
		private ToolStripMenuItem nn;
		private ToolStripMenuItem no;
		private ToolStripSeparator ޱ;
		private ToolStripSeparator np;
		private ToolStripMenuItem nq;
		private ToolStripMenuItem nr;
		private ToolStripMenuItem ns;
		private ToolStripMenuItem nt;
		private ToolStripMenuItem nu;
		private ToolStripSeparator nv;
		public ToolStripMenuItem BrightnessMenuItem;
		private PictureBox nx;
		private GroupBox ny;
		private PictureBox nz;
		private PictureBox oa;
		public Label ob;
		public Label oc;
		public Label od;
		public Label oe;
		private GroupBox of;
		private Label og;
		private Label oh;
		public Label oi;
		public Label oj;
		public Label ok;
		public Label ol;
		private Label om;
		private Label ߊ;
		private Label ߋ;
		private Label ߌ;
		public Label ߍ;
		public Label ߎ;
		public Label ߏ;
		public Label ߐ;
		public Label ߑ;
		public Label ߒ;
		private PictureBox ߓ;
		private PictureBox ߔ;
		private PictureBox ߕ;
		private PictureBox ߖ;
		public NotifyIcon ChargeTrayIcon;
		public NotifyIcon DischargeTrayIcon;
		private Label ߙ;
		private CheckBox ߚ;
		private Label ߛ;
		private Label ߜ;
		private Label ߝ;
		private CheckBox ߞ;
		private Label ߟ;
		private PictureBox ߠ;
		/// <summary>
		/// Public context menu, so other classes can add, remove or enable its items.
		/// </summary>
		public ContextMenuStrip TrayMenu;
		public Label ߢ;
		public Label ߣ;
		public Label ߤ;
		public Label ߥ;
		public Label ߦ;
		public Label ߧ;
		private PictureBox ߨ;
		public Label ߩ;
		public Label ߪ;
		public PictureBox oo;
		private TabPage op;
		private PictureBox oq;
		private PictureBox os;
		private GroupBox ot;
		public Label ou;
		private PictureBox ov;
		private Label ow;
		private CheckBox ox;
		private Label ߴ;
		private Label ߵ;
		private PictureBox oy;
		private Label oz;
		private PictureBox pa;
		public Label pb;
		private Label ߺ;
		private PictureBox pc;
		private Label pd;
		private Label pe;
		private PictureBox pf;
		private Label pg;
		private PictureBox ࠀ;
		private Label ࠁ;
		private CheckBox ࠂ;
		private Label ࠃ;
		private PictureBox ࠄ;
		public Label ࠅ;
		private GroupBox ࠆ;
		public Label ࠇ;
		public Label ࠈ;
		public Label ࠉ;
		private PictureBox ࠊ;
		private PictureBox ࠋ;
		private PictureBox ࠌ;
		private TrackBar ࠍ;
		private TrackBar ࠎ;
		private TrackBar ࠏ;
		public Label ࠐ;
		public Label ࠑ;
		public Label ࠒ;
		private GroupBox ࠓ;
		private Label ࠔ;
		private CheckBox ࠕ;
		private Label ph;
		private CheckBox pi;
		private Label pj;
		private Label pk;
		private Label ࠚ;
		private Label pl;
		private Label pm;
		private CheckBox pn;
		private GroupBox po;
		public Label pp;
		public Label pq;
		private TrackBar pr;
		private TrackBar ps;
		public Label pt;
		public Label ࠤ;
		private PictureBox pu;
		private PictureBox pv;
		private GroupBox pw;
		private Label ࠨ;
		private Label px;
		private Label py;
		private Label pz;
		private Label qa;
		private Label qb;
		private Label qc;
		private Label qd;
		private Label qe;
		private Label qf;
		private Label qg;
		private Label qh;
		private StickyTextComboBox qi;
		private Label qj;
		private GroupBox qk;
		private PictureBox ql;
		private PictureBox qm;
		private PictureBox qn;
		private Label qo;
		private CheckBox qp;
		/// <summary>
		/// FontDialog.ShowDialog blocks its calling thread until the dialog closes. It therefore
		/// belongs on the UI thread.
		/// </summary>
		public FontDialog qq;
		private TabPage qr;
		private PictureBox qs;
		private PictureBox qt;
		private GroupBox ࡀ;
		private Button ࡁ;
		private GroupBox ࡂ;
		private Label ࡃ;
		private PictureBox ࡄ;
		private PictureBox ࡅ;
		private Label ࡆ;
		private Label ࡇ;
		private Label ࡈ;
		private Label ࡉ;
		private Label ࡊ;
		private Label ࡋ;
		private Label ࡌ;
		private Label ࡍ;
		private Label ࡎ;
		private Label ࡏ;
		private Label ࡐ;
		private Label ࡑ;
		private Label ࡒ;
		private PictureBox ࡓ;
		private GroupBox ࡔ;
		private Label ࡕ;
		private Label ࡖ;
		private PictureBox ࡗ;
		private PictureBox ࡘ;
		private PictureBox qu;
		private PictureBox qv;
		public StickyTextComboBox qw;
		private PictureBox qx;
		private PictureBox qy;
		public StickyTextComboBox qz;
		private GroupBox ra;
		private Label ࡠ;
		private CheckBox ࡡ;
		private PictureBox ࡢ;
		public StickyTextComboBox ࡣ;
		private PictureBox ࡤ;
		private Label ࡥ;
		private Label ࡦ;
		private Label ࡧ;
		private CheckBox ࡨ;
		private PictureBox ࡩ;
		public StickyTextComboBox ࡪ;
		private PictureBox rb;
		private Label rd;
		private Button re;
		private Panel rf;
		private CheckBox rg;
		public PictureBox PrimaryActionBox;
		private Label ࡱ;
		private Label ࡲ;
		private PictureBox ࡳ;
		private PictureBox ࡴ;
		private PictureBox ࡵ;
		private PictureBox ࡶ;
		/// <summary>
		/// Public like most combo boxes here, so other classes can read or set its selection
		/// directly rather than through methods of this form.
		/// </summary>
		public StickyTextComboBox ComboBox_TurboMode;
		private StickyTextComboBox dcSpeedCombo;
		private StickyTextComboBox acSpeedCombo;
		private Panel powerPlanPanel;
		private PictureBox ࡻ;
		private GroupBox ࡼ;
		private Label ࡽ;
		private GroupBox powerPlanStateGroup;
		private PictureBox ࡿ;
		private Label ࢀ;
		private PictureBox ࢁ;
		private PictureBox ࢂ;
		private StickyTextComboBox powerPlanCombo;
		private Label ࢄ;
		private CheckBox ࢅ;
		private Label dcMaxStateLabel;
		private Label dcMinStateLabel;
		private Label rh;
		private Label ࢉ;
		private Label acMaxStateLabel;
		private Label acMinStateLabel;
		private Label ࢌ;
		private Label ࢍ;
		private Label ࢎ;
		private Label ri;
		private Label rj;
		private Label rk;
		private Label rl;
		private Label rm;
		private Panel rn;
		public Label ro;
		public Label rp;
		public Label rq;
		public Label rr;
		private CheckBox rs;
		public Label rt;
		public PictureBox ru;
		public Label rv;
		public Label rw;
		public Label rx;
		public Label ry;
		public Label ࢠ;
		public Label ࢡ;
		public Label ࢢ;
		public Label ࢣ;
		public Label ࢤ;
		public Label ࢥ;
		public Label ࢦ;
		public Label ࢧ;
		public PictureBox TertiaryActionBox;
		public Label ࢩ;
		public Label ࢪ;
		public Label ࢫ;
		public Label ࢬ;
		public Label ࢭ;
		public Label ࢮ;
		public Label ࢯ;
		public Label ࢰ;
		public Label ࢱ;
		private CheckBox ࢲ;
		/// <summary>
		/// The last field, a public GroupBox, so other classes can show, hide or move it along with
		/// its child controls.
		/// </summary>
		public GroupBox ࢳ;
	}
}
