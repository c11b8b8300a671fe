using System;
using System.Runtime.InteropServices;

namespace DesktopDemo.Server
{
    /// <summary>
    /// Opens the interactive window station and puts the thread on its input desktop.
    /// </summary>
    public class DesktopSwitcher
    {
        private const uint MAXIMUM_ALLOWED = 0x02000000;

        [DllImport("user32.dll")]
        private static extern IntPtr OpenWindowStation(string lpszWinSta, bool fInherit, uint dwDesiredAccess);
        [DllImport("user32.dll")]
        private static extern bool SetProcessWindowStation(IntPtr hWinSta);
        [DllImport("user32.dll")]
        private static extern bool CloseWindowStation(IntPtr hWinsta);
        [DllImport("user32.dll")]
        private static extern IntPtr OpenInputDesktop(uint dwFlags, bool fInherit, uint dwDesiredAccess);
        [DllImport("user32.dll")]
        private static extern IntPtr OpenDesktop(string lpszDesktop, uint dwFlags, bool fInherit, uint dwDesiredAccess);
        [DllImport("user32.dll")]
        private static extern bool SetThreadDesktop(IntPtr hDesktop);
        [DllImport("user32.dll")]
        private static extern bool CloseDesktop(IntPtr hDesktop);

        private IntPtr windowStation = IntPtr.Zero;
        private IntPtr desktop = IntPtr.Zero;

        public void OpenWS()
        {
            windowStation = OpenWindowStation("WinSta0", false, MAXIMUM_ALLOWED);
            if (windowStation != IntPtr.Zero)
                SetProcessWindowStation(windowStation);
        }

        public bool IsWSOpened()
        {
            return windowStation != IntPtr.Zero;
        }

        /// <summary>
        /// True when the calling thread is on the input desktop.
        /// </summary>
        public bool InputDesktopSelected()
        {
            IntPtr input = OpenInputDesktop(0, false, MAXIMUM_ALLOWED);
            bool selected = Desktop.GetObjectName(input) == Desktop.GetCurrent().DesktopName;
            CloseDesktop(input);
            return selected;
        }

        /// <summary>
        /// Puts the calling thread on the given desktop, or on the input desktop when it is null.
        /// </summary>
        public bool SwitchDesktop(Desktop target)
        {
            FreeDesktop();
            if (target == null)
                desktop = OpenInputDesktop(0, false, MAXIMUM_ALLOWED);
            else
                desktop = OpenDesktop(target.DesktopName, 0, false, MAXIMUM_ALLOWED);
            return desktop != IntPtr.Zero && SetThreadDesktop(desktop);
        }

        public void CloseWS()
        {
            if (windowStation != IntPtr.Zero)
                CloseWindowStation(windowStation);
            windowStation = IntPtr.Zero;
        }

        /// <summary>
        /// Closes the desktop that SwitchDesktop opened.
        /// </summary>
        public void FreeDesktop()
        {
            if (desktop != IntPtr.Zero)
                CloseDesktop(desktop);
            desktop = IntPtr.Zero;
        }
    }
}
