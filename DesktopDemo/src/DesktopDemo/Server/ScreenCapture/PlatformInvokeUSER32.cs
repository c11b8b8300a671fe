using System;
using System.Runtime.InteropServices;

namespace DesktopDemo.Server.ScreenCapture
{
    /// <summary>
    /// Summary description for PlatformInvokeUSER32.
    /// </summary>
    public class PlatformInvokeUSER32
    {
        /// <summary>
        /// 0 (SM_CXSCREEN) gives the screen's width, 1 (SM_CYSCREEN) its height.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
        public static extern int GetSystemMetrics(int nIndex);
    }
}
