using System;

namespace WaveLib
{
	/// <summary>
	/// Helper functions for working with WaveOut.
	/// </summary>
	class WaveOutHelper
	{
		/// <summary>
		/// Turns a nonzero WaveOut result code into an exception whose message is the code.
		/// </summary>
		public static void Try(int err)
		{
            if (err != WaveNative.MMSYSERR_NOERROR) throw new Exception(err.ToString());
    
		}
	}
}
