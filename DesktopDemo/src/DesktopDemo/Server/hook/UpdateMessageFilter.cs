using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;

using System.Runtime.InteropServices;

using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

using System.Net.Sockets;
using MirrorDriver;

using System.Threading;

using System.Drawing.Imaging;
using System.Text;

using VOIPPacketLib;
using DesktopDemo.Server.hook;

using DesktopDemo.Server.Settings;
using DesktopDemo.Server.ScreenCapture;
using DesktopDemo.Server.utility;

namespace DesktopDemo.Server.hook
{
   /// <summary>
   /// Summary description for UpdateMessageFilter.
   /// </summary>
   public class UpdateMessageFilter : IMessageFilter
   {
      #region "Static Functions"
      [DllImport("user32.dll", CharSet=CharSet.Auto)]
      static extern uint RegisterWindowMessage(string str);
      #endregion

      static UpdateMessageFilter instance = null;
      Rectangle rect = new Rectangle(0, 0, 0, 0);
      Rectangle unionRectangle = new Rectangle();

      bool bFullUpdate = false;
      bool bPriorUpdate = false;

      public Socket socketForClient_;

      public Rectangle pRect = Rectangle.Empty;
      public bool connected = false;
      EncoderParameters eps = new EncoderParameters(1);
      ImageCodecInfo ici = null;
      public static  bool IsTimerValueChanged = false;

      
      VOIPConfiguration voipConfig = VOIPConfiguration.getInstance();
		ScreenConfiguration screenConfiguration = ScreenConfiguration.getInstance();
      
      short Right;
      short ScreenX;
      short bottom;
      short ScreenY;
      ASCIIEncoding encoding = null;
      ArrayList rectangles;
      System.Timers.Timer timer;
      int counter = 0;
      bool collecting = false;
      bool clearRectangle = true;

      
      int org_area;
      public MirrorDriverScreenRenderer mirrorDrv;
      public NetworkStream networkStream;
      public bool IsMirrorDriverFound = false;
      public static int TimeOutForTimer;
      public ImageNetworkSender objNetworkSender = null;
      RectangleUnionAlgo unionAlgo;
      public EventServer objEventServer = null;
      public static EventServer eventServer = null;

      byte[] headerBytes = new byte[10];
      long imagecounter = 0;

      /// <summary>
      /// Private constructor. Obtain the single instance through getInstance.
      /// </summary>
      UpdateMessageFilter()
      {
         timer = new System.Timers.Timer();
         encoding = new ASCIIEncoding();
         rectangles = new ArrayList();
         unionAlgo = new RectangleUnionAlgo();
      }

      /// <summary>
      /// Lazy singleton. The creation is not locked, so it assumes the first call comes from a
      /// single thread.
      /// </summary>
      public static UpdateMessageFilter getInstance()
      {
         if (instance == null)
            instance = new UpdateMessageFilter();
         return instance;
      }

      /// <summary>
      /// Right spans every monitor, assuming they sit side by side at the same width. For example,
      /// two monitors 1024 wide give 2048.
      /// </summary>
      public void setResolution(short x, short y, short NoOfMonitor)
      {
         this.Right = (short)(x * NoOfMonitor);
         this.ScreenX = x;
         this.ScreenY = this.bottom = y;
      }

      /// <summary>
      /// Reads window messages carrying a rectangle packed as WParam = (top &lt;&lt; 16 | left) and
      /// LParam = (bottom &lt;&lt; 16 | right). It always returns false, so every message still
      /// reaches its normal handling.
      /// </summary>
      public bool PreFilterMessage(ref Message m)
      {
         int wParam = m.WParam.ToInt32();
         int lParam = m.LParam.ToInt32();
         
         short left = this.LoWord(wParam);
         short top = this.HiWord(wParam);
         short right = this.LoWord(lParam);
         short bottom = this.HiWord(lParam);

         Rectangle rectangle = Rectangle.Empty;
         

         if (m.Msg == ImageServer.WM_MOUSEMOVE && connected == true)
         { // if its our mouse move custom windows message

            // For mouse moves, the position travels in LParam, as right = x and bottom = y.
            objEventServer.SendMouseMoveEvent(right, bottom);

         }
         else if (m.Msg == ImageServer.RDT_PRIOR_UPDATE_MSG) {
            left = this.LoWord(wParam);
            top = this.HiWord(wParam);
            right = this.LoWord(lParam);
            bottom = this.HiWord(lParam);



            // Rejects a left or top edge outside the virtual screen that holds every monitor.
            if (left < 0 || left > screenConfiguration.FullScreenRectangle.Right) {
               return false;
            }
            if (top < 0 || top > screenConfiguration.FullScreenRectangle.Bottom) {
               return false;
            }
            // Clamps the far edges to the screen so the width and height below stay on screen.
            if (right > screenConfiguration.ScreenRectangle.Right) right = (short) screenConfiguration.ScreenRectangle.Right;
            if (bottom > screenConfiguration.ScreenRectangle.Bottom) bottom = (short) screenConfiguration.ScreenRectangle.Bottom;

            pRect = new Rectangle(left, top, right - left, bottom - top);

            if (connected == true)
            {
               // Degenerate rectangles, with zero width or height, are not queued.
               if (left >= 0 && right <= screenConfiguration.ScreenRectangle.Right && top >= 0 && bottom <= screenConfiguration.ScreenRectangle.Bottom
                  && left != right && top != bottom)
               {
                  addRect(top, left, bottom, right);
               }
            }
         } else if (m.Msg == ImageServer.MIR_DRIVER_UNLOAD)
         {
            // in case when the Mirror driver is unloaded for no reason
            // Unload the mirror driver again
            this.mirrorDrv.UnloadMirrorDriver();

            // Send to signal to the code that we are being terminal services session
            // so that we can capture the screen using bitblt instead of mirror driver
            if (SystemInformation.TerminalServerSession)
            {
               objEventServer.RDPConnected();
            }
         } else if (m.Msg == ImageServer.SEND_UPDATES_NOW)
         {
            if (this.connected == true)
            {
               ImageNetworkSender.m_DataAvailableEvent.Set();
            }
         }
         else if (m.Msg == ImageServer.RDT_UPDATE_MSG)
         {
            left = this.LoWord(wParam);
            top = this.HiWord(wParam);
            right = this.LoWord(lParam);
            bottom = this.HiWord(lParam);

            if (left < 0 || left > screenConfiguration.FullScreenRectangle.Right) {
               return false;
            }
            if (top < 0 || top > screenConfiguration.FullScreenRectangle.Bottom) {
               return false;
            }

            rectangle = new Rectangle(left, top, right - left, bottom - top);

            // A rect with no positive coordinate or size is treated as empty, so the first update
            // replaces it rather than being unioned with the origin.
            if (rect.X <= 0 && rect.Y <= 0 && rect.Width <= 0 && rect.Height <= 0)
               this.rect = rectangle;
            else
            {
               lock (this)
               {
                  rect = Rectangle.Union(rect, rectangle);
               }
            }
         }
         else if (m.Msg == ImageServer.RDT_FULL_UPDATE_MSG)
         {
         }
         else if (m.Msg == ImageServer.RDT_test_MSG)
         {
            wParam = m.WParam.ToInt32();
				lParam = m.LParam.ToInt32();

				left	= this.LoWord(wParam);
				top	= this.HiWord(wParam);
				right   = this.LoWord(lParam);
				bottom  = this.HiWord(lParam);

         }
         return false;
      }
      short HiWord(int number)
      {
         // Arithmetic shift, then a cast, so the high word comes back signed. For example,
         // 0xFFFF0000 gives -1.
         return (short) ((number >> 0x10) & 0xffff);
      }

      short LoWord(int number)
      {
         // The cast makes values from 0x8000 upward negative. The left edge checks in
         // PreFilterMessage then drop them.
         return (short) (number & 0xffff);
      }

      // stream updates
      public Rectangle GetData()
      {
         return rect;
      }

      // packet updates
      public Rectangle getRectangles()
      {
         this.collecting = true;
         return unionRectangle;
      }
      /*
      *  will add the rectangle to the list of areas to send
      *  checking for duplicate areas
      *  if the previous rectangle intersects the new one then join them
      **/
      public void addRect(int top, int left, int bottom, int right)
      {
         try {
            ImageNetworkSender.m_UnblockHandlerEvent.WaitOne();
            ImageNetworkSender.m_HandlerFinishedEvent.Reset();

            int width = right - left;
            int height = bottom - top;

            // Moves from virtual-desktop coordinates to coordinates relative to
            // FullScreenRectangle before clipping to ScreenRectangle. Width and height are taken
            // before the shift, so they are unaffected.
            left -= screenConfiguration.FullScreenRectangle.X;
            top -= screenConfiguration.FullScreenRectangle.Y;

            Rectangle originalRectangle = new Rectangle(left, top, width, height);
            Rectangle pendingRectangle = Rectangle.Intersect(screenConfiguration.ScreenRectangle, originalRectangle);

            if (pendingRectangle.IsEmpty || pendingRectangle.Height == 0 || pendingRectangle.Width == 0)
            {
               ImageNetworkSender.m_HandlerFinishedEvent.Set();
               return;
            }
            if (ImageNetworkSender.toSendList.Count == 0) {
               ImageNetworkSender.toSendList.Add(pendingRectangle);
               ImageNetworkSender.m_HandlerFinishedEvent.Set();
               return;
            }
            // Merges into the first queued rectangle it overlaps, then stops. The grown union can
            // now overlap other entries in the list; those are not merged again.
            for (int i = 0; i < ImageNetworkSender.toSendList.Count; i++)
            {
                Rectangle rectangleInList = (Rectangle)ImageNetworkSender.toSendList[i];
                Rectangle intersectRectangle = Rectangle.Intersect(rectangleInList, pendingRectangle);

                if (!intersectRectangle.IsEmpty)
                {
                    Rectangle unionRectangle = Rectangle.Union(rectangleInList, pendingRectangle);
                    ImageNetworkSender.toSendList[i] = unionRectangle;
                    ImageNetworkSender.m_HandlerFinishedEvent.Set();
                    return;
                }
            }
            ImageNetworkSender.toSendList.Add(pendingRectangle);
            ImageNetworkSender.m_HandlerFinishedEvent.Set();
         }
         catch (Exception e) {
            // On failure it also signals that data is available, so the sender wakes instead of
            // waiting.
            ImageNetworkSender.m_DataAvailableEvent.Set();
            ImageNetworkSender.m_HandlerFinishedEvent.Set();
            Log.getInstance().WriteLog("Exception", "Index out of bound exception in addRect()" + '\n' + e.Message + '\n' + e.StackTrace);
         }
      }
      /*
         *  creates a union rectangle
         **/
      // intentionally left not synchronized
      public void Union(int x1, int y1, int x2, int y2)
      {
         
         Rectangle rect = new Rectangle(x1, y1, x2 - x1, y2 - y1);
         if (clearRectangle)
         {
            this.unionRectangle.X = x1;
            this.unionRectangle.Y = y1;
            this.unionRectangle.Width = x2 - x1;
            this.unionRectangle.Height = y2 - y1;
            clearRectangle = false;
         }
         unionRectangle = Rectangle.Union(this.unionRectangle, rect);
         
      }


      public void SetFullUpdate(bool flag)
      {
         bFullUpdate = flag;
      }
      public bool GetFullUpdate()
      {
         return bFullUpdate;
      }
      public void SetPriorUpdate(bool flag)
      {
         bPriorUpdate = flag;
      }

      public bool GetPriorUpdate() {
         return bPriorUpdate;
      }
      public void setEncoding( EncoderParameters eps, ImageCodecInfo ici)
      {
         this.eps = eps;
         this.ici = ici;

      }
   }

}
