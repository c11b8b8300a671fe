/*
 * Turns a wave result code other than the no-error value into an exception whose message is that
 * code.
 */
using System;
using System.Windows.Forms;

namespace WaveLib
{
	internal class WaveInHelper
	{
		public WaveInHelper()
		{
		}

		public static void Try(int err)
		{
			if(err != WaveNative.MMSYSERR_NOERROR)
				throw new Exception(err.ToString());
		}
	}
}
