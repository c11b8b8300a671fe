using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

namespace DesktopDemo.Server
{
    /// <summary>
    /// A desktop of the window station, through user32's desktop functions.
    /// </summary>
    public class Desktop
    {
        private const int UOI_NAME = 2;

        private delegate bool EnumDesktopProc(string desktopName, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern IntPtr GetProcessWindowStation();
        [DllImport("user32.dll")]
        private static extern bool EnumDesktops(IntPtr hwinsta, EnumDesktopProc lpEnumFunc, IntPtr lParam);
        [DllImport("user32.dll")]
        private static extern IntPtr GetThreadDesktop(uint dwThreadId);
        [DllImport("user32.dll")]
        private static extern bool GetUserObjectInformation(IntPtr hObj, int nIndex, byte[] pvInfo, uint nLength, out uint lpnLengthNeeded);

        public IntPtr DesktopHandle;

        public Desktop(IntPtr handle)
        {
            DesktopHandle = handle;
        }

        public string DesktopName
        {
            get { return GetObjectName(DesktopHandle); }
        }

        /// <summary>
        /// The names of the desktops of this process's window station.
        /// </summary>
        public static string[] GetDesktops()
        {
            ArrayList names = new ArrayList();
            EnumDesktops(GetProcessWindowStation(), delegate(string desktopName, IntPtr lParam)
            {
                names.Add(desktopName);
                return true;
            }, IntPtr.Zero);
            return (string[])names.ToArray(typeof(string));
        }

        /// <summary>
        /// The calling thread's desktop.
        /// </summary>
        public static Desktop GetCurrent()
        {
            return new Desktop(GetThreadDesktop((uint)AppDomain.GetCurrentThreadId()));
        }

        /// <summary>
        /// The name of a window station or desktop.
        /// </summary>
        public static string GetObjectName(IntPtr handle)
        {
            byte[] name = new byte[256];
            uint needed;
            if (!GetUserObjectInformation(handle, UOI_NAME, name, (uint)name.Length, out needed))
                return "";
            return Encoding.ASCII.GetString(name, 0, (int)needed - 1);
        }
    }
}
