/*
 * Contract for capture sources that take an untyped setup object and return bitmaps for given
 * edges.
 */
using System.Drawing;

namespace DesktopDemo.Server.ScreenCapture
{
    interface IScreenCapture
    {
        Bitmap GetImage(int top, int left, int bottom, int right);
       void Init(object obj);
    }

}
