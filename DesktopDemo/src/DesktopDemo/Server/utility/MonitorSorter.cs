using System;
using System.Collections;
using System.Windows.Forms;

namespace DesktopDemo.Server.utility
{
	/// <summary>
	/// Sorts screens by their device name
	/// </summary>
	internal class MonitorSorter : IComparer
	{
		/// <summary>
		/// Contructor
		/// </summary>
		public MonitorSorter()
		{
			
		}

		/// <summary>
		/// Compare method - Allows the sort method of ArrayList
		/// to sort the screens by device name.
		/// </summary>
		/// <param name="x">First screen to compare</param>
		/// <param name="y">Second screen to compare</param>
		/// <returns>0 if the objects are equal</returns>
		public int Compare(Object x, Object y)
		{
            // Any element that is not a Screen makes the cast throw, and a null element fails when
            // DeviceName is read.
            Screen d1 = (Screen)x;
            Screen d2 = (Screen)y;
            // Names compare as culture-aware text rather than numbers, so a name ending "10" sorts
            // before one ending "2".
            return (d1.DeviceName.CompareTo(d2.DeviceName));
		}
	}
}
