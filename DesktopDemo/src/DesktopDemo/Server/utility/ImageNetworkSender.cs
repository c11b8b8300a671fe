using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Net.Sockets;
using System.Threading;
using MirrorDriver;
using VOIPPacketLib;
using DesktopDemo.Server.ScreenCapture;
using DesktopDemo.Server.Settings;

namespace DesktopDemo.Server.utility
{
    /// <summary>
    /// Sends one client its packets and images. An image goes as a 10-byte header (int32 length
    /// of the data, int16 x, int16 y relative to the chosen screen, a byte for the encoding:
    /// 0 bmp, 1 png, 2 jpeg, and a byte that is 1 when the data is deflated), then the data.
    /// </summary>
    public class ImageNetworkSender
    {
        /// <summary>The timer's interval in milliseconds; VOIPConfiguration.SetRefreshRate sets it.</summary>
        public static int TimeOutForTimer = 100;
        /// <summary>Set with TimeOutForTimer: a running timer takes the new interval.</summary>
        public static bool IsTimerValueChanged = false;
        /// <summary>Set when updates wait to be sent.</summary>
        public static AutoResetEvent m_DataAvailableEvent = new AutoResetEvent(false);
        /// <summary>Reset while the sender takes toSendList; UpdateMessageFilter.addRect waits on it.</summary>
        public static ManualResetEvent m_UnblockHandlerEvent = new ManualResetEvent(true);
        /// <summary>Reset by addRect while it changes toSendList.</summary>
        public static ManualResetEvent m_HandlerFinishedEvent = new ManualResetEvent(true);
        /// <summary>The pending Rectangles, relative to FullScreenRectangle.</summary>
        public static ArrayList toSendList = new ArrayList();

        private Socket socket;
        private bool mirrorDriverFound;
        private bool blindUpdate = false;
        private bool connected = false;
        private MirrorScreenCapture mirrorScreenCapture = null;
        private System.Timers.Timer timer = null;
        private object sendLock = new object();
        private RectangleUnionAlgo unionAlgo = new RectangleUnionAlgo();
        private VOIPConfiguration voipConfiguration = VOIPConfiguration.getInstance();
        private ScreenConfiguration screenConfiguration = ScreenConfiguration.getInstance();

        /// <summary>
        /// The socket is the client's connection; sending stops for good once a send on it fails.
        /// </summary>
        public ImageNetworkSender(Socket socket, bool mirrorDriverFound)
        {
            this.socket = socket;
            this.mirrorDriverFound = mirrorDriverFound;
        }

        private IScreenCapture Capture
        {
            get
            {
                // ChangeToMirrorDriver alone does not switch the source: the mirror capture is
                // used only after SetMirrorScreenRenderer has made one; until then the screen is
                // captured through CaptureScreen.
                if (mirrorDriverFound && mirrorScreenCapture != null)
                    return mirrorScreenCapture;
                return CaptureScreen.getInstance();
            }
        }

        #region packets
        public void sendPacket(ImageContainer packet)
        {
            Send(packet.GetArray());
            // Cleared after sending so a reused container starts empty.
            packet.ClearArray();
        }

        public void sendNoofMonitors(short noOfMonitors)
        {
            ImageContainer packet = new ImageContainer();
            packet.addNoOfMonitors(noOfMonitors);
            sendPacket(packet);
        }

        public void sendResolution(short x, short y)
        {
            ImageContainer packet = new ImageContainer();
            packet.addResolution(x, y);
            sendPacket(packet);
        }

        public void SendImage(Bitmap bitmap, int x, int y, int width, int height)
        {
            Bitmap image = bitmap;
            // The clone is this method's own and is disposed below; the caller's bitmap is never
            // disposed here.
            if (bitmap.PixelFormat != CaptureScreen.pixelformat)
                image = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), CaptureScreen.pixelformat);
            MemoryStream encoded = new MemoryStream();
            byte encoding = 0;
            if (voipConfiguration.Encoding && voipConfiguration.ici != null)
            {
                image.Save(encoded, voipConfiguration.ici, voipConfiguration.eps);
                // Any codec that is not PNG is tagged 2, not only JPEG.
                encoding = (byte)(voipConfiguration.ici.FormatID == ImageFormat.Png.Guid ? 1 : 2);
            }
            else
                image.Save(encoded, ImageFormat.Bmp);
            if (image != bitmap)
                image.Dispose();
            // ToArray returns only the bytes written, not the stream's spare buffer.
            byte[] data = encoded.ToArray();
            if (voipConfiguration.compressed)
            {
                MemoryStream deflated = new MemoryStream();
                using (DeflateStream deflate = new DeflateStream(deflated, CompressionMode.Compress))
                {
                    deflate.Write(data, 0, data.Length);
                }
                // Read only after the DeflateStream is disposed, because disposing writes the
                // final block; MemoryStream.ToArray still works on the closed stream.
                data = deflated.ToArray();
            }
            byte[] packet = new byte[10 + data.Length];
            // The length is that of the data as sent, after deflating. BitConverter writes in the
            // machine's byte order.
            BitConverter.GetBytes(data.Length).CopyTo(packet, 0);
            // The offset is cut to 16 bits, so only offsets from -32768 to 32767 survive; with
            // ScreenRectangle.X 1920 and x 2020 the header holds 100.
            BitConverter.GetBytes((short)(x - screenConfiguration.ScreenRectangle.X)).CopyTo(packet, 4);
            BitConverter.GetBytes((short)(y - screenConfiguration.ScreenRectangle.Y)).CopyTo(packet, 6);
            packet[8] = encoding;
            packet[9] = (byte)(voipConfiguration.compressed ? 1 : 0);
            data.CopyTo(packet, 10);
            Send(packet);
        }

        public void sendImageonLinux(Bitmap bitmap, short x, short y, short width, short height)
        {
            SendImage(bitmap, x, y, width, height);
        }

        /// <summary>
        /// A failed send means the client has gone: the sending ends.
        /// </summary>
        private void Send(byte[] bytes)
        {
            // One lock for all sends so the timer thread and the update thread never interleave
            // the bytes of two packets. SendRectangle already holds it when it calls here; the
            // lock may be taken again on the same thread.
            lock (sendLock)
            {
                try
                {
                    socket.Send(bytes);
                }
                catch (Exception e)
                {
                    Log.getInstance().WriteLog("Send", e.Message);
                    StopSendingTimer();
                    // Clearing connected also sets m_DataAvailableEvent, which wakes SendUpdates
                    // so it can leave its loop.
                    SetConnected(false);
                }
            }
        }
        #endregion

        #region settings
        public void SetScreenResolution(short x, short y)
        {
            voipConfiguration.SetScreenResolution(x, y);
        }

        public void SetMirrorScreenRenderer(MirrorDriverScreenRenderer renderer)
        {
            mirrorScreenCapture = new MirrorScreenCapture();
            mirrorScreenCapture.Init(renderer);
        }

        public void ChangeToMirrorDriver()
        {
            mirrorDriverFound = true;
        }

        public void SetBlindUpdate(bool blindUpdate)
        {
            this.blindUpdate = blindUpdate;
        }

        public bool GetBlindUpdate()
        {
            return blindUpdate;
        }

        public void SetConnected(bool connected)
        {
            this.connected = connected;
            // Wakes the update thread so it sees connected is false and ends.
            if (!connected)
                m_DataAvailableEvent.Set();
        }
        #endregion

        #region timer
        public void SetTimeOutForTimer(int milliSeconds)
        {
            TimeOutForTimer = milliSeconds;
        }

        /// <summary>
        /// With blind update each tick sends the whole chosen screen; without it each tick lets the
        /// update thread send what is pending.
        /// </summary>
        public void StartSendingTimer()
        {
            timer = new System.Timers.Timer(TimeOutForTimer);
            // One tick at a time: OnTimer starts the timer again itself, so ticks never overlap.
            timer.AutoReset = false;
            timer.Elapsed += new System.Timers.ElapsedEventHandler(OnTimer);
            timer.Start();
        }

        private void OnTimer(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (!connected)
                return;
            if (blindUpdate)
                SendRectangle(screenConfiguration.ScreenRectangle);
            else
                m_DataAvailableEvent.Set();
            // Read once, because StopSendingTimer clears the field from another thread.
            System.Timers.Timer running = timer;
            if (running == null)
                return;
            if (IsTimerValueChanged)
            {
                // A changed refresh rate is taken at the next restart, not by a timer started
                // afresh.
                running.Interval = TimeOutForTimer;
                IsTimerValueChanged = false;
            }
            if (connected)
                running.Start();
        }

        public void StopSendingTimer()
        {
            System.Timers.Timer running = timer;
            // Cleared before stopping so a tick that reads the field afterwards does not start it
            // again.
            timer = null;
            if (running != null)
                running.Stop();
        }

        public void StopFullUpdateTimer()
        {
            StopSendingTimer();
        }
        #endregion

        #region update thread
        public void StartSendingUpdateThread()
        {
            Thread thread = new Thread(new ThreadStart(SendUpdates));
            thread.Name = "image sender thread";
            thread.IsBackground = true;
            thread.Start();
        }

        private void SendUpdates()
        {
            while (connected)
            {
                m_DataAvailableEvent.WaitOne();
                if (!connected)
                    break;
                // Handshake with UpdateMessageFilter.addRect: block new additions, wait until any
                // addition in progress ends, take the list, then let additions go on. The capture
                // and send below run after the list is released.
                m_UnblockHandlerEvent.Reset();
                m_HandlerFinishedEvent.WaitOne();
                ArrayList pieces = new ArrayList(toSendList);
                toSendList.Clear();
                m_UnblockHandlerEvent.Set();
                if (pieces.Count == 0)
                    continue;
                Merge(pieces);
                int area = 0;
                Rectangle bounds = Rectangle.Empty;
                foreach (Rectangle piece in pieces)
                {
                    area += piece.Width * piece.Height;
                    bounds = bounds.IsEmpty ? piece : Rectangle.Union(bounds, piece);
                }
                // After Merge no two pieces overlap, so area is the changed pixel count. Both
                // settings are compared with pixel counts. Example: 100x100 at (0,0) and 50x50 at
                // (200,0) give area 12500 and bounds 250x100, 25000 pixels.
                if (area >= voipConfiguration.PercentScreenAreaRect)
                    SendRectangle(screenConfiguration.ScreenRectangle);
                else if (pieces.Count > 1 && bounds.Width * bounds.Height <= voipConfiguration.PercentScreenAreaCapture)
                    SendRectangle(bounds);
                else
                    foreach (Rectangle piece in pieces)
                        SendRectangle(piece);
            }
        }

        /// <summary>
        /// Merges the rectangles that overlap until none does.
        /// </summary>
        private void Merge(ArrayList rectangles)
        {
            // Rectangles that only share an edge do not intersect and stay apart.
            for (int i = 0; i < rectangles.Count; i++)
            {
                for (int j = i + 1; j < rectangles.Count; j++)
                {
                    Rectangle a = (Rectangle)rectangles[i];
                    Rectangle b = (Rectangle)rectangles[j];
                    if (a.IntersectsWith(b))
                    {
                        rectangles.RemoveAt(j);
                        unionAlgo.MergeAlgo(rectangles, i, a, b, Rectangle.Intersect(a, b));
                        // The list changed at i, so the scan begins again from the first
                        // rectangle; the loop ends when a full pass finds no overlapping pair.
                        i = -1;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Captures the rectangle, relative to FullScreenRectangle, and sends it.
        /// </summary>
        private void SendRectangle(Rectangle rectangle)
        {
            lock (sendLock)
            {
                // Checked inside the lock so nothing is captured after a failed send has cleared
                // connected.
                if (!connected)
                    return;
                // GetImage takes top, left, bottom, right; (X 10, Y 20, width 30, height 40)
                // becomes 20, 10, 60, 40.
                Bitmap bitmap = Capture.GetImage(rectangle.Top, rectangle.Left, rectangle.Bottom, rectangle.Right);
                // A failed capture sends nothing for this rectangle.
                if (bitmap == null)
                    return;
                SendImage(bitmap, rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
                bitmap.Dispose();
            }
        }
        #endregion
    }
}
