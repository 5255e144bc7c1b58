/*
 * Samples up to seven hardware readings on a dedicated background thread. Each selected reading is
 * drawn as a 200-column scrolling bar graph onto an off-screen bitmap that a desktop overlay
 * window shows, and can also be appended to dated CSV files. InitializeChannels fills the static
 * Channels table, other code changes it and the static switches, and the worker loop in Run reads
 * them on every pass. Each refresh runs ReadSensors, then DrawGraphs, then WriteLogs, then hands
 * the canvas to the window and advances the shared ring index, so drawing and logging see the same
 * newest sample. UpdateWindowLayout touches the form and runs on the worker thread, and
 * StopMonitoring ends that thread and releases the window and drawing objects.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Drawing.Drawing2D;
using System.Drawing.Text;


namespace Notebook_Hardware_Control
{
    public class SensorGraphOverlay
    {
        /// <summary>
        /// Per-channel settings. Enabled is set from hardware support, while HasIcon decides
        /// whether the channel is read, drawn and logged. MinValue is the bottom of the graph scale
        /// and CurrentValue is its top, which ReadSensors raises when a reading goes above it.
        /// </summary>
        public struct SensorChannel
        {
            public bool Enabled;
            public bool HasIcon;
            /// <summary>
            /// IsReversed draws bars from a middle line, up for positive readings and down for
            /// negative ones, with CurrentValue as the size of both ends.
            /// </summary>
            public bool IsReversed;
            public float MinValue;
            public float CurrentValue;
            public string Label;
            public string Unit;
            /// <summary>
            /// Key names an embedded image resource loaded through MainForm.ResourceType; FileName
            /// is the suffix appended to the date to form the log file name.
            /// </summary>
            public string Key;
            public string FileName;
            public Color Color;
        }
        public static bool IsRunning = false;
        public static int RefreshIntervalMs = 1000;
        /// <summary>
        /// Alpha applied to every channel color in InitializeChannels, so a later change only takes
        /// effect when that method runs again.
        /// </summary>
        public static int ColorAlpha = 204;
        public static bool LowPriority = false;
        public static bool KeepOnTop = true;
        public static bool ShowTaskbarIcon = false;
        public static bool ShowClock = false;
        /// <summary>
        /// ShowLog writes CSV lines on each refresh and also reserves one extra slot in the window
        /// height for the logging notice.
        /// </summary>
        public static bool ShowLog = false;
        public static bool ShowDesktopLayer = false;
        public static bool TransparentBackground = false;
        public static Color BackgroundColor = Color.White;
        /// <summary>
        /// Set by other code to ask the worker loop to rerun UpdateWindowLayout on its own thread
        /// at the next refresh.
        /// </summary>
        public static bool RequestReset = false;
        /// <summary>
        /// Milliseconds counted since the last refresh, advanced by 200 per loop pass; Run starts
        /// it at RefreshIntervalMs so the first pass refreshes at once.
        /// </summary>
        public static int ElapsedTicks = 0;
        /// <summary>
        /// Last saved window position; when the window's position differs from these values, Run
        /// calls controller.SavePosition.
        /// </summary>
        public static int lastLeft = -1;
        public static int lastTop = -1;
        /// <summary>
        /// Indexes are fixed: 0 clock, 1 load, 2 voltage, 3 battery charge, 4 charge rate, 5 CPU
        /// temperature, 6 disk temperature. ReadSensors, ConvertTemperature and UpdateWindowLayout
        /// rely on this order.
        /// </summary>
        public static SensorChannel[] Channels = new SensorChannel[7];
        private const int Margin = 15;
        private const int WindowWidth = 280;
        /// <summary>
        /// Height reserved per visible channel, and for the log notice, when UpdateWindowLayout
        /// computes the window height.
        /// </summary>
        private const int ChannelHeight = 84;
        private const int WindowHeight = 702;
        /// <summary>
        /// Relative folder appended to MainForm.AppDirectory for all log files.
        /// </summary>
        public const string LogFolder = "log" + @"\";
        private const string LoggingEnabledText = "Data logging on Hard Disk enabled!";
        private const string LogSizeText = "Current log data size: ";
        /// <summary>
        /// Vertical gap after each graph for its value label, so one channel advances the cursor by
        /// 25 + 25 + 35 = 85 pixels.
        /// </summary>
        private const float ChannelSpacing = 35f;
        private const float HalfGraphHeight = 25f;
        private const float GraphHeight = 50f;
        /// <summary>
        /// Also the ring buffer length: samples holds 200 readings per channel, one per pixel
        /// column.
        /// </summary>
        private const float GraphWidth = 200f;
        private const float TextGap = 5f;
        private const float LabelOffset = 3f;
        /// <summary>
        /// Canvas height last built; UpdateWindowLayout recreates the bitmap only when the needed
        /// height differs.
        /// </summary>
        private int currentHeight = 0;
        private Thread workerThread;
        private NotebookControlForm overlayForm;
        /// <summary>
        /// Ring buffer indexed [channel, slot] with 200 readings; during a refresh, sampleIndex is
        /// the slot holding the newest reading.
        /// </summary>
        private float[,] samples;
        private int sampleIndex;
        private Graphics graphics;
        private Bitmap canvas;
        /// <summary>
        /// Drawing cursor shared by DrawGraphs, GetGraphY and WriteLogs. After a graph's lines are
        /// drawn, cursorY sits on its bottom line, which GetGraphY measures bar heights from.
        /// </summary>
        private float cursorY;
        private float cursorX;
        /// <summary>
        /// Middle line of a reversed graph, set in DrawGraphs before GetCenteredGraphY reads it.
        /// </summary>
        private float baselineY;
        /// <summary>
        /// Wraps from 65535 back to 0, so the old-log cleanup in WriteLog runs on the first write
        /// and again after every 65536 writes.
        /// </summary>
        private ushort logCounter;
        private bool stopRequested;
        private MainForm controller = MainForm.Instance;
        /// <summary>
        /// Run sets this pen to a dash pattern of 2 on and 2 off; it is drawn over gridShadowPen to
        /// give each grid line a dark edge.
        /// </summary>
        private Pen gridPen = new Pen(Color.FromArgb(200, 255, 255, 255), 1.0f);
        private Pen gridShadowPen = new Pen(Color.FromArgb(50, 0, 0, 0), 1.0f);
        private SolidBrush shadowBrush = new SolidBrush(Color.FromArgb(60, 0, 0, 0));
        private SolidBrush softShadowBrush = new SolidBrush(Color.FromArgb(35, 0, 0, 0));
        private SolidBrush textBrush = new SolidBrush(Color.White);
        private SolidBrush highlightBrush = new SolidBrush(Color.Yellow);
        private StringFormat rightToLeftFormat = new StringFormat(StringFormatFlags.DirectionRightToLeft);
        private StringFormat defaultFormat = new StringFormat();
        private Font labelFont = new Font("Verdana", 7, FontStyle.Bold);
        private Font scaleFont = new Font("Arial", 7, FontStyle.Bold);

        /// <summary>
        /// Marks each channel Enabled from hardware support and fills in its label, unit, icon, log
        /// file name, initial scale and color. Channel 1 is always enabled. The voltage scale of
        /// 0.7 to 2 is a placeholder that UpdateWindowLayout replaces with driver values.
        /// </summary>
        public static void InitializeChannels()
        {
            if (CpuControl.ClockMonitoringSupported)
            {
                Channels[0].Enabled = true;
            }
            Channels[1].Enabled = true;
            if (CpuControl.Family != CpuControl.CpuFamily.None)
            {
                Channels[2].Enabled = true;
            }
            if (BatteryMonitor.BatteryCount != 0)
            {
                Channels[3].Enabled = true;
                Channels[4].Enabled = true;
            }
            if (ThermalController.IsInitialized)
            {
                Channels[5].Enabled = true;
            }
            if (DiskPowerControl.SmartSupported)
            {
                Channels[6].Enabled = true;
            }
            Channels[0].Label = "CPU Clock: ";
            Channels[0].Unit = "MHz";
            Channels[0].Key = string.Concat(new string[]
			{
				"cpu",
				@"\",
				"cpuclock0.jpg"
			});
            Channels[0].FileName = "_cpu_clock.csv";
            Channels[0].MinValue = 0f;
            // The clock scale starts at the CPU's maximum frequency; ReadSensors raises it if a
            // reading goes higher.
            Channels[0].CurrentValue = (float)CpuControl.MaxFrequency;
            Channels[0].Color = Color.FromArgb(ColorAlpha, 102, 102, 255);
            Channels[1].Label = "CPU Load: ";
            Channels[1].Unit = "%";
            Channels[1].Key = string.Concat(new string[]
			{
				"cpu",
				@"\",
				"cpuload.jpg"
			});
            Channels[1].FileName = "_cpu_load.csv";
            Channels[1].MinValue = 0f;
            Channels[1].CurrentValue = 100f;
            Channels[1].Color = Color.FromArgb(ColorAlpha, 102, 204, 51);
            Channels[2].Label = "CPU Voltage: ";
            Channels[2].Unit = "V";
            Channels[2].Key = string.Concat(new string[]
			{
				"cpu",
				@"\",
				"cpuvoltage.jpg"
			});
            Channels[2].FileName = "_cpu_voltage.csv";
            // UpdateWindowLayout compares against exactly 0.7 and 2 to tell that these have not
            // been replaced yet, so changing either value here also needs the comparisons there
            // changed.
            Channels[2].MinValue = 0.7f;
            Channels[2].CurrentValue = 2f;
            Channels[2].Color = Color.FromArgb(ColorAlpha, 252, 116, 116);
            Channels[3].Label = "Battery Charge: ";
            Channels[3].Unit = "%";
            Channels[3].Key = string.Concat(new string[]
			{
				"bat",
				@"\",
				"batvoltage.jpg"
			});
            Channels[3].FileName = "_battery_charge.csv";
            Channels[3].MinValue = 0f;
            Channels[3].CurrentValue = 100f;
            Channels[3].Color = Color.FromArgb(ColorAlpha, 255, 153, 0);
            Channels[4].Label = "Battery Charge Rate: ";
            Channels[4].Unit = "W";
            Channels[4].Key = string.Concat(new string[]
			{
				"bat",
				@"\",
				"batpower.jpg"
			});
            Channels[4].FileName = "_battery_charge_rate.csv";
            Channels[4].MinValue = 0f;
            Channels[4].CurrentValue = 10f;
            Channels[4].Color = Color.FromArgb(ColorAlpha, 102, 153, 51);
            // The charge rate can be negative, so it is drawn around a middle line instead of from
            // the bottom.
            Channels[4].IsReversed = true;
            Channels[5].Label = "CPU Temperature: ";
            if (TrayIconOptions.useFahrenheit)
            {
                Channels[5].Unit = "°F";
            }
            else
            {
                Channels[5].Unit = "°C";
            }
            Channels[5].Key = string.Concat(new string[]
			{
				"temp",
				@"\",
				"cputemp.jpg"
			});
            Channels[5].FileName = "_cpu_temperature.csv";
            Channels[5].MinValue = 0f;
            // An odd scale top is raised by one so the midpoint label is a whole number: 95
            // becomes 96, with a midpoint of 48.
            Channels[5].CurrentValue = ThermalController.ReservedFlagA;
            if (Channels[5].CurrentValue % 2f != 0f)
            {
                // Writes through a reference into the array element; changing a copy of the struct
                // would leave Channels unchanged.
                ref SensorChannel cpuChannel = ref Channels[5];
                cpuChannel.CurrentValue += 1f;
            }
            Channels[5].Color = Color.FromArgb(ColorAlpha, 255, 102, 255);
            Channels[6].Label = "HD Temperature: ";
            if (TrayIconOptions.useFahrenheit)
            {
                Channels[6].Unit = "°F";
            }
            else
            {
                Channels[6].Unit = "°C";
            }
            Channels[6].Key = string.Concat(new string[]
			{
				"temp",
				@"\",
				"hdtemp.jpg"
			});
            Channels[6].FileName = "_hd_temperature.csv";
            Channels[6].MinValue = 0f;
            // Same even rounding as the CPU temperature scale.
            Channels[6].CurrentValue = DiskPowerControl.WarningTemperature;
            if (Channels[6].CurrentValue % 2f != 0f)
            {
                ref SensorChannel ptr = ref Channels[6];
                ptr.CurrentValue += 1f;
            }
            Channels[6].Color = Color.FromArgb(ColorAlpha, 51, 204, 255);
        }
        /// <summary>
        /// Creates the worker thread that runs Run and starts it at once, so the window and canvas
        /// are built on that thread, not on the caller's.
        /// </summary>
        public SensorGraphOverlay()
        {
            // Mono difference: Windows destroys a thread's windows when the thread ends, Mono does not (none yet when the abort came first)
            workerThread = new Thread(() => { try { Run(); } finally { overlayForm?.Close(); Application.DoEvents(); } });
            // Priority is set before Start so the first refresh already runs at the chosen level.
            ApplyThreadPriority();
            workerThread.Start();
        }

        /// <summary>
        /// Asks the loop to end, aborts the worker and waits for it while pumping this thread's
        /// messages. It then releases the window, the sample buffer and the drawing objects. Each
        /// release has its own empty catch, so a null or already disposed object does not stop the
        /// rest.
        /// </summary>
        public void StopMonitoring()
        {
            try
            {
                stopRequested = true;
                workerThread.Abort();
                // this thread's messages go on while it waits: an abort inside the graph window's WndProc
                // makes Mono's Application.Exit close the forms of the other threads from the graph's thread
                while (!workerThread.Join(50))
                    Application.DoEvents();
            }
            catch
            {
            }
            workerThread = null;
            // Cleared here too because an abort ends Run before Run resets the flag itself.
            IsRunning = false;
            try
            {
                overlayForm.Close();
                overlayForm.Dispose();
            }
            catch
            {
            }
            samples = null;
            try
            {
                graphics.Dispose();
            }
            catch
            {
            }
            graphics = null;
            try
            {
                canvas.Dispose();
            }
            catch
            {
            }
            canvas = null;
        }
        /// <summary>
        /// Counts channels with HasIcon, turns CPU load on when none is chosen, and adds one slot
        /// for the log notice. The window is then sized at 84 pixels per slot plus 30: three graphs
        /// with logging give 84 × 4 + 30 = 366. It also sets visibility, z-order and priority and
        /// replaces the voltage placeholder scale.
        /// </summary>
        public void UpdateWindowLayout()
        {
            int visibleCount = 0;
            for (int index = 0; index < Channels.Length; index++)
            {
                if (Channels[index].HasIcon)
                {
                    visibleCount++;
                }
            }
            if (visibleCount == 0)
            {
                Channels[1].HasIcon = true;
                visibleCount++;
            }
            if (ShowLog)
            {
                visibleCount++;
            }
            if (ShowDesktopLayer)
            {
                int height = ChannelHeight * visibleCount + 30;
                if (currentHeight != height)
                {
                    currentHeight = height;
                    // The bitmap and its Graphics are rebuilt only when the height changes.
                    // Anti-aliased text and high-quality smoothing apply to everything DrawGraphs
                    // and WriteLogs draw.
                    canvas = new Bitmap(WindowWidth, currentHeight);
                    graphics = Graphics.FromImage(canvas);
                    graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
                    graphics.SmoothingMode = SmoothingMode.HighQuality;
                    graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    overlayForm.Height = height;
                    overlayForm.Show();
                }
                overlayForm.Visible = true;
            }
            else
            {
                overlayForm.Visible = false;
            }
            ApplyThreadPriority();
            if (ShowDesktopLayer)
            {
                // Before Vista, KeepOnTop detaches the window to top level; otherwise the window
                // is made a child of the Progman desktop window so it stays on the desktop layer.
                if (OsDetector.CurrentOsVersion < OsDetector.WindowsVersion.WindowsVista)
                {
                    if (KeepOnTop)
                    {
                        Interop.NativeMethods.SetParent(overlayForm.Handle, IntPtr.Zero);
                    }
                    else
                    {
                        IntPtr parent = Interop.NativeMethods.FindWindow("progman", null);
                        Interop.NativeMethods.SetParent(overlayForm.Handle, parent);
                    }
                }
                overlayForm.TopMost = KeepOnTop;
            }
            // The voltage scale is replaced only while it still holds the 0.7 and 2 defaults from
            // InitializeChannels, so a top that ReadSensors raised later is not undone by a
            // relayout.
            if (Channels[2].Enabled)
            {
                if (Channels[2].MinValue == 0.7f)
                {
                    Channels[2].MinValue = controller.CpuMonitor.Driver.convertNumberVoltageFloat(CpuControl.MinVoltage);
                }
                if (Channels[2].CurrentValue == 2f)
                {
                    Channels[2].CurrentValue = controller.CpuMonitor.Driver.convertNumberVoltageFloat(CpuControl.MaxVoltage);
                }
            }
        }
        /// <summary>
        /// The shadow pen is drawn first so the dashed light line lies on top of it.
        /// </summary>
        private void DrawGridLine(float x1, float y1, float x2, float y2)
        {
            graphics.DrawLine(gridShadowPen, x1, y1, x2, y2);
            graphics.DrawLine(gridPen, x1, y1, x2, y2);
        }
        /// <summary>
        /// Six dark copies offset by one or two pixels and one fainter copy lower down form an
        /// outline and drop shadow. The real text is drawn last so it stays on top.
        /// </summary>
        private void DrawShadowText(string text, Font font, SolidBrush brush, float x, float y, StringFormat format)
        {
            graphics.DrawString(text, font, shadowBrush, x - 1f, y - 1f, format);
            graphics.DrawString(text, font, shadowBrush, x + 1f, y - 1f, format);
            graphics.DrawString(text, font, shadowBrush, x - 1f, y + 1f, format);
            graphics.DrawString(text, font, shadowBrush, x + 1f, y + 1f, format);
            graphics.DrawString(text, font, shadowBrush, x + 2f, y + 2f, format);
            graphics.DrawString(text, font, shadowBrush, x + 2f, y, format);
            graphics.DrawString(text, font, softShadowBrush, x + 1f, y + 3f, format);
            graphics.DrawString(text, font, brush, x, y, format);
        }
        /// <summary>
        /// Clears the canvas, then draws each channel with HasIcon: its icon, the scale labels, 200
        /// one-pixel bars and the current reading. cursorY moves down 85 pixels per channel from
        /// the 15-pixel margin, and WriteLogs continues from where it is left.
        /// </summary>
        private void DrawGraphs()
        {
            cursorY = Margin;
            cursorX = Margin;
            // When TransparentBackground is set the canvas is filled with BackgroundColor,
            // otherwise with fully transparent pixels.
            if (TransparentBackground)
            {
                graphics.Clear(BackgroundColor);
            }
            else
            {
                graphics.Clear(Color.Transparent);
            }
            // Approximate text height, used to center the middle scale label on its line and to
            // lift the bottom label above its line.
            float textHeight = scaleFont.SizeInPoints + (scaleFont.Height - scaleFont.SizeInPoints) / 2f;
            for (int i = 0; i < Channels.Length; i++)
            {
                if (!Channels[i].HasIcon)
                {
                    continue;
                }
                Image icon = new Bitmap(MainForm.ResourceType, Channels[i].Key);
                // The icon's x is half of the left margin plus graph width minus the icon width: a
                // 100-pixel-wide icon is placed at (15 + 200 - 100) / 2 = 57.5.
                graphics.DrawImage(icon, (cursorX + GraphWidth - icon.Width) / 2f, cursorY);
                icon.Dispose();
                DrawGridLine(cursorX + GraphWidth, cursorY, cursorX + GraphWidth, cursorY + GraphHeight);
                // The top label shows the scale top, converted to Fahrenheit for temperature
                // channels when that is selected.
                DrawShadowText(ConvertTemperature(Channels[i].CurrentValue, i) + Channels[i].Unit, scaleFont, textBrush, cursorX + GraphWidth + TextGap, cursorY, defaultFormat);
                Thread.Sleep(1);
                // The slot after the newest holds the oldest reading, so drawing from there to 199
                // and then from 0 puts the newest sample in the rightmost column. With sampleIndex
                // at 199, the start wraps to 0.
                int start = sampleIndex + 1;
                if (start >= GraphWidth)
                {
                    start = 0;
                }
                if (Channels[i].IsReversed)
                {
                    cursorY += HalfGraphHeight;
                    DrawGridLine(cursorX, cursorY, cursorX + GraphWidth, cursorY);
                    DrawShadowText(Channels[i].MinValue + Channels[i].Unit, scaleFont, textBrush, cursorX + GraphWidth + TextGap, cursorY - textHeight / 2f, defaultFormat);
                    cursorY += HalfGraphHeight;
                    DrawGridLine(cursorX, cursorY, cursorX + GraphWidth, cursorY);
                    // The bottom line stands for the negative end of the scale, so it is labeled
                    // with a minus before the scale top.
                    DrawShadowText("-" + Channels[i].CurrentValue + Channels[i].Unit, scaleFont, textBrush, cursorX + GraphWidth + TextGap, cursorY - textHeight, defaultFormat);
                    Pen pen = new Pen(Channels[i].Color, 1f);
                    // Bars grow from the middle line, halfway between the top and bottom lines.
                    baselineY = cursorY - HalfGraphHeight;
                    int column = 0;
                    for (int index = start; index < 200; index++)
                    {
                        graphics.DrawLine(pen, cursorX + column, baselineY, cursorX + column, GetCenteredGraphY(i, index));
                        column++;
                    }
                    for (int index = 0; index < start; index++)
                    {
                        graphics.DrawLine(pen, cursorX + column, baselineY, cursorX + column, GetCenteredGraphY(i, index));
                        column++;
                    }
                }
                else
                {
                    cursorY += HalfGraphHeight;
                    DrawGridLine(cursorX, cursorY, cursorX + GraphWidth, cursorY);
                    // The middle label is the scale midpoint: a 0 to 96 temperature scale shows
                    // 48.
                    DrawShadowText(ConvertTemperature(Channels[i].MinValue + (Channels[i].CurrentValue - Channels[i].MinValue) / 2f, i) + Channels[i].Unit, scaleFont, textBrush, cursorX + GraphWidth + TextGap, cursorY - textHeight / 2f, defaultFormat);
                    cursorY += HalfGraphHeight;
                    DrawGridLine(cursorX, cursorY, cursorX + GraphWidth, cursorY);
                    DrawShadowText(ConvertTemperature(Channels[i].MinValue, i) + Channels[i].Unit, scaleFont, textBrush, cursorX + GraphWidth + TextGap, cursorY - textHeight, defaultFormat);
                    Pen pen = new Pen(Channels[i].Color, 1f);
                    int column = 0;
                    for (int index = start; index < 200; index++)
                    {
                        // Bars grow upward from the bottom line, which cursorY now marks.
                        graphics.DrawLine(pen, cursorX + column, cursorY, cursorX + column, GetGraphY(i, index));
                        column++;
                    }
                    for (int index = 0; index < start; index++)
                    {
                        graphics.DrawLine(pen, cursorX + column, cursorY, cursorX + column, GetGraphY(i, index));
                        column++;
                    }
                }
                Thread.Sleep(1);
                // The channel name and newest reading are written just under the graph's bottom
                // line.
                DrawShadowText(Channels[i].Label + ConvertTemperature(samples[i, sampleIndex], i) + Channels[i].Unit, labelFont, textBrush, cursorX, cursorY + LabelOffset, defaultFormat);
                cursorY += ChannelSpacing;
            }
        }
        /// <summary>
        /// Maps a reading to a y coordinate on a normal graph. It takes the fraction of the way
        /// from MinValue to the scale top, times 50, clamped to 0 to 50 and measured up from
        /// cursorY. On a 0 to 100 scale, a reading of 40 gives a bar 20 pixels tall. A NaN fraction
        /// fails the first test and is drawn at full height.
        /// </summary>
        private float GetGraphY(int channel, int index)
        {
            float ratio = (samples[channel, index] - Channels[channel].MinValue) / (Channels[channel].CurrentValue - Channels[channel].MinValue);
            float height = ratio * GraphHeight;
            if (!(height <= GraphHeight))
            {
                height = GraphHeight;
            }
            else if (height < 0f)
            {
                height = 0f;
            }
            return cursorY - height;
        }
        /// <summary>
        /// Maps a reading on a reversed graph: its size relative to the scale top, times 25,
        /// clamped to 0 to 25. The result is measured up from baselineY for zero or positive
        /// readings and down for negative ones. With a scale top of 10, a reading of -4 ends 10
        /// pixels below the middle line. A NaN reading takes the negative branch and reaches full
        /// depth.
        /// </summary>
        private float GetCenteredGraphY(int channel, int index)
        {
            float result;
            if (!(samples[channel, index] >= 0f))
            {
                float ratio = samples[channel, index] * -1f / Channels[channel].CurrentValue;
                float height = ratio * HalfGraphHeight;
                if (!(height <= HalfGraphHeight))
                {
                    height = HalfGraphHeight;
                }
                if (height < 0f)
                {
                    height = 0f;
                }
                result = baselineY + height;
            }
            else
            {
                float ratio = samples[channel, index] / Channels[channel].CurrentValue;
                float height = ratio * HalfGraphHeight;
                if (!(height <= HalfGraphHeight))
                {
                    height = HalfGraphHeight;
                }
                if (!(height >= 0f))
                {
                    height = 0f;
                }
                result = baselineY - height;
            }
            return result;
        }
        /// <summary>
        /// Converts only channels 5 and 6, and only for display when useFahrenheit is set; samples
        /// and log lines keep the raw value. For example, 50 becomes 50 × 9 / 5 + 32 = 122.
        /// </summary>
        private static float ConvertTemperature(float value, int channel)
        {
            if (TrayIconOptions.useFahrenheit)
            {
                switch (channel)
                {
                    case 5:
                    case 6:
                        value *= 9f;
                        value /= 5f;
                        value += 32f;
                        break;
                }
            }
            return value;
        }
        /// <summary>
        /// Appends each channel's newest reading to its log file. When the overlay is shown, it
        /// also draws the two-line logging notice under the last graph. It depends on DrawGraphs
        /// running first in the same refresh, because it draws at the cursor DrawGraphs left.
        /// </summary>
        private void WriteLogs()
        {
            for (int i = 0; i < Channels.Length; i++)
            {
                WriteLog(i);
                Thread.Sleep(1);
            }
            if (ShowDesktopLayer)
            {
                cursorY += 12.5f;
                Image image = new Bitmap(MainForm.ResourceType, "mainfree.jpg");
                graphics.DrawImage(image, cursorX, cursorY);
                DrawShadowText(LoggingEnabledText, labelFont, highlightBrush, cursorX + image.Width + TextGap, cursorY - 1f, defaultFormat);
                // The leading newline puts the size on the line under the notice drawn just above.
                DrawShadowText("\n" + LogSizeText + GetLogSize(), labelFont, textBrush, cursorX + image.Width + TextGap, cursorY, defaultFormat);
                image.Dispose();
                Thread.Sleep(1);
            }
        }
        /// <summary>
        /// Makes sure the log folder exists, then, for a channel with HasIcon, appends a line of
        /// the form HH:mm:ss;value. The file name is today's short date, with slashes replaced by
        /// dashes, followed by the channel's FileName. Every error is swallowed, so a failing write
        /// only loses that line.
        /// </summary>
        private void WriteLog(int channel)
        {
            try
            {
                if (!Directory.Exists(MainForm.AppDirectory + LogFolder))
                {
                    Directory.CreateDirectory(MainForm.AppDirectory + LogFolder);
                }
                if (!Channels[channel].HasIcon)
                {
                    return;
                }
                using (StreamWriter writer = new StreamWriter(MainForm.AppDirectory + LogFolder + DateTime.Now.ToShortDateString().Replace('/', '-') + Channels[channel].FileName, true))
                {
                    writer.WriteLine(string.Format("{0:D2}", DateTime.Now.Hour) + ":" + string.Format("{0:D2}", DateTime.Now.Minute) + ":" + string.Format("{0:D2}", DateTime.Now.Second) + ";" + samples[channel, sampleIndex]);
                }
                // The cleanup deletes any file in the folder whose first ten characters parse as a
                // date that, plus ten days, is earlier than now. Files whose names do not parse
                // are skipped by the inner catch.
                if (logCounter == 0)
                {
                    try
                    {
                        DirectoryInfo directoryInfo = new DirectoryInfo(MainForm.AppDirectory + LogFolder);
                        FileInfo[] files = directoryInfo.GetFiles("*.*");
                        if (files != null)
                        {
                            for (int num = 0; num < files.Length; num++)
                            {
                                if (files[num].Name.Length >= 10)
                                {
                                    try
                                    {
                                        string s = files[num].Name.Substring(0, 10);
                                        DateTime dateTime = DateTime.Parse(s).AddDays(10.0);
                                        if (dateTime < DateTime.Now)
                                        {
                                            File.Delete(MainForm.AppDirectory + LogFolder + files[num].Name);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                // Counts only writes for channels with HasIcon, because other channels returned
                // earlier.
                logCounter++;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Sums the sizes of today's log files for channels with HasIcon and formats the total with
        /// HardwareInfo.FormatSize. The first exception, such as for a file that does not exist
        /// yet, ends the loop, and the sum so far is returned.
        /// </summary>
        private string GetLogSize()
        {
            long num = 0L;
            try
            {
                DateTime now = DateTime.Now;
                string text = now.ToShortDateString();
                for (int i = 0; i < Channels.Length; i++)
                {
                    if (Channels[i].HasIcon)
                    {
                        FileInfo fileInfo = new FileInfo(MainForm.AppDirectory + LogFolder + text + Channels[i].FileName);
                        num += fileInfo.Length;
                    }
                }
            }
            catch
            {
            }
            return HardwareInfo.FormatSize((ulong)num);
        }
        /// <summary>
        /// Stores one reading per channel in slot sampleIndex, writing 0 for channels without
        /// HasIcon so an old value in the reused slot is not drawn again. Clock, voltage, charge
        /// rate and both temperatures also raise their scale top when a reading exceeds it; no
        /// scale is lowered here.
        /// </summary>
        private void ReadSensors()
        {
            if (Channels[0].HasIcon)
            {
                samples[0, sampleIndex] = (float)CpuControl.CurrentClock;
                // Readings above 100000 are stored but do not move the scale.
                if (!(Channels[0].CurrentValue >= samples[0, sampleIndex]) && samples[0, sampleIndex] <= 100000f)
                {
                    // Rounds to the nearest ten: 2347 gives tens = 234 and exact = 234.7, and the
                    // fraction 0.7 is at least 0.5, so the scale top becomes 2350.
                    uint tens = (uint)samples[0, sampleIndex] / 10u;
                    float exact = samples[0, sampleIndex] / 10f;
                    if (!(exact - (float)tens < 0.5f))
                    {
                        tens++;
                    }
                    Channels[0].CurrentValue = (float)(tens * 10u);
                }
            }
            else
            {
                samples[0, sampleIndex] = 0f;
            }
            if (Channels[1].HasIcon)
            {
                samples[1, sampleIndex] = MainForm.CpuLoad;
            }
            else
            {
                samples[1, sampleIndex] = 0f;
            }
            if (Channels[2].HasIcon)
            {
                samples[2, sampleIndex] = controller.CpuMonitor.Driver.convertNumberVoltageFloat(CpuControl.CurrentVoltage);
                if (!(Channels[2].CurrentValue >= samples[2, sampleIndex]))
                {
                    Channels[2].CurrentValue = samples[2, sampleIndex];
                }
            }
            else
            {
                samples[2, sampleIndex] = 0f;
            }
            if (Channels[3].HasIcon)
            {
                samples[3, sampleIndex] = BatteryMonitor.CurrentStatus.Percent;
            }
            else
            {
                samples[3, sampleIndex] = 0f;
            }
            if (Channels[4].HasIcon)
            {
                samples[4, sampleIndex] = BatteryMonitor.CurrentStatus.Voltage;
                // The scale top tracks the reading's size, so a reading of -12.5 raises it to 12.5
                // when it was lower.
                float sign = 1f;
                if (!(samples[4, sampleIndex] >= 0f))
                {
                    sign = -1f;
                }
                if (!(Channels[4].CurrentValue >= samples[4, sampleIndex] * sign))
                {
                    Channels[4].CurrentValue = samples[4, sampleIndex] * sign;
                }
            }
            else
            {
                samples[4, sampleIndex] = 0f;
            }
            if (Channels[5].HasIcon)
            {
                samples[5, sampleIndex] = ThermalController.GetCurrentCoreTemperature();
                if (Channels[5].CurrentValue < samples[5, sampleIndex])
                {
                    Channels[5].CurrentValue = samples[5, sampleIndex];
                }
            }
            else
            {
                samples[5, sampleIndex] = 0f;
            }
            if (Channels[6].HasIcon)
            {
                samples[6, sampleIndex] = DiskPowerControl.Drives[0].Temperature;
                if (!(Channels[6].CurrentValue >= samples[6, sampleIndex]))
                {
                    Channels[6].CurrentValue = samples[6, sampleIndex];
                }
            }
            else
            {
                samples[6, sampleIndex] = 0f;
            }
        }
        /// <summary>
        /// LowPriority set selects Normal and clear selects BelowNormal. UpdateWindowLayout calls
        /// this again, so a changed setting takes effect on the next relayout.
        /// </summary>
        private void ApplyThreadPriority()
        {
            if (LowPriority)
            {
                workerThread.Priority = ThreadPriority.Normal;
            }
            else
            {
                workerThread.Priority = ThreadPriority.BelowNormal;
            }
        }
        /// <summary>
        /// Body of the worker thread: allocates the buffer and the form, builds the layout, then
        /// loops every 200 milliseconds, pumping messages and refreshing whenever ElapsedTicks
        /// reaches RefreshIntervalMs. The refresh period is therefore rounded up to a multiple of
        /// 200: 1000 means every fifth pass, and 300 gives 400 ms.
        /// </summary>
        private void Run()
        {
            IsRunning = true;
            samples = new float[7, 200];
            // The form is created here so it belongs to this thread, whose messages
            // Application.DoEvents pumps.
            overlayForm = new NotebookControlForm(WindowWidth, WindowHeight, KeepOnTop);
            gridPen.DashStyle = DashStyle.Custom;
            gridPen.DashPattern = new float[2]
			{
				2f,
				2f
			};
            UpdateWindowLayout();
            ElapsedTicks = RefreshIntervalMs;
            while (!stopRequested)
            {
                if (ElapsedTicks >= RefreshIntervalMs)
                {
                    ElapsedTicks = 0;
                    ReadSensors();
                    Thread.Sleep(1);
                    // Layout changes requested by other code are applied here, on the thread that
                    // owns the form.
                    if (RequestReset)
                    {
                        RequestReset = false;
                        UpdateWindowLayout();
                    }
                    if (ShowDesktopLayer)
                    {
                        DrawGraphs();
                    }
                    if (ShowLog)
                    {
                        WriteLogs();
                    }
                    if (ShowDesktopLayer)
                    {
                        // Drawing goes only into the bitmap; the window shows it once SetBitmap
                        // receives the finished canvas with alpha 255.
                        overlayForm.SetBitmap(canvas, byte.MaxValue);
                    }
                    // Advanced only after drawing and logging, so both use the same newest slot;
                    // it wraps at 200.
                    sampleIndex++;
                    if (sampleIndex >= GraphWidth)
                    {
                        sampleIndex = 0;
                    }
                    if (lastLeft != overlayForm.Left || lastTop != overlayForm.Top)
                    {
                        lastLeft = overlayForm.Left;
                        lastTop = overlayForm.Top;
                        controller.SavePosition();
                    }
                }
                // Pumping messages here keeps the window responsive between refreshes, since the
                // thread otherwise only sleeps.
                Application.DoEvents();
                Thread.Sleep(200);
                ElapsedTicks += 200;
            }
            IsRunning = false;
        }
    }
}
