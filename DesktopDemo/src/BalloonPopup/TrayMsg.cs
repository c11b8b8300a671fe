using System;
using System.Drawing;
using System.Windows.Forms;

namespace BalloonPopup
{
	/// <summary>
	/// Shows a message in a Balloon above the bottom right corner of the primary screen.
	/// </summary>
	public class TrayMsg
	{
		/// <summary>
		/// Shows the balloon for the given time and keeps it responsive until it closes, so it is
		/// called on a thread of its own.
		/// </summary>
		public void DisplayTrayMsg(string text, int milliseconds)
		{
			Balloon balloon = new Balloon();
			Rectangle area = Screen.PrimaryScreen.WorkingArea;
			balloon.DisplayMe("VOIP Server", text, Balloon.DisplayIcon_Enum.Display_Information,
							  Balloon.BalloonArrowDirection_Enum.ArrowPointing_Down,
							  area.Right, area.Bottom, milliseconds);
			// Mono's exit waits for this thread, background or not, until its message loop leaves
			// the wait for X events; the timer bounds that wait.
			System.Windows.Forms.Timer wake = new System.Windows.Forms.Timer();
			wake.Interval = 200;
			wake.Start();
			Application.Run(balloon);
			wake.Dispose();
		}
	}
}
