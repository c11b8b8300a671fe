using System.Diagnostics;
using System.IO;
using Xunit;

namespace DesktopDemoTests
{
    public class ServiceFileTests
    {
        [Fact]
        public void WritesTheServiceWrapperIniForTheServerInTheFolderItRunsIn()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string tool = Path.Combine(Path.GetDirectoryName(typeof(ServiceFileTests).Assembly.Location), "ServiceFile.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + tool + "\"");
            start.WorkingDirectory = folder;
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
                Assert.True(process.WaitForExit(30000));

            string[] lines = File.ReadAllLines(Path.Combine(folder, "XYNTService.ini"));
            Assert.Equal(new[] {
                "[Settings]",
                "ServiceName=CCTestService123",
                "CheckProcessSeconds = 30 ",
                "[Process0]",
                "CommandLine = " + folder + "\\DraleRenVOIPServer.exe",
                "WorkingDir = " + folder + "\\",
                "PauseStart= 1000",
                "PauseEnd= 1000",
                "UserInterface = Yes",
                "Restart = Yes" }, lines);
        }
    }
}
