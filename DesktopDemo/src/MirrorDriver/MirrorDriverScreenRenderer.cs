using System;
using DesktopDemo.Server.Settings;

namespace MirrorDriver
{
    /// <summary>
    /// The mirror driver client together with the driver's screen buffer, which
    /// MirrorScreenCapture reads (32 bits a pixel, Width x Height, rows top to bottom).
    /// </summary>
    public class MirrorDriverScreenRenderer : MirrorDriverClient
    {
        public IntPtr ScreenPointer = IntPtr.Zero;

        public MirrorDriverScreenRenderer(string DriverName, string MiniPortName, uint threadId, uint update, uint driverunloadevent, uint sendupdatesnow, int screenX, int screenY, int width, int height, int bitperpixel)
            : base(DriverName, MiniPortName, threadId, update, driverunloadevent, sendupdatesnow, screenX, screenY, width, height, bitperpixel)
        {
        }

        /// <summary>
        /// Loads the driver; throws MirrorDriverNotFoundException when it is missing or disabled.
        /// </summary>
        public void Load()
        {
            LoadDriver();
        }

        public unsafe void SetScreenPointer()
        {
            ScreenPointer = (IntPtr)GetScreenPointer();
        }

        /// <summary>
        /// True when the Winlogon desktop was open while loading.
        /// </summary>
        public bool IsWLDTWithMirror
        {
            get { return IsWinlogonDesktopOpened; }
        }
    }
}
