using System;
using System.Drawing;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// The battery gauge window that TaskbarBatteryOverlay places in the taskbar in the single layout.
    /// </summary>
    public class OverlayForm : LayeredOverlay
    {
        public OverlayForm(int formWidth, int formHeight) : base(formWidth, formHeight)
        {
        }

        /// <summary>
        /// The gauge bitmap, shown opaque.
        /// </summary>
        public Bitmap ᑣ
        {
            set { SetBitmap(value, 255); }
        }

        /// <summary>
        /// Brings the gauge back in front after the taskbar's rebar (at rebarRect) was moved or redrawn.
        /// </summary>
        public void ᑥ(Interop.NativeMethods.NativeRect rebarRect)
        {
            BringToFront();
            Invalidate();
        }
    }
}
