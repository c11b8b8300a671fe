using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace DesktopDemoTests
{
    /// <summary>
    /// The server started as the README says, in a new working folder of its own, on $DISPLAY.
    /// </summary>
    public class ServerProcess : IDisposable
    {
        public static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public Process Process;

        /// <summary>
        /// config: the six lines of .config (multi monitor, events, sound, refresh rate, mirror
        /// driver, sound buffer), or null for none.
        /// </summary>
        public ServerProcess(string config, string arguments = "", Dictionary<string, string> environment = null)
        {
            Directory.CreateDirectory(Folder);
            if (config != null)
                File.WriteAllText(Path.Combine(Folder, ".config"), config.Replace(' ', '\n') + "\n");
            ProcessStartInfo start = new ProcessStartInfo("mono", arguments.Replace("{exe}", "\"" + Path.Combine(BinFolder, "DraleRenVOIPServer.exe") + "\""));
            if (arguments == "")
                start.Arguments = "\"" + Path.Combine(BinFolder, "DraleRenVOIPServer.exe") + "\"";
            start.WorkingDirectory = Folder;
            start.UseShellExecute = false;
            if (environment != null)
                foreach (KeyValuePair<string, string> pair in environment)
                    start.EnvironmentVariables[pair.Key] = pair.Value;
            Process = Process.Start(start);
            WaitFor(() => Listening(5555), 30000);
            // Started with its window on this display: the hooks post their messages through it.
            if (arguments == "" && environment == null)
                WaitFor(() => Run("xdotool", "search --onlyvisible --name \"^VOIP Server$\"") != "", 30000);
        }

        public string Log
        {
            get { return File.ReadAllText(Path.Combine(Folder, "voipLogs.log")); }
        }

        /// <summary>A file the server wrote in its folder, trimmed; empty while there is none.</summary>
        public string ReadFile(string name)
        {
            string path = Path.Combine(Folder, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }

        /// <summary>
        /// Runs the test with the server's environment set to a second Xvfb display of its own.
        /// </summary>
        public static void OnSecondDisplay(string display, string screens, Action<Dictionary<string, string>> test)
        {
            using (Process xvfb = Process.Start("Xvfb", display + " " + screens))
            {
                try
                {
                    WaitFor(() => Run("xdpyinfo", "-display " + display) != "", 10000);
                    test(new Dictionary<string, string> { { "DISPLAY", display } });
                }
                finally
                {
                    xvfb.Kill();
                }
            }
        }

        /// <summary>
        /// Changes the screen until the server has counted its client gone: without blind update
        /// it sees that when a send fails.
        /// </summary>
        public void AwaitClientGone()
        {
            int changes = 0;
            WaitFor(() =>
            {
                Background(changes++ % 2 == 0 ? "#102030" : "#203010");
                return ReadFile("ClientConnected.voip") == "0";
            }, 15000);
        }

        /// <summary>
        /// Whether a socket listens on the port, read from /proc/net/tcp without connecting.
        /// </summary>
        public static bool Listening(int port)
        {
            string local = ":" + port.ToString("X4") + " ";
            foreach (string table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
                foreach (string line in File.ReadAllLines(table))
                {
                    string[] fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length > 3 && (fields[1] + " ").EndsWith(local) && fields[3] == "0A")
                        return true;
                }
            return false;
        }

        public static void WaitFor(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    throw new TimeoutException();
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Paints the X root window. The test process keeps a display connection open first, so
        /// that Xvfb does not reset the root when xsetroot, its only client, goes.
        /// </summary>
        public static void Background(string colour)
        {
            System.Windows.Forms.Screen.PrimaryScreen.Bounds.ToString();
            Run("xsetroot", "-solid \"" + colour + "\"");
        }

        /// <summary>Runs an X tool such as xdotool and returns what it printed.</summary>
        public static string Run(string tool, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(tool, arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Trim();
            }
        }

        public void Dispose()
        {
            if (!Process.HasExited)
                Process.Kill();
            Process.WaitForExit();
            WaitFor(() => !Listening(5555) && !Listening(5556), 10000);
        }
    }
}
