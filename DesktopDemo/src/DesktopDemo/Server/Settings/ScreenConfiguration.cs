using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using DesktopDemo.Server.utility;

namespace DesktopDemo.Server.Settings
{
    /// <summary>
    /// The monitors of this machine and the one the client chose. Rectangles of single monitors
    /// are relative to FullScreenRectangle's top left.
    /// </summary>
    public class ScreenConfiguration
    {
        private static ScreenConfiguration instance = null;
        private ArrayList screens;
        private int screenindex;

        public short NoOfMonitors;
        /// <summary>The virtual screen that holds every monitor.</summary>
        public Rectangle FullScreenRectangle;
        /// <summary>The chosen monitor, or all of them.</summary>
        public Rectangle ScreenRectangle;

        private ScreenConfiguration()
        {
            Reload();
        }

        public static ScreenConfiguration getInstance()
        {
            if (instance == null)
                instance = new ScreenConfiguration();
            return instance;
        }

        /// <summary>
        /// Reads the monitors again, sorted by device name, and starts on the first one.
        /// </summary>
        public void Reload()
        {
            screens = new ArrayList(Screen.AllScreens);
            screens.Sort(new MonitorSorter());
            NoOfMonitors = (short)screens.Count;
            FullScreenRectangle = Rectangle.Empty;
            foreach (Screen screen in screens)
                FullScreenRectangle = FullScreenRectangle.IsEmpty ? screen.Bounds : Rectangle.Union(FullScreenRectangle, screen.Bounds);
            Screenindex = 0;
        }

        /// <summary>
        /// A monitor's index, or NoOfMonitors for all of them.
        /// </summary>
        public int Screenindex
        {
            get { return screenindex; }
            set
            {
                screenindex = value;
                if (value < NoOfMonitors)
                {
                    ScreenRectangle = ((Screen)screens[value]).Bounds;
                    ScreenRectangle.Offset(-FullScreenRectangle.X, -FullScreenRectangle.Y);
                }
                else
                    ScreenRectangle = new Rectangle(0, 0, FullScreenRectangle.Width, FullScreenRectangle.Height);
            }
        }

        /// <summary>
        /// The bounds of monitor number index, in screen coordinates.
        /// </summary>
        public Rectangle GetScreenBounds(int index)
        {
            return ((Screen)screens[index]).Bounds;
        }
    }
}
