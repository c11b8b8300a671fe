using System;
using System.Drawing;
using System.Windows.Forms;
using DesktopDemo.Server;
using DesktopDemo.Server.ScreenCapture;
using DesktopDemo.Server.Settings;
using MirrorDriver;
using Xunit;

namespace DesktopDemoTests
{
    public class MirrorTests
    {
        [Fact]
        public void WithTheMirrorDriverOnTheFirstImageComesFromItsBuffer()
        {
            ServerProcess.Background("#40a020");
            using (ServerProcess server = new ServerProcess("False False False 1 True 0"))
            using (ImageClient client = new ImageClient(ImageClient.Windows(1, 0, 0, 32, 0, 0)))
            {
                Bitmap image = client.ReadImage();
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                Assert.Equal(screen.Size, image.Size);
                Color pixel = image.GetPixel(screen.Width / 2, screen.Height - 200);
                Assert.Equal(Color.FromArgb(0x40, 0xa0, 0x20).ToArgb(), pixel.ToArgb());
                Assert.Equal("1", server.ReadFile("mirror_status.dat"));
                Assert.DoesNotContain("not found", server.Log);
                Assert.DoesNotContain("disabled", server.Log);
                Assert.DoesNotContain("Hooks Initialized", server.Log);
            }
        }

        [Fact]
        public void WithTheMirrorDriverOffTheHooksAndTheScreenCaptureAreUsed()
        {
            using (ServerProcess server = new ServerProcess(null))
            {
                Assert.Contains("Mirage Mirror Driver found, but disabled from configuration", server.Log);
                Assert.Contains("Hooks Initialized", server.Log);
                using (ImageClient client = new ImageClient(ImageClient.Windows(1, 0, 0, 32, 0, 0)))
                    Assert.Equal(Screen.PrimaryScreen.Bounds.Size, client.ReadImage().Size);
            }
        }

        [Fact]
        public void ARegionIsReadFromItsPlaceInTheBuffer()
        {
            ServerProcess.Background("#000080");
            VOIPConfiguration.getInstance().IsMirrorDriverEnabled = true;
            Rectangle full = ScreenConfiguration.getInstance().FullScreenRectangle;
            MirrorDriverScreenRenderer renderer = new MirrorDriverScreenRenderer("Mirage Driver", "dfmirage", 0, 0, 0, 0,
                                                                                 full.X, full.Y, full.Width, full.Height, 32);
            using (Form window = new Form())
            {
                window.StartPosition = FormStartPosition.Manual;
                window.FormBorderStyle = FormBorderStyle.None;
                window.Bounds = new Rectangle(300, 200, 100, 80);
                window.BackColor = Color.Yellow;
                window.Show();
                for (int i = 0; i < 20; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(20);
                }
                renderer.Load();
                renderer.SetScreenPointer();
                MirrorScreenCapture capture = new MirrorScreenCapture();
                capture.Init(renderer);

                Bitmap inside = capture.GetImage(210, 310, 270, 390);
                Assert.Equal(new Size(80, 60), inside.Size);
                Assert.Equal(Color.Yellow.ToArgb(), inside.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.Yellow.ToArgb(), inside.GetPixel(79, 59).ToArgb());
                Bitmap edge = capture.GetImage(190, 290, 210, 310);
                Assert.Equal(Color.FromArgb(0, 0, 0x80).ToArgb(), edge.GetPixel(0, 0).ToArgb());
                Assert.Equal(Color.Yellow.ToArgb(), edge.GetPixel(19, 19).ToArgb());
                renderer.UnloadMirrorDriver();
            }
            VOIPConfiguration.getInstance().IsMirrorDriverEnabled = false;
        }
    }
}
