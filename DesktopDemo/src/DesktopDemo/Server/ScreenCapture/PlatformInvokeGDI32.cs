using System;
using System.Runtime.InteropServices;

namespace DesktopDemo.Server.ScreenCapture
{
   
    /// <summary>
    /// Summary description for PlatformInvokeGDI32.
    /// </summary>
   public class PlatformInvokeGDI32
   {
      /// <summary>
      /// The SRCCOPY raster operation, a straight copy of the source pixels to the destination.
      /// </summary>
      public const int SRCCOPY = 13369376;

      [DllImport("gdi32.dll")]
      public static extern IntPtr CreateDC(
         IntPtr lpszDriver,		// driver name
         string lpszDevice,		// device name
         IntPtr lpszOutput,		// not used; should be NULL
         IntPtr lpInitData 		// optional printer data
      );

      /// <summary>
      /// Flushes the calling thread's pending GDI batch so that earlier drawing finishes before the
      /// bits are read.
      /// </summary>
      [DllImport("gdi32.dll")]
      public static extern bool GdiFlush();
      
      /// <summary>
      /// Like BitBlt, but it scales the source rectangle to the size of the destination rectangle.
      /// </summary>
      [DllImport("gdi32.dll")]
      public static extern bool StretchBlt(
         IntPtr hdcDst,	// handle to destination DC
         int xDst,	// x-coord of destination upper-left corner
         int yDst,	// y-coord of destination upper-left corner
         int cx,	// width of destination rectangle
         int cy,
         IntPtr hdcSrc,	// handle to source DC
         int xSrc,	// x-coordinate of source upper-left corner
         int ySrc,	// y-coordinate of source upper-left corner
         int cxSrc,	// source rectangle width
         int cySrc,	// source rectangle height
         uint ulRop 	// raster operation code
      );
      
      [DllImport("gdi32.dll")]
      public static extern IntPtr DeleteDC(
         IntPtr hDc	// device context handle
      );
      
      [DllImport("gdi32.dll")]
      public static extern IntPtr DeleteObject (
         IntPtr hDc	// object handle
      );

      [DllImport("gdi32.dll")] 
      public static extern bool BitBlt(
         IntPtr hdcDest, // handle to destination DC 
         int xDest,  // x-coord of destination upper-left corner
         int yDest,  // y-coord of destination upper-left corner
         int wDest,  // width of destination rectangle
         int hDest,  // height of destination rectangle 
         IntPtr hdcSource, // handle to source DC
         int xSrc,   // x-coordinate of source upper-left corner 
         int ySrc,   // y-coordinate of source upper-left corner 
         int RasterOp  // raster operation code
      ); 
 
      /// <summary>
      /// The bitmap takes the format of the given DC. Release it with DeleteObject when done.
      /// </summary>
      [DllImport("gdi32.dll")]
      public static extern IntPtr CreateCompatibleBitmap(
         IntPtr hdc,    // handle to DC
         int nWidth,  // width of bitmap, in pixels 
         int nHeight  // height of bitmap, in pixels
      ); 
 
      /// <summary>
      /// Release the returned memory DC with DeleteDC.
      /// </summary>
      [DllImport("gdi32.dll")]
      public static extern IntPtr CreateCompatibleDC(
         IntPtr hdc   // handle to DC
      );
  
      /// <summary>
      /// Returns the object previously selected into the DC. Select it back before deleting the new
      /// object.
      /// </summary>
      [DllImport("gdi32.dll")]
      public static extern IntPtr SelectObject(
         IntPtr hdc,    // handle to DC 
         IntPtr bmp  // handle of object to select into the DC
      );
   }
}
