using System;
using System.Runtime.InteropServices;
using System.Threading;

using DesktopDemo.Server;

namespace WaveLib
{
	/// <summary>
	/// Records from a waveIn device into a ring of buffers. Each filled buffer is passed, in order,
	/// to the BufferDoneEventHandler on the recorder's own thread and then queued again.
	/// Dispose stops recording and closes the device.
	/// </summary>
	public class WaveInRecorder : IDisposable
	{
		private static readonly int HeaderSize = Marshal.SizeOf(typeof(WaveNative.WaveHdr));

		private IntPtr m_WaveIn = IntPtr.Zero;
		private IntPtr[] m_Headers;
		private BufferDoneEventHandler m_DoneProc;
		// Kept in a field so the delegate outlives the native device that calls it.
		private WaveNative.WaveDelegate m_BufferProc;
		private AutoResetEvent m_BufferDone = new AutoResetEvent(false);
		private Thread m_Thread;
		private volatile bool m_Finished = false;

		/// <summary>
		/// device is a waveIn device id or WaveNative.WAVE_MAPPER; throws (see WaveInHelper.Try)
		/// when the device cannot be opened.
		/// </summary>
		public WaveInRecorder(int device, WaveFormat format, int bufferSize, int bufferCount, BufferDoneEventHandler doneProc)
		{
			m_DoneProc = doneProc;
			m_BufferProc = new WaveNative.WaveDelegate(BufferProc);
			WaveInHelper.Try(WaveNative.waveInOpen(out m_WaveIn, device, format, m_BufferProc, IntPtr.Zero, WaveNative.CALLBACK_FUNCTION));
			try
			{
				m_Headers = new IntPtr[bufferCount];
				for (int i = 0; i < bufferCount; i++)
				{
					m_Headers[i] = WaveNative.AllocHeader(bufferSize);
					WaveInHelper.Try(WaveNative.waveInPrepareHeader(m_WaveIn, m_Headers[i], HeaderSize));
					WaveInHelper.Try(WaveNative.waveInAddBuffer(m_WaveIn, m_Headers[i], HeaderSize));
				}
				m_Thread = new Thread(new ThreadStart(ThreadProc));
				m_Thread.Name = "WaveInRecorderThread";
				m_Thread.IsBackground = true;
				m_Thread.Start();
				WaveInHelper.Try(WaveNative.waveInStart(m_WaveIn));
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
			if (m_WaveIn != IntPtr.Zero)
			{
				WaveNative.waveInReset(m_WaveIn);
				for (int i = 0; m_Headers != null && i < m_Headers.Length; i++)
				{
					if (m_Headers[i] == IntPtr.Zero)
						continue;
					WaveNative.waveInUnprepareHeader(m_WaveIn, m_Headers[i], HeaderSize);
					WaveNative.FreeHeader(m_Headers[i]);
					m_Headers[i] = IntPtr.Zero;
				}
				WaveNative.waveInClose(m_WaveIn);
				m_WaveIn = IntPtr.Zero;
			}
		}

		// Driver thread: only wakes the recorder thread (winmm forbids wave calls here).
		private void BufferProc(IntPtr hdrvr, int uMsg, IntPtr dwInstance, IntPtr dwParam1, IntPtr dwParam2)
		{
			if (uMsg == WaveNative.WIM_DATA)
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
					try
					{
						m_DoneProc(header.lpData, header.dwBytesRecorded);
					}
					catch (Exception e)
					{
						Log.getInstance().WriteLog("WaveInRecorder :(" + e.Message + "):", e.StackTrace);
					}
					if (m_Finished)
						break;
					WaveInHelper.Try(WaveNative.waveInAddBuffer(m_WaveIn, m_Headers[current], HeaderSize));
					current = (current + 1) % m_Headers.Length;
				}
			}
			catch (Exception e)
			{
				Log.getInstance().WriteLog("WaveInRecorder :(" + e.Message + "):", e.StackTrace);
			}
		}
	}
}
