using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using DesktopDemo.Server.Settings;
using DesktopDemo.Server.utility;
using DesktopDemo.Settings;
using Microsoft.Win32;
using Xunit;

namespace DesktopDemoTests
{
    public class MainWindowTests
    {
        static string VisibleWindow(string name)
        {
            string found = ServerProcess.Run("xdotool", "search --onlyvisible --name \"^" + name + "$\"");
            return found.Split('\n')[0];
        }

        /// <summary>Clicks the menu item that lies at x in the window's menu bar.</summary>
        static void ClickMenu(string window, int x)
        {
            ServerProcess.Run("xdotool", "mousemove --window " + window + " " + x + " 13 click 1");
        }

        [Fact]
        public void StartsWithItsWindowThenStopsAndExitsFromTheMenu()
        {
            // With Enable Sound saved on, Stop also ends the sound server's listener.
            using (ServerProcess server = new ServerProcess("False False True 1 False 0"))
            {
                Assert.Contains("image Server Start listener", server.Log);
                string window = VisibleWindow("VOIP Server");
                Assert.NotEqual("", window);
                using (ImageClient client = new ImageClient(ImageClient.Windows(1, 0, 0, 32, 0, 0)))
                    client.ReadImage();

                ClickMenu(window, 180);
                ServerProcess.WaitFor(() => !ServerProcess.Listening(5555) && !ServerProcess.Listening(5557), 10000);
                System.Threading.Thread.Sleep(1000);
                Assert.False(server.Process.HasExited);
                // The connection's balloon still shows: its thread must not hold the process.
                Assert.NotEqual("", VisibleWindow("Balloon"));
                ClickMenu(window, 280);
                ServerProcess.WaitFor(() => server.Process.HasExited, 20000);
            }
        }

        [Fact]
        public void StopWritesNoAccelerationLevelWhereNoVideoDriverIsNamed()
        {
            using (RegistryKey video = Registry.LocalMachine.CreateSubKey(@"HARDWARE\DEVICEMAP\VIDEO"))
            {
                video.DeleteValue("Acceleration.Level", false);
                using (InProcessServer server = new InProcessServer())
                    server.Form.stopVOIPServerToolStripMenuItem_Click(null, null);
                Assert.Null(video.GetValue("Acceleration.Level"));
            }
        }

        [Fact]
        public void SettingsDialogShowsSavesAndRestoresTheConfiguration()
        {
            VOIPConfiguration configuration = VOIPConfiguration.getInstance();
            using (InProcessServer server = new InProcessServer())
            {
                File.WriteAllText(".config", "True\nFalse\nFalse\n2\nFalse\n5\n");
                configuration.readFromFile();
                SettingsForm dialog = new SettingsForm(server.Form);
                CheckBox multiMonitor = InProcessServer.Field<CheckBox>(dialog, "multiMonitorOpt");
                CheckBox events = InProcessServer.Field<CheckBox>(dialog, "eventsOpt");
                ComboBox refresh = InProcessServer.Field<ComboBox>(dialog, "objComboRefresh");
                TrackBar soundBuffer = InProcessServer.Field<TrackBar>(dialog, "tbSoundBuffer");
                Assert.True(multiMonitor.Checked);
                Assert.False(events.Checked);
                Assert.Equal(2, refresh.SelectedIndex);
                Assert.Equal(5, soundBuffer.Value);

                events.Checked = true;
                InProcessServer.Click(dialog, "btSetDefaults_Click");
                Assert.Equal(new[] { "True", "True", "False", "2", "False", "5" }, File.ReadAllLines(".defaults"));
                multiMonitor.Checked = false;
                soundBuffer.Value = 1;
                InProcessServer.Click(dialog, "btRestoreDefaults_Click");
                Assert.True(multiMonitor.Checked);
                Assert.Equal(5, soundBuffer.Value);

                InProcessServer.Click(dialog, "discardConfig_Click");
                Assert.True(dialog.IsDisposed);
                Assert.Equal(new[] { "True", "False", "False", "2", "False", "5" }, File.ReadAllLines(".config"));

                dialog = new SettingsForm(server.Form);
                InProcessServer.Field<CheckBox>(dialog, "multiMonitorOpt").Checked = false;
                InProcessServer.Field<CheckBox>(dialog, "eventsOpt").Checked = true;
                InProcessServer.Field<ComboBox>(dialog, "objComboRefresh").SelectedIndex = 1;
                InProcessServer.Field<TrackBar>(dialog, "tbSoundBuffer").Value = 3;
                InProcessServer.Click(dialog, "saveConfig_Click");
                Assert.True(dialog.IsDisposed);
                Assert.Equal(new[] { "False", "True", "False", "1", "False", "3" }, File.ReadAllLines(".config"));
                Assert.False(configuration.multiMonitor);
                Assert.Equal(150, ImageNetworkSender.TimeOutForTimer);
            }
        }

        [Fact]
        public void RunsAsAServiceUntilTheHostIsStopped()
        {
            // The service host runs the program with the folder given by -d: as its base folder,
            // so that is the program's own folder, as in the README.
            string lockFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string log = Path.Combine(ServerProcess.BinFolder, "voipLogs.log");
            using (ServerProcess server = new ServerProcess(null, "/usr/lib/mono/4.5/mono-service.exe -l:" + lockFile + " -d:\"" + ServerProcess.BinFolder + "\" {exe} -service"))
            {
                Assert.Contains("image Server Start listener", File.ReadAllText(log));
                Assert.Equal("", VisibleWindow("VOIP Server"));
                ServerProcess.Run("kill", File.ReadAllText(lockFile).Trim());
                ServerProcess.WaitFor(() => server.Process.HasExited && !ServerProcess.Listening(5555), 20000);
                Assert.Contains("Stopping image Server", File.ReadAllText(log));
            }
        }

        [Fact]
        public void AConnectionShowsTheBalloonForTenSeconds()
        {
            using (new ServerProcess(null))
            using (ImageClient client = new ImageClient(ImageClient.Windows(1, 0, 0, 32, 0, 0)))
            {
                client.ReadImage();
                ServerProcess.WaitFor(() => VisibleWindow("Balloon") != "", 5000);
                Stopwatch shown = Stopwatch.StartNew();
                ServerProcess.WaitFor(() => VisibleWindow("Balloon") == "", 15000);
                Assert.InRange(shown.ElapsedMilliseconds, 7000, 12000);
            }
        }
    }
}
