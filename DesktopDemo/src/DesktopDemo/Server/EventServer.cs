using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;

using DesktopDemo.Server.Settings;

namespace DesktopDemo.Server
{
    /// <summary>
    /// Receives the keyboard and mouse events of the remote client on port 5556 and replays them
    /// on this desktop, and sends back the mouse position and status notices.
    /// One client is served at a time; when it disconnects the next one is accepted.
    /// </summary>
    /// <remarks>
    /// Every packet is little-endian.
    /// Client to server, 6 bytes: [0] type, [1] button (1 left, 2 right, 3 middle, else 0),
    /// [2..3] x (or the virtual-key code for keys), [4..5] y (0 for keys).
    /// Server to client, 5 bytes: [0] type, [1..4] payload.
    /// </remarks>
    public class EventServer
    {
        #region constants
        private const int EVENT_PORT = 5556;
        private const int IN_PACKET_SIZE = 6;
        private const int OUT_PACKET_SIZE = 5;

        // client -> server packet types
        private const byte EVT_MOUSE_MOVE = 1;
        private const byte EVT_MOUSE_DOWN = 2;
        private const byte EVT_MOUSE_UP = 3;
        private const byte EVT_KEY_DOWN = 4;
        private const byte EVT_KEY_UP = 5;
        private const byte EVT_SUSPEND = 6;
        private const byte EVT_RESUME = 7;
        private const byte EVT_FULL_REFRESH = 8;

        // server -> client packet types
        private const byte MSG_MOUSE_POSITION = 1;
        private const byte MSG_EVENTS_ACCEPTED = 2;
        private const byte MSG_RDP_CONNECTED = 3;

        // buttons
        private const byte BUTTON_LEFT = 1;
        private const byte BUTTON_RIGHT = 2;
        private const byte BUTTON_MIDDLE = 3;

        // MOUSEEVENTF_LEFTDOWN, RIGHTDOWN and MIDDLEDOWN, by button
        private static readonly uint[] BUTTON_DOWN_FLAGS = { 0, 0x0002, 0x0008, 0x0020 };
        private const uint KEYEVENTF_KEYUP = 0x0002;
        #endregion

        #region user32
        [DllImport("user32.dll")]
        private static extern bool SetCursorPos(int x, int y);

        [DllImport("user32.dll")]
        private static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint dwData, UIntPtr dwExtraInfo);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);
        #endregion

        private ImageServer imageServer;
        private Log log;

        // Tcp listener waiting for the event client.
        private TcpListener tcpListener = null;
        // The connected client, null when there is none.
        private Socket socketForClient = null;
        /// <summary>listener thread</summary>
        private Thread eventServerThread = null;
        // Stops the server.
        private volatile bool stopServer = false;
        // Keeps packets sent from different threads from interleaving.
        private object sendLock = new object();

        public EventServer(ImageServer imageServer)
        {
            this.imageServer = imageServer;
            log = Log.getInstance();
        }

        /// <summary>
        /// Starts listening on port 5556 and starts the thread that serves the clients.
        /// </summary>
        public void StartServer()
        {
            try
            {
                stopServer = false;
                tcpListener = new TcpListener(IPAddress.Any, EVENT_PORT);
                tcpListener.Start();
                log.WriteLog("message", "Event Server Start listener on port " + EVENT_PORT);
            }
            catch (Exception e)
            {
                log.WriteLog("Exception (" + e.Message + ")", e.StackTrace);
                tcpListener = null;
                return;
            }

            eventServerThread = new Thread(new ThreadStart(runEventServer));
            eventServerThread.Name = "event server thread runEventServer";
            eventServerThread.IsBackground = true;
            eventServerThread.Start();
            log.WriteLog("message", "Event Server listener thread started ");
        }

        /// <summary>
        /// Closes the client and the listener and ends the listener thread.
        /// </summary>
        public void StopServer()
        {
            try
            {
                log.WriteLog("message", "Stopping Event Server ");
                stopServer = true;

                closeClient();
                log.WriteLog("message", "Event client disconnected ");

                if (tcpListener != null)
                {
                    tcpListener.Stop();
                    tcpListener = null;
                    log.WriteLog("message", "Event listener stopped ");
                }

                if (eventServerThread != null)
                    eventServerThread.Join(2000);
            }
            catch (Exception e)
            {
                log.WriteLog("Exception", e.Message + '\n' + e.StackTrace);
            }
        }

        #region sending
        /// <summary>
        /// Sends the mouse position to the connected client; does nothing when there is none.
        /// </summary>
        public void SendMouseMoveEvent(short x, short y)
        {
            byte[] packet = new byte[OUT_PACKET_SIZE];
            packet[0] = MSG_MOUSE_POSITION;
            packet[1] = (byte)(x & 0xff);
            packet[2] = (byte)((x >> 8) & 0xff);
            packet[3] = (byte)(y & 0xff);
            packet[4] = (byte)((y >> 8) & 0xff);
            sendPacket(packet);
        }

        /// <summary>
        /// Tells the client whether its keyboard and mouse events are accepted.
        /// </summary>
        public void SendEventsAccepted(bool accepted)
        {
            byte[] packet = new byte[OUT_PACKET_SIZE];
            packet[0] = MSG_EVENTS_ACCEPTED;
            packet[1] = (byte)(accepted ? 1 : 0);
            sendPacket(packet);
        }

        /// <summary>
        /// Tells the client that this is a terminal services session.
        /// </summary>
        public void RDPConnected()
        {
            byte[] packet = new byte[OUT_PACKET_SIZE];
            packet[0] = MSG_RDP_CONNECTED;
            sendPacket(packet);
        }

        private void sendPacket(byte[] packet)
        {
            lock (sendLock)
            {
                Socket socket = socketForClient;
                if (socket == null)
                    return;
                try
                {
                    socket.Send(packet);
                }
                catch (Exception e)
                {
                    // The client is gone; later sends do nothing.
                    log.WriteLog("Exception", "Event Server send failed " + e.Message);
                    socketForClient = null;
                }
            }
        }
        #endregion

        #region listener thread
        private void runEventServer()
        {
            while (!stopServer)
            {
                Socket socket = null;
                try
                {
                    TcpListener listener = tcpListener;
                    if (listener == null)
                        break;
                    log.WriteLog("waiting", "waiting for accepting event Socket");
                    socket = listener.AcceptSocket();
                    lock (sendLock)
                    {
                        socketForClient = socket;
                    }
                    log.WriteLog("message", "Event client connected from " + (((IPEndPoint)socket.RemoteEndPoint).Address.ToString()));

                    SendEventsAccepted(VOIPConfiguration.getInstance().eventsOpt);

                    byte[] packet = new byte[IN_PACKET_SIZE];
                    while (!stopServer && readPacket(socket, packet))
                    {
                        handlePacket(packet);
                    }
                    log.WriteLog("Client Status ", "event client is Disconnected ");
                }
                catch (Exception e)
                {
                    if (!stopServer)
                        log.WriteLog("Exception:(" + e.Message + "):", e.ToString());
                }
                closeClient();
            }
            log.WriteLog("message", "Event Server thread ended ");
        }

        /// <summary>
        /// Reads one whole packet. Returns false when the client has gone.
        /// </summary>
        private bool readPacket(Socket socket, byte[] packet)
        {
            int got = 0;
            while (got < packet.Length)
            {
                int n = socket.Receive(packet, got, packet.Length - got, SocketFlags.None);
                if (n <= 0)
                    return false;
                got += n;
            }
            return true;
        }

        private void closeClient()
        {
            Socket socket = null;
            lock (sendLock)
            {
                socket = socketForClient;
                socketForClient = null;
            }
            if (socket != null)
                socket.Close();
        }
        #endregion

        #region event handling
        private void handlePacket(byte[] packet)
        {
            byte type = packet[0];
            byte button = packet[1];
            short x = (short)(packet[2] | (packet[3] << 8));
            short y = (short)(packet[4] | (packet[5] << 8));

            try
            {
                switch (type)
                {
                    case EVT_MOUSE_MOVE:
                    case EVT_MOUSE_DOWN:
                    case EVT_MOUSE_UP:
                    case EVT_KEY_DOWN:
                    case EVT_KEY_UP:
                        if (!VOIPConfiguration.getInstance().eventsOpt)
                            return;
                        handleInput(type, button, x, y);
                        break;

                    case EVT_SUSPEND:
                        imageServer.clientSuspended();
                        break;

                    case EVT_RESUME:
                        imageServer.clientResumed();
                        break;

                    case EVT_FULL_REFRESH:
                        imageServer.SendFullScreenImage();
                        break;
                }
            }
            catch (Exception e)
            {
                // a failing call must not drop the client
                log.WriteLog("Exception", "Event Server packet " + type + " " + e.Message + '\n' + e.StackTrace);
            }
        }

        private void handleInput(byte type, byte button, short x, short y)
        {
            switch (type)
            {
                case EVT_MOUSE_MOVE:
                    SetCursorPos(x, y);
                    break;

                case EVT_MOUSE_DOWN:
                case EVT_MOUSE_UP:
                    SetCursorPos(x, y);
                    if (button >= BUTTON_LEFT && button <= BUTTON_MIDDLE)
                    {
                        // Each button's up flag is twice its down flag.
                        uint flag = BUTTON_DOWN_FLAGS[button];
                        mouse_event(type == EVT_MOUSE_DOWN ? flag : flag * 2, 0, 0, 0, UIntPtr.Zero);
                    }
                    break;

                case EVT_KEY_DOWN:
                    keybd_event((byte)x, 0, 0, UIntPtr.Zero);
                    break;

                case EVT_KEY_UP:
                    keybd_event((byte)x, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
                    break;
            }
        }
        #endregion
    }
}
