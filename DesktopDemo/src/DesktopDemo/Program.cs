using System.Windows.Forms;
using System.ServiceProcess;
using System.Security.Principal;
using Microsoft.Win32;
using VideoSetting;
using DesktopDemo.Server;
using DesktopDemo.Server.Settings;
using DesktopDemo.Properties;

namespace DesktopDemo
{
    static class Program
    {
        [System.STAThread]
        static void Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "-service")
                ServiceBase.Run(new ServerService());
            else
                Application.Run(new ServerMainForm());
        }
    }

    /// <summary>
    /// Windows service host that creates the main server form on start.
    /// </summary>
    internal class ServerService : ServiceBase
    {
        private ServerMainForm serverform = null;
        private System.ComponentModel.IContainer components = null;

        public ServerService()
        {
            // This call is required by the Windows.Forms Designer.
            InitializeComponent();
        }
        protected override void OnStart(string[] args)
        {
            serverform = new ServerMainForm();
        }

        /// <summary>
        /// Stops the VOIP server through the form's menu handler; null sender and args are passed.
        /// </summary>
        protected override void OnStop()
        {
            // OnStart may not have run or may have failed before the form existed.
            if (serverform != null)
                serverform.stopVOIPServerToolStripMenuItem_Click(null, null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "ServerService";
        }
    }
}
