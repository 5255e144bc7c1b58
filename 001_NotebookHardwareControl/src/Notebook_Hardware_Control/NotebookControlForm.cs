/*
 * Shows a borderless window, hidden from the taskbar, at the position the sensor graph overlay
 * last had, or else at the top-right of the primary screen's working area. Its window messages
 * make the whole surface act as a caption bar: it can be dragged, a double-click posts a message
 * to the main window, and a right-click opens the options dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace Notebook_Hardware_Control
{
    public class NotebookControlForm : FormBase
    {
        readonly MainForm bof = MainForm.Instance;

        public NotebookControlForm(int formWidth, int formHeight, bool _TopMost)
        {
            ShowInTaskbar = false;
            this.Text = "GARVETRA limited";
            TopMost = _TopMost;
            FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;
            MinimizeBox = false;
            MaximizeBox = false;
            ControlBox = false;
            this.Width = formWidth;
            this.Height = formHeight;
            WindowState = FormWindowState.Normal;
            Icon = new Icon(MainForm.ResourceType, "2.ico");
            var originalScreensRect = Screen.PrimaryScreen.WorkingArea;
            int minLeft = originalScreensRect.X;
            int minTop = originalScreensRect.Y;
            // A saved position is kept only while at least a quarter of the form stays inside the
            // working area. For example, with area X 0, width 1920 and form width 400, maxLeft is
            // 1820, so a lastLeft of 1900 falls back to a Left of 1520.
            int maxLeft = minLeft + originalScreensRect.Width - formWidth / 4;
            int maxTop = minTop + originalScreensRect.Height - formHeight / 4;
            if (SensorGraphOverlay.lastLeft < minLeft || SensorGraphOverlay.lastLeft > maxLeft)
                this.Left = originalScreensRect.X + originalScreensRect.Width - formWidth;
            else
                this.Left = SensorGraphOverlay.lastLeft;
            if (SensorGraphOverlay.lastTop < minTop || SensorGraphOverlay.lastTop > maxTop)
                this.Top = originalScreensRect.Y;
            else
                this.Top = SensorGraphOverlay.lastTop;
        }
        protected override void WndProc(ref Message m)
        {
            // Answering the hit-test with the caption code lets the user drag the window from any
            // point.
            if (m.Msg == 0x84) { m.Result = (IntPtr)2; return; }
            // Mono difference: no non-client messages come for the caption area that 0x84 makes of the window; its double-click and right-click stand for them
            if (m.Msg == 0x203 || m.Msg == 0x204) m.Msg -= 0x203 - 163;
            // The remapping above turns 0x203 into 163 and 0x204 into 164, so both the mapped and
            // the native non-client messages reach these handlers.
            if (m.Msg == 163) { m.Result = (IntPtr)2; Interop.NativeMethods.PostMessage(MainForm.WindowHandle, WindowMessages.MessageId, 4294901760u, 1u); return; }
            if (m.Msg == 164) { m.Result = (IntPtr)2; bof.ShowOptionsDialog(); return; }
            // All other messages get the default handling.
            base.WndProc(ref m);
        }
    }
}
