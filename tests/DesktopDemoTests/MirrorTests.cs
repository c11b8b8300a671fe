using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace DesktopDemoTests
{
    public class MirrorTests
    {
        [Fact]
        public void WithTheMirrorDriverOnTheImagesAndTheUpdatesComeFromItsBuffer()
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
                ServerProcess.WaitFor(() => server.ReadFile("ClientConnected.voip") == "1", 10000);

                ServerProcess.Background("#2080ff");
                StreamingTests.AwaitColour(client, new Point(screen.Width / 2, screen.Height - 200), Color.FromArgb(0x20, 0x80, 0xff));
            }
        }
    }
}
