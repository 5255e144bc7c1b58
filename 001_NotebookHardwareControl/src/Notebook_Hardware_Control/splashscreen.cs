/*
 * Shows a transient on-screen overlay for a power mode, a saved profile or a level icon, drawn and
 * faded on a background thread. UpdateDisplayState stores the requested mode in SharedState and
 * either starts RunDisplayLoop on a new thread or interrupts the running one. The loop picks a
 * bitmap and caption, draws centred text, shows it in a borderless AlphaOverlayForm, holds it,
 * then fades it out. An interrupt during the hold or fade tears the form down and restarts the
 * loop with the newest mode.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Notebook_Hardware_Control
{
    public class BatteryOverlayController
    {
        /// <summary>
        /// Values shared between the caller thread and the display thread; the long fields are
        /// accessed through Interlocked.
        /// </summary>
        public class SharedState
        {
            /// <summary>
            /// Set to 1 while a display loop thread runs, and back to 0 only when it finishes
            /// normally.
            /// </summary>
            public static long WorkerActive = 0;
            /*Thread_READY*/

            public static long PendingMode = 0;
            /// <summary>
            /// Non-zero forces the next pass to use mode 4; the loop resets it once it has consumed
            /// it.
            /// </summary>
            public static long ModeChanged = 0;
            /// <summary>
            /// Icon id used by modes 5 and 6.
            /// </summary>
            public static long CurrentLevel = 0;
            /// <summary>
            /// Text drawn in mode 6, read under a lock on this field.
            /// </summary>
            public static string StatusText = "";
        }

        private static Thread overlayThread;
        /*Thread_Splash*/
        private static Bitmap overlayBitmap;
        /*Bitmap_Splash*/
        private static AlphaOverlayForm overlayForm;
        /*Splash*/


        public static void UpdateDisplayState(byte a)
        {
            // With logos hidden, no mode is stored and no thread is started or interrupted.
            if (TrayIconOptions.hideLogos)
                return;

            // Store the mode before the check below, so a restarted or fresh loop reads the newest
            // value.
            Interlocked.Exchange(ref SharedState.PendingMode, a);

            if (Interlocked.Read(ref SharedState.WorkerActive) == 0)
            {
                overlayThread = new Thread(new ThreadStart(RunDisplayLoop));
                overlayThread.Start();
            }
            else
            {
                // The running loop catches ThreadInterruptedException around its sleeps, closes
                // the current overlay and redraws with PendingMode.
                overlayThread.Interrupt();
            }
        }

        public static void RunDisplayLoop() {
            int index;
            string fileName;
            string caption;
            byte mode;
            byte level;
            Graphics graphicsSplash;
            float fontSize;
            Font font;
            SolidBrush brush;
            StringFormat format;
            string status;
            byte opacity;

            Interlocked.Exchange(ref SharedState.WorkerActive, 1);

            while (true)
            {
                index = 0;
                fileName = null;
                caption = null;

                mode = (byte)Interlocked.Read(ref SharedState.PendingMode);
                // A pending ModeChanged flag overrides whatever mode was requested.
                if (Interlocked.Read(ref SharedState.ModeChanged) != 0)
                {
                    mode = 4;
                    Interlocked.Exchange(ref SharedState.ModeChanged, 0);
                }

                if (mode == 4)
                {
                    // Mode 4 picks one of two saved slots by power source; the same index selects
                    // both the icon and the profile name drawn later.
                    if (BatteryMonitor.OnAcPower)
                        index = ProfileEditorForm.ReservedByteA;
                    else
                        index = ProfileEditorForm.ReservedByteB;
                    overlayBitmap = ProfileEditorForm.LoadAltIconBitmap(ProfileEditorForm.SavedIconIds[index]);
                }
                else if (mode == 5 || mode == 6)
                {
                    // Modes 5 and 6 show the icon for CurrentLevel; mode 5 draws no text.
                    level = (byte)Interlocked.Read(ref SharedState.CurrentLevel);
                    overlayBitmap = ProfileEditorForm.LoadAltIconBitmap(level);
                }
                else
                {
                    caption = "CPU Speed\n";
                    // Mode 3 and any value not handled above fall to the default case. For
                    // example, mode 1 yields the battery-optimized image captioned "CPU
                    // Speed\nBattery optimized".
                    switch (mode)
                    {
                        case 0:
                            fileName = "skiing_max_performance.png";
                            caption += "Max. Performance";
                            break;
                        case 1:
                            fileName = "skiing_battery_optimized.png";
                            caption += "Battery optimized";
                            break;
                        case 2:
                            fileName = "skiing_max_battery.png";
                            caption += "Maximum Battery";
                            break;
                        default:
                            fileName = "skiing_dynamic_switching.png";
                            caption += "Dynamic switching";
                            break;
                    }
                    overlayBitmap = new Bitmap(MainForm.ResourceType, string.Intern(global::Literals.StringUnpacker.Unpack("", 804210723)) + fileName);
                }

                // Only mode 5 leaves the bitmap untouched; every other mode draws its text centred
                // at x = width / 2, y = 80.
                if (mode != 5)
                {
                    graphicsSplash = Graphics.FromImage(overlayBitmap);
                    fontSize = 9.75f;
                    font = new Font("Arial", fontSize, FontStyle.Bold);
                    graphicsSplash.SmoothingMode = SmoothingMode.AntiAlias;
                    graphicsSplash.TextRenderingHint = TextRenderingHint.AntiAlias;
                    brush = new SolidBrush(Color.FromArgb(200, 5, 4, 128));
                    format = new StringFormat(StringFormatFlags.NoClip);
                    format.Alignment = StringAlignment.Center;

                    if (mode == 4)
                    {
                        // Shrink the font by 0.1pt until the text measures under 195 pixels. For
                        // example, a name measuring 210 at 9.75pt keeps shrinking until it fits.
                        while (MeasureTextWidth(graphicsSplash, ProfileEditorForm.ProfileNames[index], font) >= 195)
                        {
                            fontSize -= 0.1f;
                            font = new Font("Arial", fontSize, FontStyle.Bold);
                        }
                        graphicsSplash.DrawString(ProfileEditorForm.ProfileNames[index], font, brush, overlayBitmap.Width / 2, 80f, format);
                    }
                    else if (mode == 6)
                    {
                        // The lock keeps the status string from being replaced while it is copied.
                        lock (SharedState.StatusText)
                        {
                            status = SharedState.StatusText;
                        }
                        while (MeasureTextWidth(graphicsSplash, status, font) >= 195)
                        {
                            fontSize -= 0.1f;
                            font = new Font("Arial", fontSize, FontStyle.Bold);
                        }
                        graphicsSplash.DrawString(status, font, brush, overlayBitmap.Width / 2, 80f, format);
                    }
                    else
                    {
                        graphicsSplash.DrawString(caption, font, brush, overlayBitmap.Width / 2, 80f, format);
                    }
                }

                // The form is created on this worker thread, so the DoEvents calls below pump its
                // messages.
                overlayForm = new AlphaOverlayForm(overlayBitmap.Width, overlayBitmap.Height);
                overlayForm.Show();
                overlayForm.SetBitmap(overlayBitmap, 255);
                overlayForm.TopMost = true;
                overlayForm.BringToFront();

                try
                {
                    // Hold at full opacity for about one second (100 × 10 ms).
                    for (int j = 0; j < 100; j++)
                    {
                        Application.DoEvents();
                        Thread.Sleep(10);
                    }

                    overlayForm.SetBitmap(overlayBitmap, 200);
                    opacity = 200;
                    // Fade from 200 in steps of 25, which gives 8 steps of about 50 ms each.
                    // Because 200 is a multiple of 25, the byte reaches exactly 0 and ends the
                    // loop.
                    while (opacity > 0)
                    {
                        overlayForm.SetBitmap(overlayBitmap, opacity);
                        for (int i = 0; i < 5; i++)
                        {
                            Application.DoEvents();
                            Thread.Sleep(10);
                        }
                        opacity -= 25;
                    }
                }
                catch (ThreadInterruptedException)
                {
                    // Interrupted mid-display, so hide and dispose this overlay and loop again
                    // without clearing WorkerActive, since the thread stays alive for the new
                    // mode.
                    overlayForm.Visible = false;
                    overlayForm.Refresh();
                    Application.DoEvents();
                    overlayForm.Close();
                    overlayForm.Dispose();
                    continue;
                }
                catch
                {
                }

                // Any other exception is ignored, and the same teardown runs as after a full fade.
                overlayForm.Visible = false;
                overlayForm.Refresh();
                Application.DoEvents();
                overlayForm.Close();
                overlayForm.Dispose();
                overlayBitmap = null;
                fileName = null;
                // Clearing the flag last lets the next UpdateDisplayState start a new thread
                // instead of interrupting this one.
                Interlocked.Exchange(ref SharedState.WorkerActive, 0);
                return;
            }
        }

        private static int MeasureTextWidth(Graphics graphics, string text, Font font)
        {
            // Measures one character range spanning the whole text inside a 1000×1000 layout box,
            // so typical strings are not wrapped.
            StringFormat format = new StringFormat();
            RectangleF bounds = new RectangleF(0.0f, 0.0f, 1000.0f, 1000.0f);
            CharacterRange[] ranges = new CharacterRange[]{ new CharacterRange(0, text.Length) };
            Region[] regions = new Region[1];
            format.SetMeasurableCharacterRanges(ranges);
            regions = graphics.MeasureCharacterRanges(text, font, bounds, format);
            bounds = regions[0].GetBounds(graphics);
            // Right edge plus one, truncated. For example, a right edge of 187.4 returns 188.
            return (int)(bounds.Right + 1.0f);
        }
    }




    /// <summary>
    /// Borderless, top-most window outside the taskbar, centred on screen and sized to the overlay
    /// bitmap.
    /// </summary>
    public class AlphaOverlayForm : FormBase
    {
        public AlphaOverlayForm(int formWidth, int formHeight)
        {
            ShowInTaskbar = false;
            Text = "GARVETRA AlphaForm";
            TopMost = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ControlBox = false;
            Width = formWidth;
            Height = formHeight;
            Icon = new System.Drawing.Icon(MainForm.ResourceType, "/file_update");
        }

        protected override void WndProc(ref Message m)
        {
            // 0x84 is the non-client hit-test message. Answering 2 (caption) makes any point of
            // the borderless window act as a title bar, so it can be dragged.
            if (m.Msg == 0x84)
            {
                m.Result = (IntPtr)2;
                return;
            }
            // All messages other than 0xA3, the non-client left double-click, go to normal
            // processing.
            if (m.Msg != 0xA3)
            {
                base.WndProc(ref m);
                return;
            }

            // A double-click on the caption area hides the overlay before the base handler runs.
            m.Result = (IntPtr)2;
            this.Visible = false;
            base.WndProc(ref m);
        }
    }
}
