using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DesktopDemo;
using DesktopDemo.Server.Settings;

namespace DesktopDemoTests
{
    /// <summary>
    /// The server's main window created in the test process, for the jobs that post window
    /// messages to its message filter or drive its dialogs. Its working folder is the test's; at
    /// the end the saved settings go and the shared ones are a fresh start's again.
    /// </summary>
    public class InProcessServer : IDisposable
    {
        public readonly ServerMainForm Form = new ServerMainForm();

        public InProcessServer()
        {
            ServerProcess.WaitFor(() => ServerProcess.Listening(5555) && ServerProcess.Listening(5556), 10000);
        }

        /// <summary>Calls a private handler such as a button's click.</summary>
        public static void Click(object target, string handler)
        {
            target.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { null, EventArgs.Empty });
        }

        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public void Dispose()
        {
            Form.stopVOIPServerToolStripMenuItem_Click(null, null);
            Form.Dispose();
            File.Delete(".config");
            File.Delete(".defaults");
            VOIPConfiguration configuration = VOIPConfiguration.getInstance();
            configuration.multiMonitor = configuration.eventsOpt = configuration.soundOpt = configuration.IsMirrorDriverEnabled = false;
            configuration.Refreshrate = configuration.soundBufferCase = 0;
            ServerProcess.WaitFor(() => !ServerProcess.Listening(5555) && !ServerProcess.Listening(5556), 10000);
        }
    }
}
