using System;
using System.Drawing;
using System.Drawing.Imaging;
using MirrorDriver;

namespace DesktopDemo.Server.ScreenCapture
{
    /// <summary>
    /// Reads images from the mirror driver's screen buffer instead of the screen.
    /// </summary>
    public class MirrorScreenCapture : IScreenCapture
    {
        private MirrorDriverScreenRenderer renderer = null;

        /// <summary>
        /// obj is the MirrorDriverScreenRenderer whose buffer is read.
        /// </summary>
        public void Init(object obj)
        {
            renderer = (MirrorDriverScreenRenderer)obj;
        }

        /// <summary>
        /// Copies the rectangle, relative to FullScreenRectangle, of the driver's 32-bit buffer
        /// into a Bitmap in CaptureScreen.pixelformat.
        /// </summary>
        public unsafe Bitmap GetImage(int top, int left, int bottom, int right)
        {
            Rectangle area = Rectangle.Intersect(new Rectangle(left, top, right - left, bottom - top),
                                                 new Rectangle(0, 0, renderer.Width, renderer.Height));
            if (area.Width <= 0 || area.Height <= 0)
                return null;
            Bitmap bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppRgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, area.Width, area.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            int rowBytes = area.Width * 4;
            for (int y = 0; y < area.Height; y++)
            {
                byte* source = (byte*)renderer.ScreenPointer + ((area.Y + y) * renderer.Width + area.X) * 4;
                byte* target = (byte*)data.Scan0 + y * data.Stride;
                Buffer.MemoryCopy(source, target, rowBytes, rowBytes);
            }
            bitmap.UnlockBits(data);
            if (CaptureScreen.pixelformat == PixelFormat.Format32bppRgb)
                return bitmap;
            Bitmap converted = bitmap.Clone(new Rectangle(0, 0, area.Width, area.Height), CaptureScreen.pixelformat);
            bitmap.Dispose();
            return converted;
        }
    }
}
