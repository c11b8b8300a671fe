using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using DesktopDemo.Server.Settings;

namespace DesktopDemo.Server.ScreenCapture
{
    /// <summary>
    /// Captures the screen with Graphics.CopyFromScreen into a buffer sized to the screen, and
    /// hands out copies of parts of it in the client's pixel format.
    /// </summary>
    public class CaptureScreen : IScreenCapture
    {
        private static CaptureScreen instance = null;
        /// <summary>Set by VOIPConfiguration.SetColorQuality.</summary>
        public static PixelFormat pixelformat = PixelFormat.Format32bppRgb;
        /// <summary>Set for a new client: the next capture of the whole desktop rebuilds its buffer.</summary>
        public static bool initGetDesktopWindowCaptureAsBitmap = true;
        /// <summary>Set for a new client: the next capture of one monitor rebuilds its buffer.</summary>
        public static bool initGetMultipleScreenBitmapByReg = true;

        private Bitmap desktopBitmap = null;
        private Bitmap screenBitmap = null;
        private ScreenConfiguration screenConfiguration = ScreenConfiguration.getInstance();

        public static CaptureScreen getInstance()
        {
            if (instance == null)
                instance = new CaptureScreen();
            return instance;
        }

        public void Init(object obj)
        {
        }

        /// <summary>
        /// Captures the rectangle, relative to FullScreenRectangle, into a Bitmap in pixelformat.
        /// </summary>
        public Bitmap GetImage(int top, int left, int bottom, int right)
        {
            lock (this)
            {
                Rectangle full = screenConfiguration.FullScreenRectangle;
                if (initGetDesktopWindowCaptureAsBitmap || desktopBitmap == null)
                {
                    if (desktopBitmap != null)
                        desktopBitmap.Dispose();
                    desktopBitmap = new Bitmap(full.Width, full.Height, PixelFormat.Format32bppRgb);
                    initGetDesktopWindowCaptureAsBitmap = false;
                }
                Rectangle area = Rectangle.Intersect(new Rectangle(left, top, right - left, bottom - top),
                                                     new Rectangle(0, 0, desktopBitmap.Width, desktopBitmap.Height));
                if (area.Width <= 0 || area.Height <= 0)
                    return null;
                using (Graphics g = Graphics.FromImage(desktopBitmap))
                {
                    g.CopyFromScreen(full.X + area.X, full.Y + area.Y, area.X, area.Y, area.Size);
                }
                return desktopBitmap.Clone(area, pixelformat);
            }
        }

        /// <summary>
        /// Captures monitor number screen scaled to width x height.
        /// </summary>
        public Bitmap GetParticularScreenBmp(int screen, short width, short height)
        {
            lock (this)
            {
                Rectangle bounds = screenConfiguration.GetScreenBounds(screen);
                if (initGetMultipleScreenBitmapByReg || screenBitmap == null)
                {
                    if (screenBitmap != null)
                        screenBitmap.Dispose();
                    screenBitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
                    initGetMultipleScreenBitmapByReg = false;
                }
                using (Graphics g = Graphics.FromImage(screenBitmap))
                {
                    g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, screenBitmap.Size);
                }
                Bitmap scaled = new Bitmap(width, height, PixelFormat.Format32bppRgb);
                using (Graphics g = Graphics.FromImage(scaled))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g.DrawImage(screenBitmap, new Rectangle(0, 0, width, height));
                }
                return scaled;
            }
        }
    }
}
