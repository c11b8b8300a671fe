/*
 * Measures elapsed wall time in seconds with the Windows high-resolution performance counter.
 * Construct it (this throws if the counter is unavailable), call Start, then Stop, then read
 * Duration.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace DesktopDemo.Server
{
    internal class Win32Timer
    {
        public Win32Timer()
        {
            startTime = 0;
            stopTime = 0;

            if (QueryPerformanceFrequency(out freq) == false)
            {
                // high-performance counter not supported
                throw new Win32Exception();
            }
        }

        public void Start()
        {
            // lets do the waiting threads their work
            Thread.Sleep(0);
            // Thread.Sleep(0) yields the rest of the time slice before the start reading is taken.
            QueryPerformanceCounter(out startTime);
        }

        public void Stop()
        {
            QueryPerformanceCounter(out stopTime);
        }

        public double Duration
        {
            get
            {
                // Example: 3,000,000 ticks at a frequency of 10,000,000 gives 0.3 s. Before Stop
                // is called, stopTime is still 0, so the result is negative.
                return (double)(stopTime - startTime) / (double)freq;
            }
        }


        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(
            out long lpPerformanceCount);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(
            out long lpFrequency);

        private long startTime, stopTime;
        private long freq;
    }
}
