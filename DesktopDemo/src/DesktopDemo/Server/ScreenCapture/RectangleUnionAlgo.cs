/*
 * Merges two overlapping rectangles held in an ArrayList into pieces that cover both without
 * overlapping each other. MergeAlgo is the entry point. It gets the list, the position of one
 * rectangle in it, both rectangles and their intersection. It then either replaces that entry with
 * the bounding union, or removes the entry and appends up to three pieces. The private helpers
 * each handle one arrangement of the pair. They widen the intersection into a full-width
 * horizontal band and trim what remains of the two rectangles above and below it. Rectangle is a
 * value type, so the helpers change only their own copies and report results solely by adding to
 * the list.
 */
using System;
using System.Drawing;
using System.Collections;
namespace DesktopDemo.Server.ScreenCapture
{
    public class RectangleUnionAlgo
    {
        /// <summary>
        /// Both rectangles share a bottom edge. iRec is stretched to span both widths, and a keeps
        /// only rows above it. Example: a=(0,0,10,10), b=(5,4,10,6) give iRec=(5,4,5,6) widened to
        /// (0,4,15,6), and a shrinks to height 10-6-1=3.
        /// </summary>
        private void ExclusiveHorizontalbottom(ArrayList rectangles, int index, Rectangle a, Rectangle b, Rectangle iRec)
        {
            if (a.Left <= b.Left)
            {
                iRec.X = a.X;
                iRec.Width = b.Right - iRec.Left;
            }
            else
            {

                iRec.X = b.Left;
                if (a.Right <= b.Right)
                    iRec.Width = b.Right - iRec.Left;
                else
                    iRec.Width = a.Right - iRec.Left;
            }
            a.Height = a.Height - iRec.Height - 1;

            if (!a.IsEmpty)
                rectangles.Add(a);
            if (!iRec.IsEmpty)
                rectangles.Add(iRec);
        }
        /// <summary>
        /// Both rectangles share a top edge. iRec becomes a band across both widths, and only the
        /// taller rectangle keeps rows below it. Example: a=(0,0,10,10), b=(5,0,10,20) give band
        /// (0,0,15,10), and b becomes (5,11,10,9).
        /// </summary>
        private void ExclusiveHorizontaltop(ArrayList rectangles, int index, Rectangle a, Rectangle b, Rectangle iRec)
        {
            if (a.Left < b.Left)
            {
                iRec.X = a.X;
                if (a.Right <= b.Right)
                    iRec.Width = b.Right - iRec.Left;
                else
                    iRec.Width = a.Right - iRec.Left;
            }
            else
            {
                iRec.X = b.Left;
                if (a.Right <= b.Right)
                    iRec.Width = b.Right - iRec.Left;
                else
                    iRec.Width = a.Right - iRec.Left;
            }

            if (!iRec.IsEmpty)
                rectangles.Add(iRec);
            if (a.Height > b.Height)
            {

                // Height is taken from the old Bottom before Y moves, because changing Y first
                // would shift Bottom.
                a.Height = a.Bottom - iRec.Bottom - 1;
                a.Y = iRec.Bottom + 1;
                if (!a.IsEmpty)
                    rectangles.Add(a);
            }
            else
            {
                b.Height = b.Bottom -iRec.Bottom- 1;
                b.Y = iRec.Bottom+1;
                if (!b.IsEmpty)
                    rectangles.Add(b);

            }
        }
        /// <summary>
        /// Here b lies vertically inside a. The band runs from a's left to b's right, and b is
        /// reused as the part of a below the band. Example: a=(0,0,10,20), b=(5,5,10,5) give
        /// a=(0,0,10,4), band (0,5,15,5), b=(0,11,10,9).
        /// </summary>
        private void ExclusiveVerticalALeft(ArrayList rectangles, int index, Rectangle a, Rectangle b, Rectangle iRec)
        {
            iRec.X = a.Left;
            iRec.Width = b.Right - iRec.Left;

            b.X = a.Left;
            b.Y = iRec.Bottom + 1;
            b.Height = a.Bottom - iRec.Bottom - 1;
            b.Width = a.Width;

            a.Height = iRec.Top - a.Top - 1;


            if (!a.IsEmpty)
                rectangles.Add(a);
            if (!iRec.IsEmpty)
                rectangles.Add(iRec);
            if (!b.IsEmpty)
                rectangles.Add(b);
        }

        /// <summary>
        /// a starts higher and further right, and b reaches at least as low. If a ends no further
        /// right than b, a is cut to rows above b's top and b is added whole. Otherwise the band
        /// spans from b's left to a's right, and both are trimmed around it.
        /// </summary>
        private void ExclusiveVerticalARightBLower(ArrayList rectangles, int index, Rectangle a, Rectangle b, Rectangle iRec)
        {
            if (a.Right <= b.Right)
            {
                a.Height = b.Top - a.Top - 1;
                rectangles.Add(a);
                rectangles.Add(b);
            }
            else
            {
                iRec.X = b.Left;
                iRec.Width = a.Right - iRec.Left;

                b.Height = b.Height - iRec.Height - 1;
                b.Y = iRec.Bottom + 1;

                a.Height = a.Height - iRec.Height - 1;

                if (!a.IsEmpty)
                    rectangles.Add(a);
                if (!iRec.IsEmpty)
                    rectangles.Add(iRec);
                if (!b.IsEmpty)
                    rectangles.Add(b);
            }
        }
        /// <summary>
        /// a starts higher and further left, and b reaches at least as low. When a is at least as
        /// wide to the right, a is added whole and b keeps only rows below a.
        /// </summary>
        private void ExclusiveVerticalALeftBLower(ArrayList rectangles, int index, Rectangle a, Rectangle b, Rectangle iRec)
        {

            if (a.Right >= b.Right)
            {
                b.Height = b.Bottom - iRec.Bottom - 1;
                b.Y = a.Bottom + 1;
                if (!a.IsEmpty)
                    rectangles.Add(a);
                if (!b.IsEmpty)
                    rectangles.Add(b);
            }
            else
            {
                iRec.X = a.Left;
                iRec.Width = b.Right - iRec.Left;

                b.Height = b.Height - iRec.Height - 1;
                b.Y = iRec.Bottom + 1;

                a.Height = a.Height - iRec.Height - 1;
                if (!a.IsEmpty)
                    rectangles.Add(a);
                if (!iRec.IsEmpty)
                    rectangles.Add(iRec);
                if (!b.IsEmpty)
                    rectangles.Add(b);

            }
        }

        /// <summary>
        /// Precondition: a and b share a left edge, a starts higher, and b reaches at least as low
        /// as a.
        /// </summary>
        private void LeftEqual(ArrayList rectangles, int index, Rectangle a, Rectangle b, Rectangle iRec)
        {

            if (a.Right > b.Right)
            {
                // a is wider, so a is added whole and b keeps only its rows below a.
                b.Height = (b.Bottom - a.Bottom - 1);
                b.Y = a.Bottom + 1;
                if (!b.IsEmpty)
                    rectangles.Add(b);
                if (!a.IsEmpty)
                    rectangles.Add(a);
            }
            else
            {
                // b reaches at least as far right, so iRec grows to b's right edge and bottom, and
                // a keeps only the rows above it.
                iRec.Width = b.Right - iRec.Left;
                iRec.Height = b.Bottom - iRec.Top;
                a.Height = iRec.Top - a.Top - 1;

                if (!a.IsEmpty)
                    rectangles.Add(a);
                if (!iRec.IsEmpty)
                    rectangles.Add(iRec);

            }
        }

        /// <summary>
        /// Mirror of ExclusiveVerticalALeft for b starting left of a. The band starts at b's left
        /// and ends at the further right edge, and b is reused as a's part below the band.
        /// </summary>
        private void ExclusiveVerticalARight(ArrayList rectangles, int index, Rectangle a, Rectangle b, Rectangle iRec)
        {
            iRec.X = b.Left;
            if (a.Right <= b.Right)
                iRec.Width = b.Right - iRec.Left;
            else
                iRec.Width = a.Right - iRec.Left;

            b.X = a.Left;
            b.Y = iRec.Bottom + 1;
            b.Height = a.Bottom - iRec.Bottom - 1;
            b.Width = a.Width;

            a.Height = iRec.Top - a.Top - 1;


            if (!a.IsEmpty)
                rectangles.Add(a);
            if (!iRec.IsEmpty)
                rectangles.Add(iRec);
            if (!b.IsEmpty)
                rectangles.Add(b);
        }

        /// <summary>
        /// Expects a to start above b and routes the pair by which bottoms and lefts coincide and
        /// whether b ends above a's bottom. Every branch appends to the list rather than writing at
        /// index.
        /// </summary>
        private void ExclusiveIntersect(ArrayList rectangles, int index, Rectangle a, Rectangle b, Rectangle iRec)
        {

            if (a.Bottom == b.Bottom)
            {
                ExclusiveHorizontalbottom(rectangles, index, a, b, iRec);
                return;
            }

            if (a.Left == b.Left)
            {
                // Identical left and right edges make the union exactly the area the two cover.
                if (a.Right == b.Right)
                    rectangles.Add(Rectangle.Union(a, b));

                else if (b.Bottom < a.Bottom)
                {
                    ExclusiveVerticalALeft(rectangles, index, a, b, iRec);
                }
                else
                    LeftEqual(rectangles, index, a, b, iRec);
            }
            else  if (a.Left < b.Left)
                {
                    if (b.Bottom < a.Bottom)
                        ExclusiveVerticalALeft(rectangles, index, a, b, iRec);
                    else
                        ExclusiveVerticalALeftBLower(rectangles, index, a, b, iRec);
                }
                else
                {

                    if (b.Bottom < a.Bottom)
                        ExclusiveVerticalARight(rectangles, index, a, b, iRec);
                    else
                        ExclusiveVerticalARightBLower(rectangles, index, a, b, iRec);
                }
                return;
            }



        public void MergeAlgo(ArrayList rectangles, int index, Rectangle a, Rectangle b, Rectangle iRec)
        {

            // An intersection equal to one rectangle means that one lies inside the other, so the
            // union is the larger one. Example: a=(0,0,10,10), b=(0,0,20,10) give iRec=a, and the
            // entry becomes (0,0,20,10).
            if (iRec.Equals(a) || iRec.Equals(b))
            {
                rectangles[index] = Rectangle.Union(a, b);
                return;
            }
            //top
            if (a.Top == b.Top)
            {
                // Same rows and an overlap mean the union adds no area outside the two rectangles.
                if (a.Bottom == b.Bottom)
                {
                    rectangles[index] = Rectangle.Union(a, b);
                    return;
                }
                else
                {

                    // The entry is removed first because the helper appends its pieces at the end
                    // of the list, so later indices shift down by one.
                    rectangles.RemoveAt(index);
                    ExclusiveHorizontaltop(rectangles, index, a, b, iRec);

                    return;
                }
            }
            else
            {
                // ExclusiveIntersect needs its first rectangle to start higher, so the pair is
                // swapped when b starts above a.
                if (a.Top < b.Top)
                {

                    rectangles.RemoveAt(index);
                    ExclusiveIntersect(rectangles, index, a, b, iRec);
                    return;
                }
                else
                {
                    rectangles.RemoveAt(index);
                    ExclusiveIntersect(rectangles, index, b, a, iRec);
                    return;
                }
            }


        }

    }
}
