using System;
using System.Runtime.InteropServices;

namespace WaveLib
{
	/// <summary>
	/// WAVEFORMATEX for uncompressed PCM; passed to waveInOpen/waveOutOpen by reference.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public class WaveFormat
	{
		public short wFormatTag;
		public short nChannels;
		public int nSamplesPerSec;
		public int nAvgBytesPerSec;
		public short nBlockAlign;
		public short wBitsPerSample;
		public short cbSize;

		/// <summary>
		/// For example 22050 Hz, 16 bits, 1 channel gives blocks of 2 bytes and 44100 bytes a second.
		/// </summary>
		public WaveFormat(int rate, int bits, int channels)
		{
			wFormatTag = (short)WaveFormats.Pcm;
			nChannels = (short)channels;
			nSamplesPerSec = rate;
			wBitsPerSample = (short)bits;
			cbSize = 0;

			nBlockAlign = (short)(channels * (bits / 8));
			nAvgBytesPerSec = nSamplesPerSec * nBlockAlign;
		}
	}
}
