using System;
using System.Runtime.InteropServices;

namespace WaveLib
{
	/// <summary>
	/// The winmm.dll waveIn/waveOut functions, constants and structures used by WaveInRecorder and
	/// WaveOutPlayer.
	/// </summary>
	internal class WaveNative
	{
		public const int MMSYSERR_NOERROR = 0;

		/// <summary>uDeviceID that selects the default device.</summary>
		public const int WAVE_MAPPER = -1;

		/// <summary>fdwOpen flag: dwCallback is a WaveDelegate.</summary>
		public const int CALLBACK_FUNCTION = 0x00030000;

		/// <summary>Callback messages: a recorded buffer is back, a played buffer is back.</summary>
		public const int WIM_DATA = 0x3C0;
		public const int WOM_DONE = 0x3BD;

		/// <summary>WAVEHDR.dwFlags bit set by the driver when it hands a buffer back.</summary>
		public const int WHDR_DONE = 0x00000001;

		/// <summary>
		/// waveInProc/waveOutProc. For WIM_DATA and WOM_DONE dwParam1 points to the WAVEHDR.
		/// Called on a driver thread.
		/// </summary>
		public delegate void WaveDelegate(IntPtr hdrvr, int uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2);

		/// <summary>
		/// WAVEHDR. The driver keeps its address while the buffer is queued, so instances live in
		/// unmanaged memory.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct WaveHdr
		{
			public IntPtr lpData;
			public int dwBufferLength;
			public int dwBytesRecorded;
			public IntPtr dwUser;
			public int dwFlags;
			public int dwLoops;
			public IntPtr lpNext;
			public IntPtr reserved;
		}

		private const string mmdll = "winmm.dll";

		[DllImport(mmdll)]
		public static extern int waveInGetNumDevs();
		[DllImport(mmdll)]
		public static extern int waveInOpen(out IntPtr phwi, int uDeviceID, WaveFormat lpFormat, WaveDelegate dwCallback, IntPtr dwInstance, int dwFlags);
		[DllImport(mmdll)]
		public static extern int waveInClose(IntPtr hwi);
		[DllImport(mmdll)]
		public static extern int waveInPrepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);
		[DllImport(mmdll)]
		public static extern int waveInUnprepareHeader(IntPtr hwi, IntPtr pwh, int cbwh);
		[DllImport(mmdll)]
		public static extern int waveInAddBuffer(IntPtr hwi, IntPtr pwh, int cbwh);
		[DllImport(mmdll)]
		public static extern int waveInStart(IntPtr hwi);
		[DllImport(mmdll)]
		public static extern int waveInReset(IntPtr hwi);

		[DllImport(mmdll)]
		public static extern int waveOutOpen(out IntPtr phwo, int uDeviceID, WaveFormat lpFormat, WaveDelegate dwCallback, IntPtr dwInstance, int dwFlags);
		[DllImport(mmdll)]
		public static extern int waveOutClose(IntPtr hwo);
		[DllImport(mmdll)]
		public static extern int waveOutPrepareHeader(IntPtr hwo, IntPtr pwh, int cbwh);
		[DllImport(mmdll)]
		public static extern int waveOutUnprepareHeader(IntPtr hwo, IntPtr pwh, int cbwh);
		[DllImport(mmdll)]
		public static extern int waveOutWrite(IntPtr hwo, IntPtr pwh, int cbwh);
		[DllImport(mmdll)]
		public static extern int waveOutReset(IntPtr hwo);

		/// <summary>
		/// A WAVEHDR in unmanaged memory with a data buffer of size bytes; FreeHeader frees both.
		/// </summary>
		public static IntPtr AllocHeader(int size)
		{
			WaveHdr header = new WaveHdr();
			header.lpData = Marshal.AllocHGlobal(size);
			header.dwBufferLength = size;
			IntPtr p = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WaveHdr)));
			Marshal.StructureToPtr(header, p, false);
			return p;
		}

		public static void FreeHeader(IntPtr p)
		{
			WaveHdr header = (WaveHdr)Marshal.PtrToStructure(p, typeof(WaveHdr));
			Marshal.FreeHGlobal(header.lpData);
			Marshal.FreeHGlobal(p);
		}
	}
}
