using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using DesktopDemo.Server;
using DesktopDemo.Server.hook;
using DesktopDemo.Settings;
using Xunit;

namespace DesktopDemoTests
{
    public class StreamingTests
    {
        static readonly Color Background = Color.FromArgb(0x20, 0x60, 0xc0);

        static bool Near(Color expected, Color actual)
        {
            return Math.Abs(expected.R - actual.R) < 16 && Math.Abs(expected.G - actual.G) < 16 && Math.Abs(expected.B - actual.B) < 16;
        }

        static void AssertColour(Color expected, Color actual)
        {
            Assert.True(Near(expected, actual), "expected " + expected + " but got " + actual);
        }

        /// <summary>
        /// Reads images until one shows the colour at the point of the screen; fails after 20.
        /// </summary>
        internal static void AwaitColour(ImageClient client, Point point, Color colour)
        {
            for (int i = 0; i < 20; i++)
            {
                Point position;
                byte encoding;
                Bitmap image = client.ReadImage(out position, out encoding);
                Rectangle area = new Rectangle(position, image.Size);
                if (area.Contains(point) && Near(colour, image.GetPixel(point.X - position.X, point.Y - position.Y)))
                    return;
            }
            Assert.Fail("no image showed " + colour + " at " + point);
        }

        static void PostUpdate(int left, int top, int right, int bottom)
        {
            Message message = Message.Create(IntPtr.Zero, (int)ImageServer.RDT_PRIOR_UPDATE_MSG, (IntPtr)(top << 16 | left), (IntPtr)(bottom << 16 | right));
            UpdateMessageFilter.getInstance().PreFilterMessage(ref message);
        }

        [Theory]
        [InlineData(1, 0, 0, 32, 0, 1)]
        [InlineData(0, 7, 0, 16, 1, 2)]
        [InlineData(0, 0, 1, 32, 1, 0)]
        public void WindowsClientReceivesMonitorsResolutionAndTheScreen(int png, int jpeg, int bmp, int colours, int compress, byte encoding)
        {
            ServerProcess.Background("#2060c0");
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            using (new ServerProcess(null))
            using (ImageClient client = new ImageClient(ImageClient.Windows(png, jpeg, bmp, colours, 0, compress)))
            {
                Assert.Equal(1, client.Monitors);
                Assert.Equal(screen.Size, new Size(client.Width, client.Height));
                Point position;
                byte sentAs;
                Bitmap image = client.ReadImage(out position, out sentAs);
                Assert.Equal(encoding, sentAs);
                Assert.Equal(Point.Empty, position);
                Assert.Equal(screen.Size, image.Size);
                AssertColour(Background, image.GetPixel(screen.Width / 2, screen.Height - 200));
            }
        }

        [Fact]
        public void BlindUpdateKeepsSendingTheScreenAndShowsANewWindow()
        {
            ServerProcess.Background("#2060c0");
            using (new ServerProcess(null))
            using (ImageClient client = new ImageClient(ImageClient.Windows(1, 0, 0, 32, 1, 0)))
            {
                client.ReadImage();
                Stopwatch watch = Stopwatch.StartNew();
                client.ReadImage();
                Assert.InRange(watch.ElapsedMilliseconds, 0, 1500);

                using (Form window = new Form())
                {
                    window.StartPosition = FormStartPosition.Manual;
                    window.Bounds = new Rectangle(400, 300, 200, 200);
                    window.BackColor = Color.Red;
                    window.Show();
                    Bitmap image = null;
                    for (int i = 0; i < 20 && (image == null || image.GetPixel(500, 400).R < 200); i++)
                    {
                        Application.DoEvents();
                        image = client.ReadImage();
                    }
                    AssertColour(Color.Red, image.GetPixel(500, 400));
                }
            }
        }

        [Fact]
        public void WithoutBlindUpdateTheHookSendsWhatChangesOnTheScreen()
        {
            ServerProcess.Background("#2060c0");
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            using (ServerProcess server = new ServerProcess(null))
            using (ImageClient client = new ImageClient(ImageClient.Windows(1, 0, 0, 32, 0, 0)))
            {
                client.ReadImage();
                // Updates count from when the server has counted the client, after the first image.
                ServerProcess.WaitFor(() => server.ReadFile("ClientConnected.voip") == "1", 10000);
                ServerProcess.Background("#c06020");
                AwaitColour(client, new Point(screen.Width / 2, screen.Height - 200), Color.FromArgb(0xc0, 0x60, 0x20));
            }
        }

        [Fact]
        public void HookUpdatesArriveMergedAtTheSavedRefreshRate()
        {
            using (InProcessServer server = new InProcessServer())
            using (ImageClient client = new ImageClient(ImageClient.Windows(1, 0, 0, 32, 0, 0)))
            {
                client.ReadImage();
                // Updates flow before the test's own: a sender of an earlier in-process server
                // that still waits takes one batch and ends.
                CountUpdates(client, 500);
                // The third rectangle joins the first, which then overlaps the second.
                PostUpdate(0, 0, 600, 50);
                PostUpdate(700, 0, 1000, 50);
                PostUpdate(550, 0, 720, 400);
                List<Rectangle> pieces = ReadPieces(client, 2);
                Assert.Contains(new Rectangle(0, 0, 1000, 50), pieces);
                Assert.Contains(new Rectangle(0, 51, 720, 349), pieces);
                // The third widens the second over the first, at the same left edge: the wider
                // upper one comes whole, and the lower one below it.
                PostUpdate(0, 100, 400, 500);
                PostUpdate(500, 0, 800, 200);
                PostUpdate(0, 0, 510, 80);
                pieces = ReadPieces(client, 2);
                Assert.Contains(new Rectangle(0, 0, 800, 200), pieces);
                Assert.Contains(new Rectangle(0, 201, 400, 299), pieces);

                SaveRefreshRate(server, 0);
                int slow = CountUpdates(client, 1500);
                SaveRefreshRate(server, 2);
                int fast = CountUpdates(client, 1500);
                Assert.True(fast > 2 * slow, "images at 250 ms: " + slow + ", at 50 ms: " + fast);
            }
        }

        static List<Rectangle> ReadPieces(ImageClient client, int count)
        {
            List<Rectangle> pieces = new List<Rectangle>();
            for (int i = 0; i < count; i++)
            {
                Point position;
                byte encoding;
                Bitmap image = client.ReadImage(out position, out encoding);
                pieces.Add(new Rectangle(position, image.Size));
            }
            return pieces;
        }

        static void SaveRefreshRate(InProcessServer server, int index)
        {
            SettingsForm settings = new SettingsForm(server.Form);
            InProcessServer.Field<ComboBox>(settings, "objComboRefresh").SelectedIndex = index;
            InProcessServer.Click(settings, "saveConfig_Click");
        }

        /// <summary>Posts a small update again and again and counts the images received.</summary>
        static int CountUpdates(ImageClient client, int milliseconds)
        {
            bool posting = true;
            Thread poster = new Thread(() => { while (posting) { PostUpdate(10, 10, 20, 20); Thread.Sleep(5); } });
            poster.Start();
            int count = 0;
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                client.ReadImage();
                count++;
            }
            posting = false;
            poster.Join();
            Thread.Sleep(300);
            while (client.Client.Available > 0)
                client.ReadImage();
            return count;
        }

        [Fact]
        public void LinuxAndMultiMonitorClientsGetTheirScreen()
        {
            ServerProcess.OnSecondDisplay(":98", "+xinerama -screen 0 800x600x24 -screen 1 640x480x24", environment =>
            {
                using (ServerProcess server = new ServerProcess("True False False 1 False 0", "", environment))
                {
                    using (ImageClient client = new ImageClient(ImageClient.Windows(1, 0, 0, 32, 1, 0), 2))
                    {
                        Assert.Equal(2, client.Monitors);
                        Assert.Equal(new Size(640, 480), new Size(client.Width, client.Height));
                        Assert.Equal(new Size(640, 480), client.ReadImage().Size);
                    }
                    ServerProcess.WaitFor(() => server.ReadFile("ClientConnected.voip") == "0", 15000);
                    using (ImageClient client = new ImageClient(ImageClient.Linux(400, 300)))
                    {
                        Assert.Equal(2, client.Monitors);
                        Assert.Equal(new Size(800, 600), new Size(client.Width, client.Height));
                        Assert.Equal(new Size(400, 300), client.ReadImage().Size);
                    }
                }
            });
        }

        [Fact]
        public void OnADisplayTallerThan768TheLowerPartIsSentToo()
        {
            ServerProcess.OnSecondDisplay(":97", "-screen 0 800x1000x24", environment =>
            {
                using (ServerProcess server = new ServerProcess(null, "", environment))
                using (ImageClient client = new ImageClient(ImageClient.Windows(1, 0, 0, 32, 0, 0)))
                {
                    client.ReadImage();
                    ServerProcess.WaitFor(() => server.ReadFile("ClientConnected.voip") == "1", 10000);
                    Process.Start("xmessage", "-display :97 -geometry +40+900 -timeout 5 update");
                    Point position;
                    byte encoding;
                    do
                        client.ReadImage(out position, out encoding);
                    while (position.Y <= 768);
                }
            });
        }

        static int Sockets(Process process)
        {
            return ServerProcess.Run("find", "/proc/" + process.Id + "/fd -lname socket:*").Split('\n').Length;
        }

        [Fact]
        public void AfterADisconnectAScreenChangeLetsTheNextClientIn()
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            using (ServerProcess server = new ServerProcess(null))
            {
                int sockets = 0;
                for (int i = 0; i < 2; i++)
                {
                    using (ImageClient client = new ImageClient(ImageClient.Windows(1, 0, 0, 32, 0, 0)))
                    {
                        Assert.Equal(1, client.Monitors);
                        Assert.Equal(screen.Size, new Size(client.Width, client.Height));
                        Assert.Equal(screen.Size, client.ReadImage().Size);
                        ServerProcess.WaitFor(() => server.ReadFile("ClientConnected.voip") == "1", 10000);
                    }
                    server.AwaitClientGone();
                    // The server closes the connection it has ended.
                    ServerProcess.WaitFor(() => ServerProcess.Listening(5555), 10000);
                    if (i == 0)
                        sockets = Sockets(server.Process);
                    else
                        Assert.Equal(sockets, Sockets(server.Process));
                }
            }
        }
    }
}
