using System;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// The battery gauge window that TaskbarBatteryOverlay places over the taskbar when the gauge is
    /// drawn on its own window (not the single layout).
    /// </summary>
    public class LayeredOverlay : FormBase
    {
        public LayeredOverlay(int formWidth, int formHeight)
        {
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            MinimizeBox = false;
            MaximizeBox = false;
            ControlBox = false;
            Width = formWidth;
            Height = formHeight;
        }
    }
}
