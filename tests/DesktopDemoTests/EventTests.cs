using System;
using System.Drawing;
using System.Net.Sockets;
using System.Windows.Forms;
using DesktopDemo.Settings;
using Xunit;

namespace DesktopDemoTests
{
    public class EventTests
    {
        const string SettingsTitle = "TelleRex VOIP Server Settings";

        /// <summary>Connects to 5556 and reads the events-accepted notice sent on connect.</summary>
        static NetworkStream Connect(TcpClient client, byte accepted)
        {
            client.Connect("127.0.0.1", 5556);
            client.ReceiveTimeout = 20000;
            NetworkStream stream = client.GetStream();
            Assert.Equal(new byte[] { 2, accepted, 0, 0, 0 }, Read(stream));
            return stream;
        }

        static byte[] Read(NetworkStream stream)
        {
            byte[] packet = new byte[5];
            for (int done = 0; done < 5; )
                done += stream.Read(packet, done, 5 - done);
            return packet;
        }

        static void Send(NetworkStream stream, byte type, int button, int x, int y)
        {
            stream.Write(new byte[] { type, (byte)button, (byte)x, (byte)(x >> 8), (byte)y, (byte)(y >> 8) }, 0, 6);
        }

        static void Key(NetworkStream stream, int virtualKey)
        {
            Send(stream, 4, 0, virtualKey, 0);
            Send(stream, 5, 0, virtualKey, 0);
        }

        /// <summary>Clicks at (x, y) as the client: a move, a left button down and up.</summary>
        static void Click(NetworkStream stream, int x, int y)
        {
            Send(stream, 2, 1, x, y);
            Send(stream, 3, 1, x, y);
        }

        static Point MenuBar()
        {
            string[] geometry = ServerProcess.Run("xdotool", "search --onlyvisible --name \"^VOIP Server$\" getwindowgeometry --shell").Split('\n');
            return new Point(int.Parse(geometry[1].Substring(2)), int.Parse(geometry[2].Substring(2)) + 13);
        }

        [Fact]
        public void TheClientMovesClicksAndTypesWhileEventsAreAccepted()
        {
            using (ServerProcess server = new ServerProcess("False True False 1 False 0"))
            using (TcpClient client = new TcpClient())
            {
                NetworkStream stream = Connect(client, 1);
                Send(stream, 1, 0, 100, 200);
                ServerProcess.WaitFor(() => ServerProcess.Run("xdotool", "getmouselocation").StartsWith("x:100 y:200 "), 5000);

                Point menu = MenuBar();
                Click(stream, menu.X + 45, menu.Y);
                ServerProcess.WaitFor(() => ServerProcess.Run("xdotool", "search --onlyvisible --name \"^" + SettingsTitle + "$\"") != "", 10000);
                // The first check box has the focus: Space ticks it, three Tabs reach Save, Space saves.
                Key(stream, 0x20);
                Key(stream, 0x09);
                Key(stream, 0x09);
                Key(stream, 0x09);
                Key(stream, 0x20);
                ServerProcess.WaitFor(() => server.ReadFile(".config").StartsWith("True"), 10000);
            }
        }

        [Fact]
        public void NothingMovesOrOpensWhileEventsAreRefused()
        {
            using (ServerProcess server = new ServerProcess("False False False 1 False 0"))
            using (TcpClient client = new TcpClient())
            {
                ServerProcess.Run("xdotool", "mousemove 5 5");
                NetworkStream stream = Connect(client, 0);
                Point menu = MenuBar();
                Send(stream, 1, 0, 100, 200);
                Click(stream, menu.X + 45, menu.Y);
                Key(stream, 0x20);
                System.Threading.Thread.Sleep(2000);
                Assert.StartsWith("x:5 y:5 ", ServerProcess.Run("xdotool", "getmouselocation"));
                Assert.Equal("", ServerProcess.Run("xdotool", "search --onlyvisible --name \"^" + SettingsTitle + "$\""));
            }
        }

        [Fact]
        public void TheClientHearsOfSavedSettings()
        {
            using (InProcessServer server = new InProcessServer())
            using (TcpClient client = new TcpClient())
            {
                bool accepted = DesktopDemo.Server.Settings.VOIPConfiguration.getInstance().eventsOpt;
                NetworkStream stream = Connect(client, (byte)(accepted ? 1 : 0));

                SettingsForm settings = new SettingsForm(server.Form);
                InProcessServer.Field<CheckBox>(settings, "eventsOpt").Checked = !accepted;
                InProcessServer.Click(settings, "saveConfig_Click");
                Assert.Equal(new byte[] { 2, (byte)(accepted ? 0 : 1), 0, 0, 0 }, Read(stream));
            }
        }

        [Fact]
        public void TheClientOfAConnectedScreenHearsWhereThePointerMoves()
        {
            ServerProcess.Run("xdotool", "mousemove 5 5");
            using (ServerProcess server = new ServerProcess(null))
            using (ImageClient images = new ImageClient(ImageClient.Windows(1, 0, 0, 32, 0, 0)))
            using (TcpClient client = new TcpClient())
            {
                images.ReadImage();
                NetworkStream stream = Connect(client, 0);
                ServerProcess.WaitFor(() => server.ReadFile("ClientConnected.voip") == "1", 10000);
                ServerProcess.Run("xdotool", "mousemove 321 234");
                Assert.Equal(new byte[] { 1, 321 & 0xff, 321 >> 8, 234, 0 }, Read(stream));
            }
        }

        [Fact]
        public void AfterResumeAndRefreshTheClientGetsAFullImage()
        {
            using (ServerProcess server = new ServerProcess(null))
            using (ImageClient images = new ImageClient(ImageClient.Windows(1, 0, 0, 32, 0, 0)))
            using (TcpClient client = new TcpClient())
            {
                images.ReadImage();
                images.Drain();
                NetworkStream stream = Connect(client, 0);
                Send(stream, 6, 0, 0, 0);
                System.Threading.Thread.Sleep(1000);
                Assert.Equal(0, images.Client.Available);
                Send(stream, 7, 0, 0, 0);
                Assert.Equal(Screen.PrimaryScreen.Bounds.Size, images.ReadImage().Size);
                Send(stream, 8, 0, 0, 0);
                Assert.Equal(Screen.PrimaryScreen.Bounds.Size, images.ReadImage().Size);
                // The resumed server goes on: it sees the client go.
                images.Dispose();
                server.AwaitClientGone();
            }
        }
    }
}
