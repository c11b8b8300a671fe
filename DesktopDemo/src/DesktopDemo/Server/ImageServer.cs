using VOIPPacketLib;
using System;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using MirrorDriver;

using VideoSetting;

using DesktopDemo.Server.Session;
using DesktopDemo.Server.ScreenCapture;
using DesktopDemo.Server.Settings;
using DesktopDemo.Server.utility;
using System.Diagnostics;
using DesktopDemo.Server.hook;
using BalloonPopup;

namespace DesktopDemo.Server
{
    public class ImageServer
    {
        /// <summary>The windows message ID that is used whne the hook dll encounters an update to the screen.</summary>
        public static uint RDT_UPDATE_MSG = RegisterWindowMessage("RDT.Update.Msg");
        /// <summary>The windows message ID that is used whne the hook dll encounters a screen switch.</summary>
        public static uint RDT_FULL_UPDATE_MSG = RegisterWindowMessage("RDT.Full.Update.Msg");
        public static uint RDT_PRIOR_UPDATE_MSG = RegisterWindowMessage("RDT.Prior.Update.Msg");
        public static uint RDT_test_MSG = RegisterWindowMessage("RDT.test.Msg");
        public static uint WM_MOUSEMOVE = RegisterWindowMessage("MOUSEMOVE.Update.Msg");
        public static uint MIR_DRIVER_UNLOAD = RegisterWindowMessage("MIR.Driver.Unload");
        public static uint SEND_UPDATES_NOW = RegisterWindowMessage("Send.updates.now");
        private static int requestedScreen = 0;
        private static bool monitorStartFlag = false;
        // SetDesktopBackground
        private const UInt32 SPI_SETDESKWALLPAPER = 0x0014;
        private const UInt32 SPIF_UPDATEINIFILE = 0x0001;
        private const UInt32 SPIF_SENDWININICHANGE = 0x0002;
        private CursorHandler curServer;

        //ctrl render thread class
        private MirrorDriverScreenRenderer mirrorDrv;

        private ServerMainForm wnd;
        /// <summary>Updates windows hook.</summary>
        private hook.UpdateMessageFilter messageFilter;

        /// <summary>The server thread, which runs runServerApp.</summary>
        public Thread serverThread;
        /// <summary>hook sniffer thread </summary>
        public System.Threading.Thread HookSnifferTh;
        /// <summary>sender thread </summary>
        public System.Threading.Thread sendImageThread;

        private Log log;
        private VOIPConfiguration voipconfiguration;
        private ImageNetworkSender objNetworkSender = null;

        // Stops the server.
        private bool stopServer = false;
        public bool rdp = false;
        // Holds the 10 bytes that will be sent before an image is sent.
        private byte[] headerBytes = new byte[10];
        short screenX = 1024;
        short screenY = 768;
        bool start = false;

        public static int delayMilliSec;
        private Rectangle rectangle = Rectangle.Empty;
        public Socket socketForClient = null;
        bool clientSuspend = false;
        bool isLinuxClient = false;
        int clientWidth = 800;
        int clientHeight = 600;
        DesktopSwitcher dsw = new DesktopSwitcher();
        bool WinlogonFlag = false;
        int refreshRate = -1;
        #region hooks
        /// <summary>
        /// exported function from the Hook GDI library
        /// sets the hook 
        /// </summary>
        /// <returns>returns true on success else false </returns>
        /// <param name="thread_id">thread identifier</param>
        /// <param name="UpdateMsg">Windows message ID to use when the the hook encounters an update.</param>
        /// <param name="FullUpdate">Windows message ID to use when the the hook encounters an switch.</param>
        [DllImport("GDIHookDll.dll", EntryPoint = "InitializeHook")]
        private static extern bool InitializeHook(uint thread_id, uint UpdateMsg, uint FullUpdate, uint PriorUpdate);

        /// <summary>
        /// exported function from the hook dll library
        /// unloads the hook dll 
        /// </summary>
        [DllImport("GDIHookDll.dll", EntryPoint = "UninitializeHook")]
        private static extern void UninitializeHook();

        /// <summary>
        /// exported function from the mouse hook dll library.
        /// set the mouse hook 
        /// </summary>
        [DllImport("MouseHookDll.dll", EntryPoint = "InitializeHook")]
        private static extern bool InitializeMouseHook(uint thread_id, uint _WM_MOUSEMOVE);

        /// <summary>
        /// exported function from the mouse hook dll library.
        /// unloads the hook dll 
        /// </summary>
        [DllImport("MouseHookDll.dll", EntryPoint = "UninitializeHook")]
        private static extern void UninitializeMouseHook();

        /// <summary>
        /// exported function from the Hook GDI library
        /// retrives updated rectangle captured by hook dll 
        /// </summary>
        /// <returns>message id for hook call back</returns>
        /// <param name="x1">updated Left value</param>
        /// <param name="y1">updated Top value</param>
        /// <param name="x2">updated Right value</param>
        /// <param name="y2">updated Bottom value</param>
        [DllImport("GDIHookDll.dll", EntryPoint = "GetWindowUpdate")]
        private static extern IntPtr GetWindowUpdate(ref int x1, ref int y1, ref int x2, ref int y2);

        /// <summary>Registers a new window message.</summary>
        /// <param name="str">Name of the new window message.</param>
        /// <returns>Returns the ID of the new window message.</returns>
        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessage")]
        private static extern uint RegisterWindowMessage(string str);
        /// <summary>
        /// determinse start of one dekstop ui thread 
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern int GetCurrentThreadId();
        #endregion

        [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
        static extern bool SystemParametersInfo(UInt32 uiAction, UInt32 uiParam, String pvParam, UInt32 fWinIni);

        public ImageServer(CursorHandler curServ)
        {
            curServer = curServ;

            log = Log.getInstance();

            messageFilter = UpdateMessageFilter.getInstance();
            screenConfiguration = ScreenConfiguration.getInstance();
            voipconfiguration = VOIPConfiguration.getInstance();
        }
        public void ResetVideoSetting()
        {
            videoSetting.resetRegistry();
        }
        public void SetFormInstance(ServerMainForm wnd)
        {
            this.wnd = wnd;
        }
        public void SetMMPermission(bool allowed)
        {
            voipconfiguration.multiMonitor = allowed;
        }

        public bool IsMirrorDriverFound = false;
        public bool IsWLDTWithMirror = false;
        public bool IsMirrorDriverLoaded = false;
        /// <summary>
        /// Parts are not padded and DateTime.Now is read four times. 9:05:03.007 gives "9:5:3:7",
        /// and the parts can come from different instants.
        /// </summary>
        private string GetCurrTime()
        {
            return "" + DateTime.Now.Hour + ":" + DateTime.Now.Minute + ":" +
                    DateTime.Now.Second + ":" + DateTime.Now.Millisecond;
        }

        #region ports
        ScreenConfiguration screenConfiguration = null;
        // Tcp listener created and will be waiting for connections.
        private TcpListener tcpListener = null;
        private System.Drawing.Bitmap bitmap = null;
        private System.Drawing.Bitmap bitmapforThread = null;
        /// <summary>
        /// Screen capture instance. Its initialized according to driver status.
        /// </summary>
        IScreenCapture objScreenCapture = null;
        #endregion
        private NetworkStream networkStream;
        string clientConnectedFrom = "";
        /// <summary>
        /// Called from the event server's thread on a refresh request. Before the first handshake,
        /// objScreenCapture is still null, and the exception is caught with only its stack trace
        /// logged.
        /// </summary>
        public void SendFullScreenImage()
        {
            try
            {
                bitmap = objScreenCapture.GetImage(screenConfiguration.ScreenRectangle.Top,
                                                   screenConfiguration.ScreenRectangle.Left,
                                                   screenConfiguration.ScreenRectangle.Bottom,
                                                   screenConfiguration.ScreenRectangle.Right);


                if (bitmap != null)
                {
                    // Linux clients get coordinates cast to short, so values above 32767 wrap to
                    // negative.
                    if (!isLinuxClient)
                        objNetworkSender.SendImage(bitmap, screenConfiguration.ScreenRectangle.X, screenConfiguration.ScreenRectangle.Y,
                                                    screenConfiguration.ScreenRectangle.Width, screenConfiguration.ScreenRectangle.Height);
                    else
                        objNetworkSender.sendImageonLinux(bitmap, (short)screenConfiguration.ScreenRectangle.X, (short)screenConfiguration.ScreenRectangle.Y,
                                                    (short)screenConfiguration.ScreenRectangle.Width, (short)screenConfiguration.ScreenRectangle.Height);
                }

            }
            catch (Exception ex)
            {
                log.WriteLog("Message", ex.StackTrace);
            }
        }
        private void LinuxMultiScrFullUpdate()
        {
            for (int i = 0; i < screenConfiguration.NoOfMonitors; i++)
            {
                if (i == requestedScreen)
                {
                    // Only the requested screen is captured. If requestedScreen is not below
                    // NoOfMonitors, nothing is sent.
                    bitmap = CaptureScreen.getInstance().GetParticularScreenBmp(requestedScreen, screenX, screenY);
                    if (bitmap != null)
                    {
                        getAndSendImage(0, 0, screenX, screenY);
                        Thread.Sleep(40);
                    }
                    break;
                }
            }
        }

        private void LinuxMultiScreensHandler(Rectangle r)
        {
            int sx = r.X;
            int swidth = r.Width;

            // Only handled when the width falls in the band of the requested screen, from screenX
            // * requestedScreen to screenX * (requestedScreen + 1). With screenX 1024 and
            // requestedScreen 1, that is 1024 to 2048.
            if (r.Width >= screenX * (requestedScreen + 1) - screenX && r.Width <= screenX * (requestedScreen + 1))
            {
                for (int i = 0; i < screenConfiguration.NoOfMonitors; i++)
                {
                    // Monitors are taken as equal columns screenX wide. Each pass takes the part
                    // of the rectangle up to the right edge of column i, and sx moves past it.
                    if (r.Width < screenX * (i + 1))
                        swidth = r.Width;
                    else
                        swidth = screenX * (i + 1) - sx;
                    if (i == requestedScreen)
                    {
                        if (bitmap != null)
                        {
                            getAndSendImage(sx, r.Y, swidth, r.Height);
                            Thread.Sleep(40);
                        }
                    }
                    sx += swidth;
                }
            }
        }

        private void getAndSendImage(int x, int y, int width, int height)
        {
            if (isLinuxClient)
            {
                // Only the width is compared, but both axes are scaled. With a 1024x768 screen and
                // an 800x600 client, both factors are 0.78125, a 1024x768 area becomes 800x600,
                // and x = 512 becomes 400. The casts truncate.
                if (clientWidth != screenX)
                {
                    float scaleFactorWidth = (float)clientWidth / screenX;
                    float scaleFactorHeight = (float)clientHeight / screenY;
                    Bitmap scaledBmp = new Bitmap((int)(width * scaleFactorWidth), (int)(height * scaleFactorHeight));
                    Rectangle dstRc = new Rectangle(0, 0, scaledBmp.Width, scaledBmp.Height);
                    Graphics g = Graphics.FromImage(scaledBmp);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                    g.DrawImage(bitmap, dstRc);
                    g.Dispose();
                    x = (int)(x * scaleFactorWidth);
                    y = (int)(y * scaleFactorHeight);
                    width = (int)(width * scaleFactorWidth);
                    height = (int)(height * scaleFactorHeight);
                    SendImage(scaledBmp, x, y, width, height);
                    scaledBmp.Dispose();
                }
                else
                {
                    SendImage(bitmap, x, y, width, height);
                }
            }
            else
            {
                SendImage(bitmap, x, y, width, height);
            }
            // The shared bitmap field is disposed after every send, so a fresh capture must be
            // taken before the next call.
            bitmap.Dispose();
        }

        private void getAndSendImage()
        {
            try
            {
                SendImage(bitmapforThread, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
            }
            catch (Exception e)
            {
                log.WriteLog("Exception", e.Message + '\n' + e.StackTrace);
            }
        }

        private void SendImage(Bitmap bitmap_local, int x, int y, int width, int height)
        {
            if (isLinuxClient)
                objNetworkSender.sendImageonLinux(bitmap_local, (short)x, (short)y, (short)width, (short)height);
            else
                objNetworkSender.SendImage(bitmap_local, x, y, width, height);
        }

        #region hook sniffer
        /// <summary>
        /// thread checks for txt file ctrl status value and asks to react 
        /// </summary>
        private void AppHookSniffer()
        {
            while (!stopServer)
            {
                readFromFile();
                Thread.Sleep(5000);
            }
        }
        #endregion

        #region switching

        public void readFromFile()
        {
            try
            {
                TextReader tr = new StreamReader("stat.txt");

                string txtBoxVal = tr.ReadLine();
                // A first line of "0" removes the GDI hook (if no mirror driver) and the message
                // filter. The poll repeats this every 5 seconds while the file still says "0". An
                // empty file makes ReadLine return null, and the exception is logged.
                if (txtBoxVal.Equals("0"))
                {
                    if (!IsMirrorDriverFound)
                    {
                        UninitializeHook();
                    }
                    System.Windows.Forms.Application.RemoveMessageFilter(messageFilter);
                }
                tr.Close();
            }
            catch (Exception e)
            {
                log.WriteLog("Exception", e.Message + '\n' + e.StackTrace);
            }
        }

        private void writeToFile()
        {
            try
            {
                TextWriter tw = new StreamWriter("stat.txt");
                tw.WriteLine("1");
                tw.Close();
            }
            catch (Exception e)
            {
                log.WriteLog("Exception", e.Message + '\n' + e.StackTrace);
            }
        }
        #endregion
        /// <summary>
        /// Establishes a listener and starts a thread to wait for connections.
        /// </summary>
        /// <returns>True if startServer successfully created the listener,
        /// false otherwise.</returns>
        public bool startServer()
        {
            // Writes "1" to stat.txt in the working directory first. A "0" left over from an
            // earlier run would otherwise make AppHookSniffer unhook this run within 5 seconds.
            writeToFile();
            videoSetting = new VideoSetting.VideoSettings();
            bool retVal = false;
            try
            {
                tcpListener = new TcpListener(5555);
                retVal = true;
                log.WriteLog("message", "image Server Start listener ");
            }
            catch (Exception e)
            {
                log.WriteLog("Exception (" + e.StackTrace + ")", e.StackTrace);
                tcpListener = null;
                return false;
            }

            // Metrics 0 and 1 are SM_CXSCREEN and SM_CYSCREEN, the primary display width and
            // height in pixels. They are truncated to short.
            screenX = (short)PlatformInvokeUSER32.GetSystemMetrics(0);
            screenY = (short)PlatformInvokeUSER32.GetSystemMetrics(1);

            //create worker thread to process acceptsocket
            if (tcpListener != null)
            {
                try
                {
                    {
                        mirrorDrv = new MirrorDriverScreenRenderer("Mirage Driver", "dfmirage",
                                                                        (uint)AppDomain.GetCurrentThreadId(),
                                                                        RDT_PRIOR_UPDATE_MSG,
                                                                        MIR_DRIVER_UNLOAD, SEND_UPDATES_NOW,
                                                                        screenConfiguration.FullScreenRectangle.X, screenConfiguration.FullScreenRectangle.Y,
                                                                        screenConfiguration.FullScreenRectangle.Width, screenConfiguration.FullScreenRectangle.Height,
                                                                        32);
                        mirrorDrv.Load();
                        mirrorDrv.SetScreenPointer();
                        IsMirrorDriverFound = true;
                        IsMirrorDriverLoaded = true;

                    }

                }

                catch (Exceptions.MirrorDriverNotFoundException e)
                {
                    log.WriteLog("Error", e.Message);
                    IsMirrorDriverFound = false;
                    if (e.ErrorCode == MirrorDriver.MirrorErrorCode.NOT_LOADED)
                        IsMirrorDriverLoaded = false;
                    IsWLDTWithMirror = mirrorDrv.IsWLDTWithMirror;
                }
                if (!IsMirrorDriverFound)
                {
                    // The GDI hook is only used when no mirror driver was loaded. The hooks get
                    // this thread's id, and AddMessageFilter below applies to this same thread.
                    // startServer must therefore run on the thread that pumps the form's messages.
                    InitializeHook((uint)AppDomain.GetCurrentThreadId(), RDT_UPDATE_MSG, RDT_FULL_UPDATE_MSG, RDT_PRIOR_UPDATE_MSG);
                    log.WriteLog("message", "Hooks Initialized");
                }
                InitializeMouseHook((uint)AppDomain.GetCurrentThreadId(), WM_MOUSEMOVE);
                messageFilter.mirrorDrv = mirrorDrv;
                serverThread = new Thread(new ThreadStart(runServerApp));
                serverThread.Name = "image server thread runServerApp";
                serverThread.Start();
                log.WriteLog("message", "Server listener thread started ");


                screenX = (short)PlatformInvokeUSER32.GetSystemMetrics(0);
                screenY = (short)PlatformInvokeUSER32.GetSystemMetrics(1);

                Application.AddMessageFilter(messageFilter);

                log.WriteLog("message", "Message Filter started at: ");

                HookSnifferTh = new Thread(new ThreadStart(AppHookSniffer));
                HookSnifferTh.Start();
            }
            return retVal;
        }

        Socket newsock = null;
        EndPoint Remote = null;
        int imagecounter = 0;
        #region vars
        VideoSettings videoSetting;
        #endregion

        void showTrayicon()
        {
            TrayMsg msg = new TrayMsg();
            Thread.Sleep(200);
            msg.DisplayTrayMsg(clientConnectedFrom, 10000);
            Thread.Sleep(2000);
          
        }

        protected void runServerApp()
        {
            ImageContainer objPacket = new ImageContainer();
            string strIpAddress = "";
            while (!stopServer)
            {
                try
                {
                    dsw.OpenWS();
                    #region accept socket
                    bitmap = null;
                    tcpListener.Start();
                    log.WriteLog("waiting", "waiting for accepting Socket");
                    // Blocks until an image client connects. The listener is stopped right after,
                    // so only one image client is served at a time. Start at the top of the loop
                    // reopens it for the next client.
                    socketForClient = tcpListener.AcceptSocket();
                    if (SystemInformation.TerminalServerSession)
                        rdp = true;
                    tcpListener.Stop();
                    // A connection that arrives during a terminal services session disconnects
                    // that session first. The thread then polls every 10 ms, with no time limit,
                    // until Windows stops reporting one. The mirror driver is then loaded again.
                    if (rdp)
                    {
                        TerminalSession.DisconnectRDPSession();
                        while (SystemInformation.TerminalServerSession)
                        {
                            Thread.Sleep(10);
                        }
                        mirrorDrv.Load();
                        mirrorDrv.SetScreenPointer();
                        IsMirrorDriverFound = true;
                        rdp = false;
                    }
                    log.WriteLog("Message", "ImageServer.cs Mirror driver found " + IsMirrorDriverFound + " No of Monitor " + screenConfiguration.NoOfMonitors);
                    log.WriteLog("Message", "Screens before Reloading ImageServer.cs " + screenConfiguration.NoOfMonitors);
                    screenConfiguration.Reload();
                    log.WriteLog("Message", "Screens after Reloading ImageServer.cs " + screenConfiguration.NoOfMonitors);
                    CaptureScreen.initGetDesktopWindowCaptureAsBitmap = true;
                    CaptureScreen.initGetMultipleScreenBitmapByReg = true;

                    networkStream = new NetworkStream(socketForClient);
                    messageFilter.networkStream = networkStream;
                    tcpListener.Stop();
                    if (IsMirrorDriverFound)
                        objNetworkSender = new ImageNetworkSender(socketForClient, true);
                    else
                        objNetworkSender = new ImageNetworkSender(socketForClient, false);

                    start = false;
                    #endregion

                    log.WriteLog("message", "Client Connected from " + (((IPEndPoint)socketForClient.RemoteEndPoint).Address.ToString()));
                    clientConnectedFrom = "Video Over IP Client\nConnected from\n" + (((IPEndPoint)socketForClient.RemoteEndPoint).Address.ToString());
                    strIpAddress = (((IPEndPoint)socketForClient.RemoteEndPoint).Address.ToString());
                    // The tray notice runs on its own background thread, so its 200 ms and 2 s
                    // sleeps do not hold up the handshake.
                    new Thread(new ThreadStart(showTrayicon)) { IsBackground = true }.Start();
                    #region begin handshake
                    log.WriteLog("msg", "client is accepted");
                    if (!start)
                    {
                        log.WriteLog("Message", "Screens before Sending to client ImageServer.cs " + screenConfiguration.NoOfMonitors);
                        objPacket.addNoOfMonitors(screenConfiguration.NoOfMonitors);
                        byte[] ImageSettingsByteArr = new byte[8];
                        // The handshake opens with an 8-byte settings packet. If byte 0 is 1, the
                        // client is a Linux client and bytes 1..4 are its width and height, low
                        // byte first. Any other value passes bytes 1..7 to setClientImageSettings.
                        int bytesRead = socketForClient.Receive(ImageSettingsByteArr);
                        Console.WriteLine("No of bytes recived " + bytesRead);

                        byte packetType = ImageSettingsByteArr[0];

                        if (packetType == 1)
                        {
                            isLinuxClient = true;
                            // Bytes 0x20 0x03 give 32 + 3 * 256 = 800.
                            clientWidth = ImageSettingsByteArr[1] + (ImageSettingsByteArr[2] * 256);

                            clientHeight = ImageSettingsByteArr[3] + (ImageSettingsByteArr[4] * 256);
                        }
                        else
                        {
                            isLinuxClient = false;
                            setClientImageSettings(ImageSettingsByteArr[1], ImageSettingsByteArr[2],
                                                    ImageSettingsByteArr[3], ImageSettingsByteArr[4],
                                                    ImageSettingsByteArr[5], ImageSettingsByteArr[6],
                                                    ImageSettingsByteArr[7]);
                        }
                        curServer.ClientLinux(isLinuxClient);


                        #region Linux and Multiscreen
                        if (!isLinuxClient)
                            objNetworkSender.sendPacket(objPacket);
                        else
                            objNetworkSender.sendNoofMonitors(screenConfiguration.NoOfMonitors);
                        // Only a client whose first byte was exactly 0 sends this second packet,
                        // and only when there is more than one monitor. Byte 0 = n > 0 selects
                        // monitor n - 1, and 0 stores NoOfMonitors as the index. With 2 monitors,
                        // byte 2 selects index 1.
                        if (screenConfiguration.NoOfMonitors > 1 && packetType == 0)
                        {
                            socketForClient.Receive(ImageSettingsByteArr);
                            if (ImageSettingsByteArr[0] > 0)
                                screenConfiguration.Screenindex = (byte)(ImageSettingsByteArr[0] - 1);
                            else
                                screenConfiguration.Screenindex = screenConfiguration.NoOfMonitors;
                        }
                        // Cleared so the resolution added below is not sent again together with
                        // the monitor count.
                        objPacket.ClearArray();
                        #endregion

                        // Up to here screenX and screenY held the primary display size. From here
                        // on they hold the size of the selected screen rectangle, which the
                        // scaling and multi-screen code divide by.
                        screenX = (short)screenConfiguration.ScreenRectangle.Width;
                        screenY = (short)screenConfiguration.ScreenRectangle.Height;
                        messageFilter.setResolution(screenX, screenY, screenConfiguration.NoOfMonitors);
                        if (!isLinuxClient)
                        {
                            objPacket.addResolution(screenX, screenY);
                            objNetworkSender.sendPacket(objPacket);
                        }
                        else
                            objNetworkSender.sendResolution(screenX, screenY);


                        objNetworkSender.SetScreenResolution(screenX, screenY);

                        if (isLinuxClient == true && voipconfiguration.multiMonitor && screenConfiguration.NoOfMonitors > 1)
                        {
                            LinuxMultiScrFullUpdate();
                        }
                        else
                        {
                            if (IsMirrorDriverFound)
                            {
                                objScreenCapture = new MirrorScreenCapture();
                                objScreenCapture.Init(mirrorDrv);
                            }
                            else
                            {
                                objScreenCapture = CaptureScreen.getInstance();
                            }
                            // With the mirror driver and exactly two monitors, the wallpaper
                            // setting is changed. It is written to the user profile
                            // (SPIF_UPDATEINIFILE) and broadcast to other windows
                            // (SPIF_SENDWININICHANGE).
                            if (IsMirrorDriverFound && screenConfiguration.NoOfMonitors == 2)
                            {
                                SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, "", SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
                            }
                            bitmap = objScreenCapture.GetImage(screenConfiguration.ScreenRectangle.Top, screenConfiguration.ScreenRectangle.Left,
                                                              screenConfiguration.ScreenRectangle.Bottom, screenConfiguration.ScreenRectangle.Right);
                            if (bitmap != null)
                            {
                                if (!isLinuxClient)
                                    objNetworkSender.SendImage(bitmap, screenConfiguration.ScreenRectangle.Left, screenConfiguration.ScreenRectangle.Top,
                                                                screenConfiguration.ScreenRectangle.Width, screenConfiguration.ScreenRectangle.Height);
                                else
                                    objNetworkSender.sendImageonLinux(bitmap, (short)screenConfiguration.ScreenRectangle.Left, (short)screenConfiguration.ScreenRectangle.Top,
                                                                        (short)screenConfiguration.ScreenRectangle.Width, (short)screenConfiguration.ScreenRectangle.Height);
                            }
                        }

                        start = true;
                        Thread.Sleep(80);
                    }
                    #endregion

                    // Read once per connection, so a changed refresh rate applies from the next
                    // client.
                    delayMilliSec = voipconfiguration.getRefreshRate();

                    if (IsMirrorDriverFound)
                    {
                        objNetworkSender.SetMirrorScreenRenderer(mirrorDrv);
                    }

                    objNetworkSender.SetBlindUpdate(voipconfiguration.blindupdate);

                    #region HookEvents
                    messageFilter.objNetworkSender = objNetworkSender;

                    messageFilter.connected = true;
                    objNetworkSender.SetConnected(true);
                    // Without the mirror driver, updates are sent on a timer: the configured
                    // refresh rate, or a fixed 150 ms in blind-update mode. With the mirror driver
                    // no timer is started and only the update thread runs.
                    if (!IsMirrorDriverFound)
                    {
                        if (!objNetworkSender.GetBlindUpdate())
                        {
                            objNetworkSender.SetTimeOutForTimer(delayMilliSec);
                        }
                        else
                        {
                            objNetworkSender.SetTimeOutForTimer(150);
                        }
                        objNetworkSender.StartSendingTimer();
                    }
                    objNetworkSender.StartSendingUpdateThread();
                    #endregion

                    Desktop objDSW = null;
                    TerminalSession.ClientConnect(true);
                    log.WriteLog("Client Status ", "client is connected ");
                    // Polls every 3 seconds. The loop ends when clientDisconnect sets the field to
                    // null, or when Connected turns false, which the socket reports only after a
                    // send or receive fails.
                    while (socketForClient != null && socketForClient.Connected)
                    {
                        Thread.Sleep(3000);

                        // Switches capture from the GDI hook to the mirror driver once a user has
                        // logged in, if the driver is enabled but was not loaded at start. Setting
                        // IsMirrorDriverLoaded at the end keeps this from running again for the
                        // same process.
                        if (TerminalSession.isUserlogin() && !IsMirrorDriverLoaded && voipconfiguration.IsMirrorDriverEnabled)
                        {
                            Thread.Sleep(6000);

                            if (dsw.IsWSOpened())
                            {
                                log.WriteLog("Switching Desktop", "Workstation opened");
                                if (!dsw.InputDesktopSelected())
                                {
                                    log.WriteLog("Switching Desktop", "Desktop is switching 1");
                                    dsw.SwitchDesktop(objDSW);
                                }
                            }
                            else
                            {
                                log.WriteLog("Switching Desktop", "Workstation not opened");
                                dsw.OpenWS();
                                if (!dsw.InputDesktopSelected())

                                {
                                    log.WriteLog("Switching Desktop", "Desktop is switching 2");
                                    dsw.SwitchDesktop(objDSW);
                                }
                            }
                            log.WriteLog("Client Status ", "client is Disconnected ");
                            objNetworkSender.StopSendingTimer();
                            log.WriteLog("Switching Desktop", "Sending timer stopped");
                            UninitializeHook();
                            log.WriteLog("Switching Desktop", "Hooks uninitialized");
                            mirrorDrv.Load();
                            log.WriteLog("Switching Desktop", "Load called");
                            mirrorDrv.SetScreenPointer();
                            log.WriteLog("Switching Desktop", "Screen pointer set");
                            objNetworkSender.ChangeToMirrorDriver();
                            log.WriteLog("Switching Desktop", "Changed to mirror driver");
                            objNetworkSender.SetMirrorScreenRenderer(mirrorDrv);
                            log.WriteLog("Switching Desktop", "Mirror screen renderer object set");
                            IsWLDTWithMirror = false;
                            log.WriteLog("Switching Desktop", "Sending timer started");
                            IsMirrorDriverLoaded = true;
                            IsMirrorDriverFound = true;
                        }
                    }
                    TerminalSession.ClientConnect(false);
                    if (dsw.IsWSOpened())
                        dsw.CloseWS();
                    if (!IsMirrorDriverFound)
                    {
                        objNetworkSender.StopFullUpdateTimer();
                    }
                    objNetworkSender.SetConnected(false);
                    // Cleared so the next client has to send its image settings again.
                    voipconfiguration.IsClientImageSettingDone = false;
                    messageFilter.connected = false;
                    TerminalSession.ClientSession("Disc", strIpAddress);
                }
                catch (Exception e)
                {

                    log.WriteLog("Exception:(" + e.Message + "):", e.ToString());
                }
                finally
                {
                    // Runs after both a normal end and an exception, so the stream and socket are
                    // closed before the loop accepts the next client.
                    if (networkStream != null)
                        networkStream.Close();
                    if (socketForClient != null)
                        socketForClient.Close();
                }
            }

        }

        #region Other function

        /// <summary>
        /// Returns the first encoder whose MIME type matches exactly, or null if there is none.
        /// </summary>
        static ImageCodecInfo GetEncoderInfo(String mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        public void clientDisconnect()
        {
            if (socketForClient != null)
            {
                try
                {
                    socketForClient.Disconnect(false);
                }
                catch (Exception e)
                {
                    log.WriteLog("Exception", e.Message + '\n' + e.StackTrace);
                }
            }
            // Clearing the field also ends runServerApp's poll loop at its next check.
            socketForClient = null;
        }

        /// <summary>
        /// Called on the event server's thread when the client sends a suspend packet. If
        /// socketForClient is already null, the log line throws, and EventServer catches and logs
        /// that.
        /// </summary>
        public void clientSuspended()
        {
            clientSuspend = true;
            suspendImageServer();
            log.WriteLog("message", "Client from " + (((IPEndPoint)socketForClient.RemoteEndPoint).Address.ToString()) +
                " suspended ");
        }

        public void clientResumed()
        {
            clientSuspend = false;
            resumeImageServer();
            // A full frame is sent after resuming so the client catches up with changes made while
            // it was suspended.
            SendFullScreenImage();
            log.WriteLog("message", "Client from " + (((IPEndPoint)socketForClient.RemoteEndPoint).Address.ToString()) +
                " resumed ");
        }

        /// <summary>
        /// Resume server thread
        /// </summary>
        public void resumeImageServer()
        {
            if (serverThread != null)
            {

                // Resume is only called while the thread is suspended or a suspend is pending,
                // because Thread.Resume throws ThreadStateException in any other state.
                if ((serverThread.ThreadState & (System.Threading.ThreadState.Suspended | System.Threading.ThreadState.SuspendRequested)) != 0)
                {
                    serverThread.Resume();
                    log.WriteLog("message", "Server resumed ");
                }
            }
        }
        /// <summary>
        /// Suspend server thread
        /// </summary>
        public void suspendImageServer()
        {
            if (serverThread != null)
            {
                serverThread.Suspend();
                log.WriteLog("message", "Server suspended ");
            }
        }
        /// <summary>
        /// Stops the server from running.
        /// </summary>
        public void StopServer()
        {
            try
            {
                if (dsw != null)
                    dsw.FreeDesktop();
                log.WriteLog("message", "Stopping image Server ");
                // Unhook from the dll.
                UninitializeHook();
                log.WriteLog("message", "Hooks Uninitialized ");
                // Remove the message filter.
                Application.RemoveMessageFilter(messageFilter);

                //stop clients
                clientDisconnect();
                log.WriteLog("message", "All clients disconnected ");
                if (tcpListener != null)
                {
                    stopServer = true;
                    // Stops the listener.
                    tcpListener.Stop();
                    log.WriteLog("message", "Listsener stopped ");
                    if (serverThread.IsAlive)
                    {
                        serverThread.Abort();
                        log.WriteLog("message", "Server Thread terminated ");
                    }
                    GC.Collect();
                }
            }
            catch (Exception e)
            {
                Log.getInstance().WriteLog("Exception", e.Message + '\n' + e.StackTrace);
            }
        }
        /// <summary>
        /// The seven settings bytes go to VOIPConfiguration in the order the client sent them.
        /// </summary>
        public void setClientImageSettings(byte cl,
                                            byte png,
                                            byte jpeg,
                                            byte bmp,
                                            byte colorScheme,
                                            byte blindupdate,
                                            byte compressStream)
        {
            voipconfiguration.setClientImageSettings(cl,
                                                        png,
                                                        jpeg,
                                                        bmp,
                                                        colorScheme,
                                                        blindupdate,
                                                        compressStream);
        }
        public void setEventServer(EventServer objES)
        {
            messageFilter.objEventServer = objES;
        }


        #endregion
    }
}
