/*
 * Draws a battery gauge, with either a charge percentage or a remaining-time readout, into a small
 * window parented to the Windows taskbar, and narrows the taskbar's rebar to make room for it
 * beside the notification area. TryAttach finds the three taskbar windows, loads the artwork,
 * draws once and wires the mouse events. Each RefreshOverlay call checks the taskbar on every
 * fifth call and then goes through DrawBattery, which rebuilds the picture only when the level,
 * readout or power state changed or a redraw is forced. On Vista and later one OverlayForm holds
 * the image; earlier systems pair a TransparentPanel for input with a LayeredOverlay for the
 * picture. All state is static, and Release tears it down and gives the rebar its width back.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    public static class TaskbarBatteryOverlay
    {
        /// <summary>
        /// X offset in the gauge image where the first bar segment is drawn; segments advance one
        /// pixel per slot from here.
        /// </summary>
        private const int BarLeft = 8;
        /// <summary>
        /// Extra shift applied to the empty segments so that they start after the level marker
        /// instead of underneath it.
        /// </summary>
        private const int MarkerWidth = 4;
        /// <summary>
        /// Number of DrawBattery calls in the two-window layout after which a full redraw is forced
        /// even if nothing changed.
        /// </summary>
        private const int RedrawInterval = 30;
        /// <summary>
        /// Gap in pixels left between the gauge and the notification area when positioning it.
        /// </summary>
        private const int TrayMargin = 4;

        /// <summary>
        /// Set only after the taskbar windows are found and cleared by Release or a failed attach;
        /// RefreshOverlay and PositionWindows do nothing while it is false.
        /// </summary>
        public static bool IsRunning = false;

        /// <summary>
        /// True on Vista or later, where a single OverlayForm shows the gauge; false selects the
        /// TransparentPanel plus LayeredOverlay pair.
        /// </summary>
        public static bool IsSingleLayout = false;

        private static OverlayForm overlayForm = null;
        private static LayeredOverlay layeredOverlay = null;
        private static TransparentPanel transparentPanel = null;
        /// <summary>
        /// Background artwork; its size sets the size of every overlay window, and each redraw
        /// starts from a copy of it.
        /// </summary>
        private static Bitmap topimg = null;
        private static Bitmap levelMarker = null;
        private static Bitmap emptySegment = null;
        private static Bitmap filledSegment = null;
        private static Bitmap chargingIcon = null;
        private static Bitmap idleIcon = null;
        private static Bitmap alertIcon = null;
        /// <summary>
        /// Glyph strip holding the digits, the percent sign and the time separator, cut up by
        /// GetDigit, GetPercent and GetMinsec.
        /// </summary>
        private static Bitmap dig_light = null;
        /// <summary>
        /// Latest composed gauge image, replaced on each full redraw.
        /// </summary>
        private static Bitmap canvas = null;
        /// <summary>
        /// Counts RefreshOverlay calls so the taskbar handle is re-validated only on every fifth
        /// call.
        /// </summary>
        private static int mCheckCount = 0;

        /// <summary>
        /// Tick count after which RefreshOverlay hides the balloon; 0 means no pending hide.
        /// </summary>
        private static int mTime = 0;
        /// <summary>
        /// Hover delay timer; TryAttach sets it to 500 ms, and it is stopped by every tick, so it
        /// fires at most once per hover.
        /// </summary>
        private static System.Windows.Forms.Timer mTimer = new System.Windows.Forms.Timer();
        private static bool mTipShown = false;
        private static int mLastPercent = -1;
        /// <summary>
        /// Starts at uint.MaxValue, the same value that DrawBattery treats as having no remaining
        /// time to show.
        /// </summary>
        private static uint mLastTime = 4294967295u;
        /// <summary>
        /// Starting values 255, true and -1 are meant to differ from real readings, so the first
        /// comparisons in DrawBattery see a change.
        /// </summary>
        private static byte mLastState = 255;
        private static bool mLastFlag = true;
        private static int mLastLevel = -1;
        /// <summary>
        /// Redraw countdown for the two-window layout; DrawBattery increments it and forces a
        /// redraw once it passes RedrawInterval.
        /// </summary>
        private static int mRedrawCount = 0;
        /// <summary>
        /// Handles of the taskbar (Shell_TrayWnd), its rebar (ReBarWindow32) and its notification
        /// area (TrayNotifyWnd), filled by FindTaskbar.
        /// </summary>
        public static IntPtr TaskbarHandle = IntPtr.Zero;
        public static IntPtr RebarHandle = IntPtr.Zero;

        public static IntPtr TrayNotifyHandle = IntPtr.Zero;

        private static Interop.NativeMethods.NativeRect taskbarRect = default(Interop.NativeMethods.NativeRect);
        private static Interop.NativeMethods.NativeRect rebarRect = default(Interop.NativeMethods.NativeRect);
        private static Interop.NativeMethods.NativeRect trayRect = default(Interop.NativeMethods.NativeRect);
        /// <summary>
        /// Rebar rectangle as it was right after the last move; PositionWindows skips repositioning
        /// while the current rectangle matches it.
        /// </summary>
        private static Interop.NativeMethods.NativeRect savedRebarRect = default(Interop.NativeMethods.NativeRect);
        /// <summary>
        /// Orientation from the last IsHorizontal call, read by SetBatteryInfo to pick the balloon
        /// offset.
        /// </summary>
        private static bool isHorizontal = false;

        /// <summary>
        /// Returns true only if every step succeeds; any exception clears IsRunning and returns
        /// false. The menu is attached to whichever window receives input.
        /// </summary>
        public static bool TryAttach(ContextMenuStrip menu)
        {
            bool attached = false;
            try
            {
                // Without all three taskbar handles nothing can be parented or positioned, so
                // attach stops here.
                if (!FindTaskbar())
                {
                    IsRunning = false;
                    return false;
                }

                IsRunning = true;
                // Resetting the cached percent and level makes the first DrawBattery treat its
                // values as new.
                mLastPercent = -1;
                mLastLevel = -1;
                IsSingleLayout = OsDetector.IsAtLeast(OsDetector.WindowsVersion.WindowsVista);

                // Loads each image as a resource located through MainForm.ResourceType; all must
                // exist before DrawBattery, which copies topimg and draws the others onto it.
                topimg = new Bitmap(MainForm.ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 980813808)));
                levelMarker = new Bitmap(MainForm.ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 1172041506)));
                emptySegment = new Bitmap(MainForm.ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 1543989755)));
                filledSegment = new Bitmap(MainForm.ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 562315429)));
                chargingIcon = new Bitmap(MainForm.ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 966363354)));
                idleIcon = new Bitmap(MainForm.ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 1230070538)));
                alertIcon = new Bitmap(MainForm.ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 575901381)));
                dig_light = new Bitmap(MainForm.ResourceType, string.Intern(Literals.StringUnpacker.Unpack("", 760200582)));

                if (!IsSingleLayout)
                {
                    // The panel must exist before DrawBattery, because the layered overlay is
                    // positioned from the panel's Left and Top.
                    transparentPanel = new TransparentPanel(topimg.Width, topimg.Height);
                    transparentPanel.ContextMenuStrip = menu;
                    Interop.NativeMethods.SetParent(transparentPanel.Handle, TaskbarHandle);
                }

                // Forced first draw; in the single layout this is what creates overlayForm, so the
                // event wiring below must come after it. If the draw failed, overlayForm is still
                // null and the wiring throws into the outer catch.
                DrawBattery(true);

                if (IsSingleLayout)
                {
                    overlayForm.MouseHover += new EventHandler(Taskbar_MouseHover);
                    overlayForm.MouseLeave += new EventHandler(Taskbar_MouseLeave);
                    overlayForm.MouseDown += new MouseEventHandler(Taskbar_MouseDown);
                    overlayForm.DoubleClick += new EventHandler(Taskbar_DoubleClick);
                    overlayForm.ContextMenuStrip = menu;
                }
                else
                {
                    transparentPanel.MouseHover += new EventHandler(Taskbar_MouseHover);
                    transparentPanel.MouseLeave += new EventHandler(Taskbar_MouseLeave);
                    transparentPanel.MouseDown += new MouseEventHandler(Taskbar_MouseDown);
                    transparentPanel.DoubleClick += new EventHandler(Taskbar_DoubleClick);
                    // Both windows of the pair get the same handlers, so hover and clicks behave
                    // alike on either.
                    layeredOverlay.MouseHover += new EventHandler(Taskbar_MouseHover);
                    layeredOverlay.MouseLeave += new EventHandler(Taskbar_MouseLeave);
                    layeredOverlay.MouseDown += new MouseEventHandler(Taskbar_MouseDown);
                    layeredOverlay.DoubleClick += new EventHandler(Taskbar_DoubleClick);
                    layeredOverlay.ContextMenuStrip = menu;
                }

                mTimer.Tick += new EventHandler(MTimer_Tick);
                mTimer.Interval = 500;
                AttachedTaskbar.set_ᒃ(TaskbarHandle);
                attached = true;
            }
            catch
            {
                IsRunning = false;
                attached = false;
            }
            return attached;
        }

        /// <summary>
        /// Calling it when not running does nothing. Each teardown group has its own empty catch,
        /// so a failure while disposing windows or bitmaps does not stop the rebar from being
        /// restored.
        /// </summary>
        public static void Release()
        {
            if (IsRunning)
            {
                IsRunning = false;
                if (!IsSingleLayout)
                {
                    try
                    {
                        layeredOverlay.Dispose();
                        transparentPanel.Dispose();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    try
                    {
                        overlayForm.Dispose();
                    }
                    catch
                    {
                    }
                }
                try
                {
                    topimg.Dispose();
                    levelMarker.Dispose();
                    emptySegment.Dispose();
                    filledSegment.Dispose();
                    chargingIcon.Dispose();
                    idleIcon.Dispose();
                    alertIcon.Dispose();
                    dig_light.Dispose();
                    canvas.Dispose();
                }
                catch
                {
                }
                // Nulling the fields lets the next TryAttach and DrawBattery create fresh windows,
                // because DrawBattery builds an overlay only when its field is null.
                layeredOverlay = null;
                overlayForm = null;
                transparentPanel = null;
                topimg = null;
                levelMarker = null;
                emptySegment = null;
                filledSegment = null;
                chargingIcon = null;
                idleIcon = null;
                alertIcon = null;
                dig_light = null;
                canvas = null;
                try
                {
                    // Widens the rebar back up to the notification area, undoing the space taken
                    // in PositionWindows.
                    RestoreRebar();
                }
                catch
                {
                }
                AttachedTaskbar.remove_ᒅ();
            }
        }

        /// <summary>
        /// Hides an expired balloon, re-validates the taskbar every fifth call, then draws; force
        /// is passed to DrawBattery, which may also force a redraw itself.
        /// </summary>
        public static void RefreshOverlay(bool force)
        {
            if (!IsRunning)
            {
                return;
            }
            // mTime is set by a left click to 250 ms ahead, so the balloon closes shortly after
            // the click.
            if (mTime != 0 && mTime < Environment.TickCount)
            {
                mTime = 0;
                HideBatteryInfo();
            }
            mCheckCount++;
            if (mCheckCount >= 5)
            {
                mCheckCount = 0;
                // A false result means the overlay was released, so drawing must not continue on
                // freed objects.
                if (!CheckTaskbar())
                {
                    return;
                }
            }
            DrawBattery(force);
        }

        /// <summary>
        /// Sets the countdown so a forced redraw happens after value + 1 more DrawBattery calls;
        /// for example, value 0 sets 30, and the next call raises it to 31 and forces a redraw.
        /// </summary>
        public static void SetCountdown(int value)
        {
            mRedrawCount = RedrawInterval - value;
        }

        /// <summary>
        /// Any click cancels a pending hover balloon. A left click schedules the hide 250 ms ahead,
        /// and other buttons hide it at once.
        /// </summary>
        private static void Taskbar_MouseDown(object sender, MouseEventArgs args)
        {
            try
            {
                mTimer.Stop();
                mTimer.Enabled = false;
                if (args.Button == MouseButtons.Left)
                {
                    mTime = Environment.TickCount + 250;
                }
                else
                {
                    HideBatteryInfo();
                    mTime = 0;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Cancels the balloon and timer, then posts the application's message to the main window
        /// with wParam 0xFFFF0000 and an lParam of 2 or 1 depending on MainForm.ConfirmDialogs.
        /// </summary>
        private static void Taskbar_DoubleClick(object sender, EventArgs args)
        {
            try
            {
                mTime = 0;
                mTimer.Stop();
                mTimer.Enabled = false;
                if (MainForm.ConfirmDialogs)
                {
                    Interop.NativeMethods.PostMessage(MainForm.WindowHandle, WindowMessages.MessageId, 0xFFFF0000u, 2u);
                }
                else
                {
                    Interop.NativeMethods.PostMessage(MainForm.WindowHandle, WindowMessages.MessageId, 0xFFFF0000u, 1u);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Starts the 500 ms delay before the balloon appears; resetting the countdown to
        /// RedrawInterval makes the next DrawBattery in the two-window layout force a full redraw.
        /// </summary>
        private static void Taskbar_MouseHover(object sender, EventArgs args)
        {
            try
            {
                mTimer.Enabled = true;
                mTimer.Start();
                mRedrawCount = RedrawInterval;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops the timer first so the balloon is requested only once per hover.
        /// </summary>
        private static void MTimer_Tick(object sender, EventArgs args)
        {
            mTimer.Stop();
            mTimer.Enabled = false;
            SetBatteryInfo();
        }

        private static void Taskbar_MouseLeave(object sender, EventArgs args)
        {
            try
            {
                mTimer.Stop();
                mTimer.Enabled = false;
                HideBatteryInfo();
            }
            catch
            {
            }
        }

        /// <summary>
        /// mTipShown makes this a no-op while a balloon is already up, so repeated ticks do not
        /// stack balloons.
        /// </summary>
        private static void SetBatteryInfo()
        {
            try
            {
                if (mTipShown)
                {
                    return;
                }

                string text = "Battery Status: " + MainForm.Placeholders.PlaceholderA
                    + "\nBattery Charge: " + MainForm.Placeholders.PlaceholderB + MainForm.Placeholders.PlaceholderC
                    + "\nBattery Life Time: " + MainForm.Placeholders.PlaceholderD
                    + "\nAC Line Status: " + MainForm.Placeholders.PlaceholderE;

                // Offset depends on the last measured taskbar orientation: -13 for a horizontal
                // taskbar, 2 for a vertical one.
                int offset = isHorizontal ? -13 : 2;
                int icon = 1;
                // Balloon icon 2 is used when pendingByteValue is 1 or 2, and icon 1 otherwise.
                if (BatterySettingsForm.pendingByteValue == 1 || BatterySettingsForm.pendingByteValue == 2)
                {
                    icon = 2;
                }

                if (IsSingleLayout)
                {
                    AlertHelper.ShowBalloonTip(overlayForm, icon, "Battery Information", text, 8, offset);
                }
                else
                {
                    AlertHelper.ShowBalloonTip(transparentPanel, icon, "Battery Information", text, 8, offset);
                }
                mTipShown = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears mTipShown only after a successful hide, so a failed hide leaves the balloon
        /// counted as shown.
        /// </summary>
        private static void HideBatteryInfo()
        {
            try
            {
                if (mTipShown)
                {
                    AlertHelper.HideBalloonTip();
                    mTipShown = false;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decides whether the picture is out of date, and if so composes bar, status icon and
        /// readout onto a copy of topimg and hands it to the overlay; otherwise only repositions.
        /// Any exception is swallowed, leaving the previous picture.
        /// </summary>
        private static void DrawBattery(bool force)
        {
            Graphics graphics = null;
            try
            {
                // Only the two-window layout uses the periodic forced redraw.
                if (!IsSingleLayout)
                {
                    mRedrawCount++;
                    if (mRedrawCount > RedrawInterval)
                    {
                        mRedrawCount = 0;
                        force = true;
                    }
                }

                // Changes to remaining time or percent force a redraw only when that readout is
                // enabled, since otherwise they do not change the picture.
                if (BatterySettingsForm.tbLifeTimeChecked && mLastTime != BatteryMonitor.CurrentStatus.TimeRemaining)
                {
                    mLastTime = BatteryMonitor.CurrentStatus.TimeRemaining;
                    force = true;
                }

                if (BatterySettingsForm.tbChargeChecked && mLastPercent != BatteryMonitor.CurrentStatus.Percent)
                {
                    mLastPercent = BatteryMonitor.CurrentStatus.Percent;
                    force = true;
                }

                // A change in pendingByteValue or AC power changes the status icon, so it forces a
                // redraw.
                if (BatterySettingsForm.pendingByteValue != mLastState || BatteryMonitor.OnAcPower != mLastFlag)
                {
                    mLastState = BatterySettingsForm.pendingByteValue;
                    mLastFlag = BatteryMonitor.OnAcPower;
                    force = true;
                }

                // Level is the number of filled slots out of 20, one per 5 percent: 57% gives 11
                // and 100% gives 20. A percent above 100 gives level 0.
                int level = 0;
                if (BatteryMonitor.CurrentStatus.Percent <= 100)
                {
                    level = BatteryMonitor.CurrentStatus.Percent / 5;
                }

                // With an unchanged level and nothing forcing a redraw, the image is kept and only
                // the window placement is checked.
                if (mLastLevel == level && !force)
                {
                    PositionWindows(false);
                    return;
                }
                mLastLevel = level;

                canvas = new Bitmap(topimg);
                graphics = Graphics.FromImage(canvas);
                graphics.SmoothingMode = SmoothingMode.HighQuality;
                graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;

                // Example for level 11: the marker goes at x 19, filled segments at x 8 to 18, and
                // the 9 empty slots at x 23 to 31, so filled and empty together always make 20
                // slots.
                graphics.DrawImage(levelMarker, level + BarLeft, 0);
                for (int i = 0; i < level; i++)
                {
                    graphics.DrawImage(filledSegment, i + BarLeft, 0);
                }
                for (int i = level; i < 20; i++)
                {
                    graphics.DrawImage(emptySegment, i + BarLeft + MarkerWidth, 0);
                }

                // Icon priority: the alert icon when auxByteValue is 5 or 1, else the idle icon
                // when off AC power, else the charging icon when pendingByteValue is 3 or 4;
                // otherwise no icon is drawn.
                if (BatterySettingsForm.auxByteValue == 5 || BatterySettingsForm.auxByteValue == 1)
                {
                    graphics.DrawImage(alertIcon, 0, 0);
                }
                else if (!BatteryMonitor.OnAcPower)
                {
                    graphics.DrawImage(idleIcon, 0, 0);
                }
                else if (BatterySettingsForm.pendingByteValue == 3 || BatterySettingsForm.pendingByteValue == 4)
                {
                    graphics.DrawImage(chargingIcon, 0, 0);
                }

                // The charge readout wins when both readouts are enabled; a percent above 100
                // draws no digits.
                if (BatterySettingsForm.tbChargeChecked)
                {
                    if (BatteryMonitor.CurrentStatus.Percent <= 100)
                    {
                        // Digits are 5 px apart and the percent sign stays at x 20 except for 100,
                        // which needs a third digit and moves it to x 22. For example, 57 puts '5'
                        // at 10, '7' at 15 and '%' at 20.
                        if (BatteryMonitor.CurrentStatus.Percent == 100)
                        {
                            graphics.DrawImageUnscaled(GetDigit(BatteryMonitor.CurrentStatus.Percent / 100u), 7, 7);
                            graphics.DrawImageUnscaled(GetDigit((uint)(BatteryMonitor.CurrentStatus.Percent / 10) % 10u), 12, 7);
                            graphics.DrawImageUnscaled(GetDigit(BatteryMonitor.CurrentStatus.Percent % 10u), 17, 7);
                            graphics.DrawImageUnscaled(GetPercent(), 22, 7);
                        }
                        else if (BatteryMonitor.CurrentStatus.Percent < 10)
                        {
                            graphics.DrawImageUnscaled(GetDigit(BatteryMonitor.CurrentStatus.Percent), 15, 7);
                            graphics.DrawImageUnscaled(GetPercent(), 20, 7);
                        }
                        else
                        {
                            graphics.DrawImageUnscaled(GetDigit(BatteryMonitor.CurrentStatus.Percent / 10u), 10, 7);
                            graphics.DrawImageUnscaled(GetDigit(BatteryMonitor.CurrentStatus.Percent % 10u), 15, 7);
                            graphics.DrawImageUnscaled(GetPercent(), 20, 7);
                        }
                    }
                }
                else if (BatterySettingsForm.tbLifeTimeChecked && BatteryMonitor.CurrentStatus.TimeRemaining != uint.MaxValue)
                {
                    // TimeRemaining is divided by 60 as seconds. For example, 5400 gives 90
                    // minutes, shown as 01:30. With 100 or more hours, the tens digit is clamped
                    // to 9 by GetDigit.
                    uint totalMinutes = BatteryMonitor.CurrentStatus.TimeRemaining / 60u;
                    uint minutes = totalMinutes % 60u;
                    uint hours = totalMinutes / 60u;
                    graphics.DrawImageUnscaled(GetDigit(hours / 10u), 7, 7);
                    graphics.DrawImageUnscaled(GetDigit(hours % 10u), 12, 7);
                    graphics.DrawImageUnscaled(GetMinsec(), 17, 7);
                    graphics.DrawImageUnscaled(GetDigit(minutes / 10u), 19, 7);
                    graphics.DrawImageUnscaled(GetDigit(minutes % 10u), 24, 7);
                }

                graphics.Flush();

                // The overlay window is created on the first draw and afterwards only given the
                // new canvas.
                if (IsSingleLayout)
                {
                    if (overlayForm == null)
                    {
                        overlayForm = new OverlayForm(topimg.Width, topimg.Height);
                        Interop.NativeMethods.SetParent(overlayForm.Handle, TaskbarHandle);
                        overlayForm.BringToFront();
                        overlayForm.ᑣ = canvas;
                        overlayForm.Visible = true;
                    }
                    else
                    {
                        overlayForm.ᑣ = canvas;
                    }
                }
                else
                {
                    if (layeredOverlay != null)
                    {
                        // An existing layered overlay is redrawn at the panel's position with full
                        // opacity (255).
                        layeredOverlay.SetBitmap(canvas, byte.MaxValue, transparentPanel.Left, transparentPanel.Top);
                    }
                    else
                    {
                        layeredOverlay = new LayeredOverlay(topimg.Width, topimg.Height);
                        Interop.NativeMethods.SetParent(layeredOverlay.Handle, TaskbarHandle);
                        layeredOverlay.SetBitmap(canvas, byte.MaxValue);
                        layeredOverlay.BringToFront();
                        layeredOverlay.Show();
                    }
                }

                // Passing force makes a redraw also re-run the full layout, even if the rebar has
                // not moved.
                PositionWindows(force);
                graphics.Dispose();
                graphics = null;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Digits 0 to 4 sit on the top row of dig_light and 5 to 9 on the row starting at y 7,
        /// each 4x7 px. For example, 7 maps to x 8, y 7, and values above 9 are clamped to 9. Each
        /// call returns a new bitmap.
        /// </summary>
        private static Bitmap GetDigit(uint n)
        {
            int row = 0;
            if (n > 4u)
            {
                row = 7;
                if (n > 9u)
                {
                    n = 9u;
                }
                n -= 5u;
            }
            Rectangle srcRect = new Rectangle((int)n * 4, row, 4, 7);
            return dig_light.Clone(srcRect, PixelFormat.Format32bppArgb);
        }

        /// <summary>
        /// The percent sign is the 7x7 cell at x 20 on the top row of the glyph strip.
        /// </summary>
        private static Bitmap GetPercent()
        {
            Rectangle srcRect = new Rectangle(20, 0, 7, 7);
            return dig_light.Clone(srcRect, PixelFormat.Format32bppArgb);
        }

        /// <summary>
        /// The time separator is a 1-px-wide column at x 21 on the second row.
        /// </summary>
        private static Bitmap GetMinsec()
        {
            Rectangle srcRect = new Rectangle(21, 7, 1, 7);
            return dig_light.Clone(srcRect, PixelFormat.Format32bppArgb);
        }

        /// <summary>
        /// Each window is looked up inside the previous one and the search stops at the first one
        /// not found; handles found before a failure stay stored.
        /// </summary>
        private static bool FindTaskbar()
        {
            TaskbarHandle = FindChild("Shell_TrayWnd", IntPtr.Zero);
            if (TaskbarHandle == IntPtr.Zero)
            {
                return false;
            }

            RebarHandle = FindChild("ReBarWindow32", TaskbarHandle);
            if (RebarHandle == IntPtr.Zero)
            {
                return false;
            }

            TrayNotifyHandle = FindChild("TrayNotifyWnd", TaskbarHandle);
            if (TrayNotifyHandle == IntPtr.Zero)
            {
                return false;
            }

            return true;
        }

        private static IntPtr FindChild(string className, IntPtr parent)
        {
            // Returns the first window of that class under parent (the desktop for IntPtr.Zero),
            // or IntPtr.Zero if there is none.
            return Interop.NativeMethods.FindWindowEx(parent, IntPtr.Zero, className, null);
        }

        /// <summary>
        /// A taskbar handle that no longer matches a fresh lookup means the taskbar window was
        /// replaced. If the new one is found, the handles are refreshed and the overlay is
        /// released, returning false; re-attaching needs another TryAttach. If no taskbar is found,
        /// drawing continues.
        /// </summary>
        private static bool CheckTaskbar()
        {
            if (TaskbarHandle != FindChild("Shell_TrayWnd", IntPtr.Zero))
            {
                if (FindTaskbar())
                {
                    Release();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Positions the overlay and narrows the rebar so the gauge sits between the rebar and the
        /// notification area. The work is skipped while the rebar rectangle still matches the saved
        /// one, unless forced.
        /// </summary>
        public static void PositionWindows(bool force)
        {
            if (!IsRunning)
            {
                return;
            }

            Interop.NativeMethods.GetWindowRect(RebarHandle, ref rebarRect);
            if (!force
                && savedRebarRect.Bottom == rebarRect.Bottom
                && savedRebarRect.Left == rebarRect.Left
                && savedRebarRect.Right == rebarRect.Right
                && savedRebarRect.Top == rebarRect.Top)
            {
                if (IsSingleLayout)
                {
                    overlayForm.ᑥ(rebarRect);
                }
                return;
            }

            Interop.NativeMethods.GetWindowRect(TaskbarHandle, ref taskbarRect);
            Interop.NativeMethods.GetWindowRect(TrayNotifyHandle, ref trayRect);

            if (IsHorizontal(rebarRect))
            {
                // Horizontal case: the rebar ends topimg.Width + 8 px before the tray. For
                // example, with the tray's left at 1700, the rebar's left at 60 and a 32-px image,
                // the width is 1600. The gauge sits 4 px left of the tray and is centered in the
                // tray's height.
                int left = rebarRect.Left + taskbarRect.Left;
                int width = trayRect.Left - rebarRect.Left - topimg.Width - 8;
                int top = 0;
                int height = rebarRect.Bottom - rebarRect.Top;
                Point location = new Point(trayRect.Left - topimg.Width - TrayMargin, (trayRect.Bottom - trayRect.Top - topimg.Height) / 2);
                if (IsSingleLayout)
                {
                    overlayForm.Location = location;
                }
                else
                {
                    transparentPanel.Location = location;
                    // The layered overlay is offset by the tray's top, while the panel uses the
                    // location unchanged.
                    layeredOverlay.Location = new Point(location.X, location.Y + trayRect.Top);
                }
                Interop.NativeMethods.MoveWindow(RebarHandle, left, top, width, height, true);
            }
            else
            {
                // Vertical case: the rebar keeps the tray's width and ends topimg.Height + 8 px
                // above the tray, and the gauge is centered horizontally 4 px above the tray.
                int left = 0;
                int width = trayRect.Right - trayRect.Left;
                int top = rebarRect.Top + taskbarRect.Top;
                int height = trayRect.Top - rebarRect.Top - topimg.Height - 8;
                Point location = new Point((trayRect.Right - trayRect.Left - topimg.Width) / 2, trayRect.Top - topimg.Height - TrayMargin);
                if (IsSingleLayout)
                {
                    overlayForm.Location = location;
                }
                else
                {
                    transparentPanel.Location = location;
                    layeredOverlay.Location = new Point(location.X + trayRect.Left, location.Y);
                }
                Interop.NativeMethods.MoveWindow(RebarHandle, left, top, width, height, true);
            }

            if (IsSingleLayout)
            {
                overlayForm.ᑥ(rebarRect);
            }

            // The rectangle is re-read after the move, so the saved copy reflects the narrowed
            // rebar; comparing against the earlier value would look like a change on every call
            // and re-layout each time.
            Interop.NativeMethods.GetWindowRect(RebarHandle, ref rebarRect);
            savedRebarRect.Bottom = rebarRect.Bottom;
            savedRebarRect.Top = rebarRect.Top;
            savedRebarRect.Left = rebarRect.Left;
            savedRebarRect.Right = rebarRect.Right;
        }

        /// <summary>
        /// Width equal to height counts as horizontal. As a side effect it updates isHorizontal,
        /// which the balloon placement reads.
        /// </summary>
        private static bool IsHorizontal(Interop.NativeMethods.NativeRect rect)
        {
            int width = rect.Right - rect.Left;
            int height = rect.Bottom - rect.Top;
            if (width < height)
            {
                isHorizontal = false;
                return false;
            }
            isHorizontal = true;
            return true;
        }

        /// <summary>
        /// Mirrors the layout in PositionWindows without subtracting the gauge size and its 8-px
        /// gap, so the rebar again reaches the notification area.
        /// </summary>
        private static void RestoreRebar()
        {
            Interop.NativeMethods.GetWindowRect(RebarHandle, ref rebarRect);
            Interop.NativeMethods.GetWindowRect(TaskbarHandle, ref taskbarRect);
            Interop.NativeMethods.GetWindowRect(TrayNotifyHandle, ref trayRect);
            if (IsHorizontal(rebarRect))
            {
                int left = rebarRect.Left + taskbarRect.Left;
                int width = trayRect.Left - rebarRect.Left;
                int top = 0;
                int height = rebarRect.Bottom - rebarRect.Top;
                Interop.NativeMethods.MoveWindow(RebarHandle, left, top, width, height, true);
            }
            else
            {
                int left = 0;
                int width = trayRect.Right - trayRect.Left;
                int top = rebarRect.Top + taskbarRect.Top;
                int height = trayRect.Top - rebarRect.Top;
                Interop.NativeMethods.MoveWindow(RebarHandle, left, top, width, height, true);
            }
        }
    }
}
