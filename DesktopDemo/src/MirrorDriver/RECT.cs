/*
 * Plain value type holding a rectangle's four integer edges.
 */
namespace MirrorDriver
{
    struct RECT
    {

        public int top;
        public int bottom;
        public int left;
        public int right;
    }

}
