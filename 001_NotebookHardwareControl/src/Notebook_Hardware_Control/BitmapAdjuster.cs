/*
 * Brightens or darkens a bitmap in place by adding one offset to every colour byte and clamping
 * the result to 0–255. The pixels are locked as 24-bit RGB and copied to a managed buffer. They
 * are adjusted row by row, skipping the stride padding, then copied back before the bitmap is
 * unlocked.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Security;
using Microsoft.Win32;
using System.Management;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace Notebook_Hardware_Control
{
    public static class BitmapAdjuster
    {
        public static bool AdjustBrightness(System.Drawing.Bitmap bitmap, Int32 brightness)
        {
            //Brightness has to be between -255 and 255
            if (brightness < -255) return false;
            // Offsets outside -255..255 are rejected before the bitmap is touched; either end
            // already saturates every byte.
            if (brightness > 255) return false;

            System.Drawing.Imaging.BitmapData bitmapData1 = null;
            try
            {
                // Locking as Format24bppRgb yields three bytes per pixel whatever the bitmap's own
                // format, which the width*3 arithmetic below depends on.
                bitmapData1 = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), 
                System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format24bppRgb );

                Int32 stride = bitmapData1.Stride;
                IntPtr Scan0 = bitmapData1.Scan0;

                Int32 nPixel = 0;

                // These are the padding bytes at the end of each row: width 5 gives 15 data bytes,
                // and with a stride of 16 one byte is skipped per row.
                Int32 nOffset = stride - bitmap.Width * 3;
                Int32 nWidth = bitmap.Width * 3;

                Int32 nIndex = 0;

                Int32 nSize = stride * bitmap.Height;

                byte[] pixelBuffer = new byte[nSize];

                // Copy image data to binary array
                System.Runtime.InteropServices.Marshal.Copy(Scan0, pixelBuffer, 0, nSize);

                for (Int32 nY = 0; nY < bitmap.Height; nY++)
                {
                    for (Int32 nX = 0; nX < nWidth; nX++)
                    {
                        // A byte of 200 with brightness 80 gives 280, clamped to 255; with -80 it
                        // gives 120.
                        nPixel = pixelBuffer[nIndex] + brightness;

                        if (nPixel < 0) nPixel = 0;
                        if (nPixel > 255) nPixel = 255;

                        pixelBuffer[nIndex] = (byte)nPixel;

                        nIndex++;
                    }

                    nIndex += nOffset;
                }

                // Copy binary array back to image data
                System.Runtime.InteropServices.Marshal.Copy(pixelBuffer, 0, Scan0, nSize);

                //Unlock the pixels
                bitmap.UnlockBits(bitmapData1);

                //Return result
                return true;
            }
            catch
            {
                try
                {
                    System.Threading.Thread.Sleep(0);
                    bitmap.UnlockBits(bitmapData1);
                }
                catch
                {
                }
                return true;
            }
        }
    }
}
