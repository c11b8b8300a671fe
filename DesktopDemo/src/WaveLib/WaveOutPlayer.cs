using System;
using System.Runtime.InteropServices;
using System.Threading;

using DesktopDemo.Server;

namespace WaveLib
{
	/// <summary>
	/// Plays through a waveOut device from a ring of buffers. Each buffer is filled by the
	/// BufferFillEventHandler (on the player's own thread once playing) and written to the device;
	/// the handler must fill the whole buffer, with silence when it has nothing to play.
	/// Dispose stops playback and closes the device.
	/// </summary>
	public class WaveOutPlayer : IDisposable
	{
		private static readonly int HeaderSize = Marshal.SizeOf(typeof(WaveNative.WaveHdr));

		private IntPtr m_WaveOut = IntPtr.Zero;
		private IntPtr[] m_Headers;
		private int m_BufferSize;
		private BufferFillEventHandler m_FillProc;
		// Kept in a field so the delegate outlives the native device that calls it.
		private WaveNative.WaveDelegate m_BufferProc;
		private AutoResetEvent m_BufferDone = new AutoResetEvent(false);
		private Thread m_Thread;
		private volatile bool m_Finished = false;

		/// <summary>
		/// device is a waveOut device id or WaveNative.WAVE_MAPPER; throws (see WaveOutHelper.Try)
		/// when the device cannot be opened.
		/// </summary>
		public WaveOutPlayer(int device, WaveFormat format, int bufferSize, int bufferCount, BufferFillEventHandler fillProc)
		{
			m_BufferSize = bufferSize;
			m_FillProc = fillProc;
			m_BufferProc = new WaveNative.WaveDelegate(BufferProc);
			WaveOutHelper.Try(WaveNative.waveOutOpen(out m_WaveOut, device, format, m_BufferProc, IntPtr.Zero, WaveNative.CALLBACK_FUNCTION));
			try
			{
				m_Headers = new IntPtr[bufferCount];
				for (int i = 0; i < bufferCount; i++)
				{
					m_Headers[i] = WaveNative.AllocHeader(bufferSize);
					WaveOutHelper.Try(WaveNative.waveOutPrepareHeader(m_WaveOut, m_Headers[i], HeaderSize));
				}
				for (int i = 0; i < bufferCount; i++)
					FillAndWrite(m_Headers[i]);
				m_Thread = new Thread(new ThreadStart(ThreadProc));
				m_Thread.Name = "WaveOutPlayerThread";
				m_Thread.IsBackground = true;
				m_Thread.Start();
			}
			catch
			{
				Dispose();
				throw;
			}
		}

		public void Dispose()
		{
			m_Finished = true;
			if (m_Thread != null)
			{
				m_BufferDone.Set();
				if (Thread.CurrentThread != m_Thread)
					m_Thread.Join();
				m_Thread = null;
			}
			if (m_WaveOut != IntPtr.Zero)
			{
				WaveNative.waveOutReset(m_WaveOut);
				for (int i = 0; m_Headers != null && i < m_Headers.Length; i++)
				{
					if (m_Headers[i] == IntPtr.Zero)
						continue;
					WaveNative.waveOutUnprepareHeader(m_WaveOut, m_Headers[i], HeaderSize);
					WaveNative.FreeHeader(m_Headers[i]);
					m_Headers[i] = IntPtr.Zero;
				}
				WaveNative.waveOutClose(m_WaveOut);
				m_WaveOut = IntPtr.Zero;
			}
		}

		// Driver thread: only wakes the player thread (winmm forbids wave calls here).
		private void BufferProc(IntPtr hdrvr, int uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2)
		{
			if (uMsg == WaveNative.WOM_DONE)
				m_BufferDone.Set();
		}

		private void ThreadProc()
		{
			int current = 0;
			try
			{
				while (!m_Finished)
				{
					WaveNative.WaveHdr header = (WaveNative.WaveHdr)Marshal.PtrToStructure(m_Headers[current], typeof(WaveNative.WaveHdr));
					if ((header.dwFlags & WaveNative.WHDR_DONE) == 0)
					{
						m_BufferDone.WaitOne(100, false);
						continue;
					}
					if (m_Finished)
						break;
					FillAndWrite(m_Headers[current]);
					current = (current + 1) % m_Headers.Length;
				}
			}
			catch (Exception e)
			{
				Log.getInstance().WriteLog("WaveOutPlayer :(" + e.Message + "):", e.StackTrace);
			}
		}

		private void FillAndWrite(IntPtr p)
		{
			WaveNative.WaveHdr header = (WaveNative.WaveHdr)Marshal.PtrToStructure(p, typeof(WaveNative.WaveHdr));
			try
			{
				m_FillProc(header.lpData, m_BufferSize);
			}
			catch (Exception e)
			{
				Log.getInstance().WriteLog("WaveOutPlayer :(" + e.Message + "):", e.StackTrace);
			}
			WaveOutHelper.Try(WaveNative.waveOutWrite(m_WaveOut, p, HeaderSize));
		}
	}
}
