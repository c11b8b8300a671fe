namespace DesktopDemo.Server
{
    /// <summary>
    /// Keeps what the cursor handling needs to know of the connected client.
    /// </summary>
    public class CursorHandler
    {
        private bool isLinuxClient = false;

        /// <summary>
        /// Called by ImageServer once it knows the type of the client.
        /// </summary>
        public void ClientLinux(bool isLinux)
        {
            isLinuxClient = isLinux;
        }
    }
}
