using System;
using System.Drawing;
using System.Windows.Forms;
using DesktopDemo.Server;
using DesktopDemo.Server.Audio;
using DesktopDemo.Server.Settings;
using DesktopDemo.Settings;

namespace DesktopDemo
{
    /// <summary>
    /// The server's window: it starts the image, event and sound servers, and its menu opens the
    /// settings, stops the servers or ends the program. As a service it is created but never shown.
    /// </summary>
    public class ServerMainForm : Form
    {
        /// <summary>
        /// The sound server always listens on this fixed port.
        /// </summary>
        private const int AudioPort = 5557;

        private MenuStrip menuStrip;
        private ToolStripMenuItem settingsToolStripMenuItem;
        private ToolStripMenuItem stopVOIPServerToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;

        private CursorHandler cursorHandler;
        private ImageServer imageServer;
        private EventServer eventServer;
        private VOIPConfiguration voipConfiguration = VOIPConfiguration.getInstance();
        private bool audioServerStarted = false;

        public ServerMainForm()
        {
            InitializeComponent();
            this.Icon = GUIComponent.getIcon();

            cursorHandler = new CursorHandler();
            imageServer = new ImageServer(cursorHandler);
            imageServer.SetFormInstance(this);
            eventServer = new EventServer(imageServer);
            // The event server is started before the image server is given it and started.
            eventServer.StartServer();
            imageServer.setEventServer(eventServer);
            imageServer.startServer();
            // The sound server is started at launch only when sound is enabled in the
            // configuration.
            if (voipConfiguration.soundOpt)
                startAudioServer(true);
        }

        private void InitializeComponent()
        {
            this.menuStrip = new MenuStrip();
            this.settingsToolStripMenuItem = new ToolStripMenuItem();
            this.stopVOIPServerToolStripMenuItem = new ToolStripMenuItem();
            this.exitToolStripMenuItem = new ToolStripMenuItem();
            this.menuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip
            // 
            this.menuStrip.Items.AddRange(new ToolStripItem[] {
                this.settingsToolStripMenuItem,
                this.stopVOIPServerToolStripMenuItem,
                this.exitToolStripMenuItem});
            this.menuStrip.Location = new Point(0, 0);
            this.menuStrip.Name = "menuStrip";
            this.menuStrip.Size = new Size(320, 24);
            // 
            // settingsToolStripMenuItem
            // 
            this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            this.settingsToolStripMenuItem.Text = "&Settings";
            this.settingsToolStripMenuItem.Click += new EventHandler(this.settingsToolStripMenuItem_Click);
            // 
            // stopVOIPServerToolStripMenuItem
            // 
            this.stopVOIPServerToolStripMenuItem.Name = "stopVOIPServerToolStripMenuItem";
            this.stopVOIPServerToolStripMenuItem.Text = "S&top VOIP Server";
            this.stopVOIPServerToolStripMenuItem.Click += new EventHandler(this.stopVOIPServerToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // ServerMainForm
            // 
            this.ClientSize = new Size(320, 80);
            this.Controls.Add(this.menuStrip);
            this.MainMenuStrip = this.menuStrip;
            this.MaximizeBox = false;
            this.Name = "ServerMainForm";
            this.Text = "VOIP Server";
            this.menuStrip.ResumeLayout(false);
            this.menuStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private void settingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            new SettingsForm(this).Show();
        }

        public void stopVOIPServerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Image and event servers are stopped before sound, and the video settings are reset
            // last.
            imageServer.StopServer();
            eventServer.StopServer();
            AudioConnector.getInstance().stopServer();
            imageServer.ResetVideoSetting();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Servers are stopped before the message loop is told to end.
            stopVOIPServerToolStripMenuItem_Click(sender, e);
            Application.Exit();
        }

        /// <summary>
        /// Tells the connected client whether its keyboard and mouse events are accepted.
        /// </summary>
        public void sendClientNotifications(bool eventsAccepted)
        {
            eventServer.SendEventsAccepted(eventsAccepted);
        }

        /// <summary>
        /// Starts the sound server on its port, or restarts the capture when it runs already.
        /// </summary>
        public void startAudioServer(bool start)
        {
            // Keeps the result of the last start; when it returns false, stopAudioServer does
            // nothing.
            if (start)
                audioServerStarted = AudioConnector.getInstance().StartAudioServer(AudioPort);
        }

        /// <summary>
        /// Stops the capture of a started sound server; one that never started stays ready to.
        /// </summary>
        public void stopAudioServer()
        {
            if (audioServerStarted)
                AudioConnector.getInstance().StopAudioCapturing();
        }

        public void sendImageServerMMPermission(bool allowed)
        {
            imageServer.SetMMPermission(allowed);
        }
    }
}
