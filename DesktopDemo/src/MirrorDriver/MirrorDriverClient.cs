/*
 * Drives a native screen-mirroring library through P/Invoke. The managed side picks the screen
 * rectangle, opens, loads and connects the driver, and hands out the native frame pointer.
 * LoadDriver writes a progress flag to a status file and checks configuration and the current
 * desktop. It then retries the load/connect sequence until Connect reports success. ReloadDriver
 * repeats open, parameters, load and connect once for a given rectangle. UnloadMirrorDriver
 * disconnects and unloads.
 */
using System;
using System.Runtime.InteropServices;
using DesktopDemo.Server;
using DesktopDemo.Server.Settings;
using DesktopDemo.Server.Exceptions;
using DesktopDemo.Server.MirrorDriver;
using System.IO;



namespace MirrorDriver
{
    public class MirrorDriverClient
    {
        
        private const int BYTES_PER_PIXEL = 4;

        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;

        /// <summary>
        /// The native calls must run in the order open, set screen parameters, load, connect, as
        /// LoadDriver and ReloadDriver do.
        /// </summary>
        [DllImport("VOIPmirror.dll", EntryPoint = "OpenDriver")]
        static extern int OpenDriver(string driverName, string miniportName, uint threadId, uint update, uint driverunloadevent, uint sendupdatenow, int updateinterval);


        [DllImport("VOIPmirror.dll", EntryPoint = "IsMirrorDriverInstalled")]
        public static extern int IsMirrorDriverInstalled(string driverName);


        [DllImport("VOIPmirror.dll", EntryPoint = "Load")]
        static extern int Load();


        [DllImport("VOIPmirror.dll", EntryPoint = "Connect")]
        static extern int Connect();

        [DllImport("VOIPmirror.dll", EntryPoint = "Disconnect")]
        static extern int Disconnect();


        [DllImport("VOIPmirror.dll", EntryPoint = "Unload")]
        static extern int Unload();

        /// <summary>
        /// Needs an unsafe context; the pointer comes straight from the native library.
        /// </summary>
        [DllImport("VOIPmirror.dll", EntryPoint = "GetScreenPointer")]
        static extern unsafe byte* GetScreenPointerDll();

        [DllImport("VOIPmirror.dll", EntryPoint = "SetScreenParameters")]
        static extern void SetScreenParameterDll(int X, int Y, 
        int width, int height, int bpp);

        private string strDriverName;
        private string strMiniPortName;

        private uint ThreadId;
        private uint UpdateEvent;
        private uint DriverUnloadEvent;
        private uint SendUpdatesNow;
        private int BitPerPixel;

        /// <summary>
        /// Each failed attempt sleeps 10,000 ms, so 8640 attempts allow up to 86,400 s, that is 24
        /// hours, before LoadDriver stops trying.
        /// </summary>
        int RetryThreshold = 8640;

        public int ScreenX = 0;
        public int ScreenY = 0;

        public int Width = 0;
        public int Height = 0;

        /// <summary>
        /// Set by LoadDriver just before it throws on the Winlogon desktop, so a caller catching
        /// the exception can tell that case apart.
        /// </summary>
        public bool IsWinlogonDesktopOpened = false;

        /// <summary>
        /// Passed to the native open call as its update interval on every open.
        /// </summary>
        public int UpdatesCollectingInterval = 50;

        private ScreenConfiguration screenConfiguration = ScreenConfiguration.getInstance();
        /// <summary>
        /// Only stores values; nothing native is touched until LoadDriver or ReloadDriver runs.
        /// LoadDriver later overwrites the screen fields.
        /// </summary>
        public MirrorDriverClient(string DriverName,string MiniPortName, uint threadId, uint update, uint driverunloadevent, uint sendupdatesnow, int screenX, int screenY, int width, int height, int bitperpixel)
        {

                strDriverName = DriverName;
                strMiniPortName = MiniPortName;
                ThreadId = threadId;
                UpdateEvent = update;
                DriverUnloadEvent = driverunloadevent;
                SendUpdatesNow = sendupdatesnow;
                BitPerPixel = bitperpixel;
                ScreenX = screenX;
                ScreenY = screenY;
                Width = width;
                Height = height;
        }

      

      public void LoadDriver()
        {

            int RetryCount = 0;
            int ConnectStatus = 0;
            // The status file reads 0 while loading runs. It is rewritten to 1 after the retry
            // loop and on the disabled and not-found paths.
            WriteStatus("0");

            string [] desktops = Desktop.GetDesktops();

            foreach(string desktop in desktops){

                Log.getInstance().WriteLog("desktop name ",desktop);
            }

            // Uses fixed driver and miniport names, not the ones given to the constructor, and
            // treats only a return of 1 as found.
            int retval = OpenDriver("Mirage Driver", "dfmirage", ThreadId, UpdateEvent, DriverUnloadEvent, SendUpdatesNow, UpdatesCollectingInterval);


            if (retval == 1)
            {
                Desktop desktop = Desktop.GetCurrent();
                if(!VOIPConfiguration.getInstance().IsMirrorDriverEnabled)
                    {
                         WriteStatus("1");
                        throw new MirrorDriverNotFoundException("Mirage Mirror Driver found, but disabled from configuration",MirrorErrorCode.DISABLED);
                    }
                else
                {
                    if (desktop.DesktopName.Equals("Winlogon"))
                    {
                        IsWinlogonDesktopOpened = true;
                        throw new MirrorDriverNotFoundException("Mirror Driver can't bee loaded on Winlogon Desktop", MirrorErrorCode.NOT_LOADED);
                    }
                }

                     do
                     {
                         // Each attempt re-reads the screen layout, so the native side gets the
                         // current full-screen rectangle with the stored bits per pixel.
                         screenConfiguration.Reload();
                       
                        SetScreenParameters (screenConfiguration.FullScreenRectangle.X,
                                             screenConfiguration.FullScreenRectangle.Y,
                                             screenConfiguration.FullScreenRectangle.Width,
                                            screenConfiguration.FullScreenRectangle.Height);
                        SetScreenParameterDll(ScreenX,ScreenY,Width,Height,BitPerPixel);

                        // Load, tear down, load again, so any state left by an earlier attempt is
                        // cleared before connecting.
                        Load();
                        UnloadMirrorDriver();
                        Load();

                        // A Connect result of 0 means failure: the loop waits 10 s and tries
                        // again. If every attempt fails, the method still writes 1 and returns
                        // without throwing.
                        ConnectStatus = Connect();
                        if (ConnectStatus == 0)
                            System.Threading.Thread.Sleep(10000);
                        RetryCount++;
                     
                     }
                     while ((ConnectStatus == 0 && RetryCount < RetryThreshold));

                     WriteStatus("1");
            
            }
            else
            {
                WriteStatus("1");

                throw new MirrorDriverNotFoundException("Mirage Mirror Driver not found, Install it first",MirrorErrorCode.NOT_FOUND);
           
            }
        
      }

      public void WriteStatus(string status)
      {
          // Append is false, so the file in the working directory holds only the latest status
          // line.
          TextWriter writer = new StreamWriter("mirror_status.dat",false);
          writer.WriteLine(status);
          writer.Close();
      }

      public unsafe byte* GetScreenPointer()
        {
            return GetScreenPointerDll();
        }

      public void UnloadMirrorDriver()
      {
          Disconnect();
          Unload();
      }


      /// <summary>
      /// Unlike LoadDriver, it uses the constructor's names, treats only 0 as not found, makes one
      /// attempt and ignores Connect's result. The rectangle goes to the native side but not into
      /// the managed screen fields.
      /// </summary>
      public void ReloadDriver(int x,int y,int width,int height)
      {
          int retval = OpenDriver(strDriverName, strMiniPortName, ThreadId, UpdateEvent, DriverUnloadEvent, SendUpdatesNow,UpdatesCollectingInterval);

          if (retval == 0)
          {
               throw new MirrorDriverNotFoundException("Mirage Mirror Driver not found, Install it first",MirrorErrorCode.NOT_FOUND);
          }
          SetScreenParameterDll(x, y, width, height, BitPerPixel);
        Load();
        Connect();
      }

        


        /// <summary>
        /// Only updates the managed fields; the values reach the native side when LoadDriver passes
        /// them to SetScreenParameterDll.
        /// </summary>
        public void SetScreenParameters(int screenX,int screenY,int width,int height)
        {
            ScreenX = screenX;
            ScreenY = screenY;
            Width = width;
            Height = height;

        }

      
    }
}
