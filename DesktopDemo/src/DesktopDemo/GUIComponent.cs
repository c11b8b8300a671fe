using System.Drawing;
using DesktopDemo.Properties;
using DesktopDemo.Server.Settings;

namespace DesktopDemo
{
    internal class GUIComponent
    {
        /// <summary>
        /// The brand's icon: Sentalvoip in a Sentral build, else TelleRexvoip.
        /// </summary>
        public static Icon getIcon()
        {
            if (VOIPConfiguration.getInstance().IsSentralBuild)
                return Resources.Sentalvoip;
            return Resources.TelleRexvoip;
        }
    }
}
