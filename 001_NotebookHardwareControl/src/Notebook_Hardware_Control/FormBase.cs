using System;
using System.Drawing;
using System.Windows.Forms;

namespace Notebook_Hardware_Control
{
    /// <summary>
    /// A borderless window that shows one bitmap at a given opacity (0 = invisible, 255 = opaque).
    /// </summary>
    public class FormBase : Form
    {
        private Bitmap bitmap;

        public FormBase()
        {
            FormBorderStyle = FormBorderStyle.None;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        /// <summary>
        /// Shows the bitmap with the opacity; the window takes the bitmap's size.
        /// </summary>
        public void SetBitmap(Bitmap bitmap, byte opacity)
        {
            this.bitmap = bitmap;
            if (ClientSize != bitmap.Size)
            {
                ClientSize = bitmap.Size;
            }
            Opacity = opacity / 255.0;
            Invalidate();
        }

        /// <summary>
        /// Shows the bitmap with the opacity and moves the window to (left, top).
        /// </summary>
        public void SetBitmap(Bitmap bitmap, byte opacity, int left, int top)
        {
            Location = new Point(left, top);
            SetBitmap(bitmap, opacity);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (bitmap != null)
            {
                e.Graphics.DrawImageUnscaled(bitmap, 0, 0);
            }
            base.OnPaint(e);
        }
    }
}
