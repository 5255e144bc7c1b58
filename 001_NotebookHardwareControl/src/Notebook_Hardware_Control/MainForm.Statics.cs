/*
 * Holds MainForm's shared static state: a lazily rebuilt singleton, public status flags, byte
 * buffers and chains of private delegates. Each chained delegate wraps another delegate's Invoke,
 * so calling the outer one runs the method at the end of its chain. Static fields initialize in
 * declaration order, so each wrapper must be declared after the delegate it wraps.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Five public, writable strings shared across the process; any caller can replace them at
        /// run time.
        /// </summary>
        public static class Placeholders
        {
            public static string PlaceholderA = "";

            public static string PlaceholderB = "";

            public static string PlaceholderC = "";

            public static string PlaceholderD = "";

            public static string PlaceholderE = "";
        }

        private delegate void RefreshAction();

        private delegate bool StateQuery();

        /// <summary>
        /// The ref parameter lets the target change the caller's byte in place as well as return a
        /// byte.
        /// </summary>
        private delegate byte XorByteTransform(ref byte xor_data);

        /// <summary>
        /// Taking the array by ref lets the target swap in a different array, not just edit its
        /// contents.
        /// </summary>
        private delegate void KeyUpdater(ref byte[] validKey);

        private delegate bool BoolCondition();

        private delegate bool ReadyCheck();

        private delegate bool IndexCheck(int index);

        private delegate bool ConditionCheck();

        private delegate void ApplyAction();

        private delegate bool ByteCondition(int index);

        private delegate void RefreshAction2();

        private delegate bool ProfileFlagSource();

        private delegate void DetectionResetAction();

        private delegate bool DoneCheck();

        private delegate void ResetAction();

        private delegate void FlushAction();

        private delegate byte[] KeyProvider();

        private delegate byte[] KeyReader();

        private delegate bool LockCheck();

        private delegate bool UnlockCheck();

        private delegate bool ValidCheck();

        private delegate bool ActiveCheck();

        public static MainForm Instance
        {
            get
            {
                // A disposed form cannot be shown again, so a closed instance is replaced by a new
                // one rather than returned.
                if (instance == null || instance.IsDisposed)
                {
                    // creatingInstance is true only while the constructor call on the next line
                    // runs.
                    creatingInstance = true;
                    instance = new MainForm();
                    creatingInstance = false;
                }
                return instance;
            }
        }

        public static bool IsAdmin = false;

        public static bool IsConnected = false;

        public static bool IsActive = false;

        /// <summary>
        /// Captured once when the class initializes and reused afterwards.
        /// </summary>
        public static Process CurrentProcess = Process.GetCurrentProcess();

        public static string AppDirectory = null;

        public static bool ConfirmDialogs = false;

        private static bool hasInvalidArgs = false;

        public static bool Initialized = false;

        public static IntPtr WindowHandle = IntPtr.Zero;

        public static Type ResourceType = null;

        public static bool IsLocked = false;

        public static bool IsDirty = false;

        public static bool DialogOpen = false;

        public static bool IsSelected = false;

        private static bool initFlag = false;

        private static bool checkFlag = false;

        private static bool resultFlag = false;

        private static byte[] keyBuffer = null;

        private static bool keyLoaded = false;

        private static IndexCheck indexCheck = new IndexCheck(MainForm.GetFlag);

        /// <summary>
        /// Wraps indexCheck.Invoke, so a call reaches GetFlag; indexCheck must already hold a
        /// delegate when this initializer runs, which its earlier declaration ensures.
        /// </summary>
        private static ByteCondition byteCondition = new ByteCondition(MainForm.indexCheck.Invoke);

        private static KeyProvider keyProvider = new KeyProvider(MainForm.GetBuffer);

        private static KeyReader keyReader = new KeyReader(MainForm.keyProvider.Invoke);

        private static byte[] xorBuffer = null;

        /// <summary>
        /// Binds to the delegate held in LicenseManager.NextKeyCallback when MainForm initializes,
        /// so that field must be non-null by then, and assigning it a new delegate later does not
        /// change xorTransform.
        /// </summary>
        private static XorByteTransform xorTransform = new XorByteTransform(LicenseManager.NextKeyCallback.Invoke);

        private static KeyUpdater keyUpdater = new KeyUpdater(MainForm.SetBuffer);

        private static byte[] signatureBuffer = new byte[24];

        private static ReadyCheck readyCheck = new ReadyCheck(MainForm.ProcessBuffer);

        /// <summary>
        /// Calling boolCondition goes through readyCheck to ProcessBuffer.
        /// </summary>
        private static BoolCondition boolCondition = new BoolCondition(MainForm.readyCheck.Invoke);

        private static bool pollingStarted = false;

        private static bool enabledFlag = true;

        private static bool firstRun = true;

        private static LockCheck lockCheck = new LockCheck(MainForm.CheckLock);

        private static UnlockCheck unlockCheck = new UnlockCheck(MainForm.lockCheck.Invoke);

        /// <summary>
        /// doneCheck reaches CheckLock through unlockCheck and lockCheck.
        /// </summary>
        private static DoneCheck doneCheck = new DoneCheck(MainForm.unlockCheck.Invoke);

        private static ValidCheck validCheck = new ValidCheck(MainForm.MatchesSignature);

        private static ProfileFlagSource profileFlagSource = new ProfileFlagSource(MainForm.validCheck.Invoke);

        /// <summary>
        /// stateQuery resolves through profileFlagSource and validCheck to MatchesSignature.
        /// </summary>
        private static StateQuery stateQuery = new StateQuery(MainForm.profileFlagSource.Invoke);

        private static ActiveCheck activeCheck = new ActiveCheck(MainForm.ValidateBuffer);

        /// <summary>
        /// conditionCheck passes through activeCheck to ValidateBuffer.
        /// </summary>
        private static ConditionCheck conditionCheck = new ConditionCheck(MainForm.activeCheck.Invoke);

        private static ResetAction resetAction = new ResetAction(MainForm.RunPollingLoop);

        private static ApplyAction applyAction = new ApplyAction(MainForm.resetAction.Invoke);

        private static RefreshAction2 refreshAction2 = new RefreshAction2(MainForm.applyAction.Invoke);

        private static FlushAction flushAction = new FlushAction(MainForm.refreshAction2.Invoke);

        private static DetectionResetAction detectionResetAction = new DetectionResetAction(MainForm.flushAction.Invoke);

        /// <summary>
        /// Outermost link of the longest chain: invoking refreshAction runs RunPollingLoop after
        /// passing through detectionResetAction, flushAction, refreshAction2, applyAction and
        /// resetAction.
        /// </summary>
        private static RefreshAction refreshAction = new RefreshAction(MainForm.detectionResetAction.Invoke);
    }
}
