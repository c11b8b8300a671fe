using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using DesktopDemo.Server.Settings;
using WaveLib;

namespace DesktopDemo.Server.Audio
{
    /// <summary>
    /// Sends the recorded sound to every connected client and plays what the clients send.
    /// Sound is PCM, 22050 Hz, 16-bit, mono, little-endian. Server to client: each recorded buffer
    /// as [int32 little-endian byte count][PCM bytes]. Client to server: plain PCM bytes in any
    /// chunking, queued and played in arrival order (silence while the queue is empty).
    /// </summary>
    internal class AudioStreamer
    {
        private const int SampleRate = 22050;
        private const int BitsPerSample = 16;
        private const int Channels = 1;
        private const int RecordBufferCount = 8;
        private const int PlayBufferCount = 4;

        private static AudioStreamer instance = null;

        // Guards clients and the playback queue; never held while starting or stopping devices.
        private readonly object sync = new object();
        // Guards recorder, player and paused.
        private readonly object deviceLock = new object();

        private ArrayList clients = new ArrayList();
        private Queue received = new Queue();
        private int receivedOffset = 0;

        private WaveInRecorder recorder = null;
        private WaveOutPlayer player = null;
        private bool paused = false;
        private WaveFormat format = new WaveFormat(SampleRate, BitsPerSample, Channels);
        private Log log;

        private AudioStreamer()
        {
            this.log = Log.getInstance();
        }

        public static AudioStreamer getInstance()
        {
            if (instance == null)
                instance = new AudioStreamer();
            return instance;
        }

        /// <summary>
        /// The client receives every recorded buffer from now on, and what it sends is played.
        /// Starts recording and playback if they are not running, unless waveInPause stopped them.
        /// </summary>
        public void AddConnection(Stream stream)
        {
            lock (this.sync)
            {
                this.clients.Add(stream);
            }
            this.log.WriteLog("AudioStreamer", "client connected");

            Thread reader = new Thread(new ParameterizedThreadStart(ReadClient));
            reader.Name = "AudioClientReaderThread";
            reader.IsBackground = true;
            reader.Start(stream);

            lock (this.deviceLock)
            {
                if (!this.paused)
                {
                    if (this.recorder == null)
                        StartRecording();
                    if (this.player == null)
                        StartPlaying();
                }
            }
        }

        /// <summary>(Re)starts recording with the current Sound Buffer setting; clears a pause.</summary>
        public void waveInReset()
        {
            lock (this.deviceLock)
            {
                this.paused = false;
                StopRecording();
                StartRecording();
            }
        }

        /// <summary>(Re)starts playback; sound already queued from clients is kept.</summary>
        public void waveOutReset()
        {
            lock (this.deviceLock)
            {
                StopPlaying();
                StartPlaying();
            }
        }

        /// <summary>Stops recording until waveInReset; new clients do not restart it.</summary>
        public void waveInPause()
        {
            lock (this.deviceLock)
            {
                this.paused = true;
                StopRecording();
            }
        }

        /// <summary>Closes every client, stops recording and playback, and clears a pause.</summary>
        public void Disconnect()
        {
            Stream[] all;
            lock (this.sync)
            {
                all = (Stream[])this.clients.ToArray(typeof(Stream));
                this.clients.Clear();
                this.received.Clear();
                this.receivedOffset = 0;
            }
            foreach (Stream stream in all)
                CloseStream(stream);
            lock (this.deviceLock)
            {
                this.paused = false;
                StopRecording();
                StopPlaying();
            }
        }

        // Sound Buffer slider 0..7 gives 1 KB..8 KB buffers.
        private int GetBufferSize()
        {
            return 1024 * (VOIPConfiguration.getInstance().soundBufferCase + 1);
        }

        private void StartRecording()
        {
            try
            {
                int size = GetBufferSize();
                this.recorder = new WaveInRecorder(WaveNative.WAVE_MAPPER, this.format, size, RecordBufferCount, new BufferDoneEventHandler(DataArrived));
                this.log.WriteLog("AudioStreamer", "recording started, buffer " + size + " bytes");
            }
            catch (Exception e)
            {
                this.recorder = null;
                this.log.WriteLog("Sound :(" + e.Message + "):", e.StackTrace);
            }
        }

        private void StopRecording()
        {
            if (this.recorder != null)
            {
                this.recorder.Dispose();
                this.recorder = null;
                this.log.WriteLog("AudioStreamer", "recording stopped");
            }
        }

        private void StartPlaying()
        {
            try
            {
                this.player = new WaveOutPlayer(WaveNative.WAVE_MAPPER, this.format, GetBufferSize(), PlayBufferCount, new BufferFillEventHandler(Filler));
                this.log.WriteLog("AudioStreamer", "playback started");
            }
            catch (Exception e)
            {
                this.player = null;
                this.log.WriteLog("Sound :(" + e.Message + "):", e.StackTrace);
            }
        }

        private void StopPlaying()
        {
            if (this.player != null)
            {
                this.player.Dispose();
                this.player = null;
                this.log.WriteLog("AudioStreamer", "playback stopped");
            }
        }

        // Recorder thread: one recorded buffer to every client.
        private void DataArrived(IntPtr data, int size)
        {
            byte[] packet = new byte[4 + size];
            packet[0] = (byte)size;
            packet[1] = (byte)(size >> 8);
            packet[2] = (byte)(size >> 16);
            packet[3] = (byte)(size >> 24);
            Marshal.Copy(data, packet, 4, size);

            Stream[] targets;
            lock (this.sync)
            {
                targets = (Stream[])this.clients.ToArray(typeof(Stream));
            }
            foreach (Stream stream in targets)
            {
                try
                {
                    stream.Write(packet, 0, packet.Length);
                }
                catch (Exception e)
                {
                    DropClient(stream, e.Message);
                }
            }
        }

        // Player thread: the next size bytes from the clients, silence when there are none.
        private void Filler(IntPtr data, int size)
        {
            byte[] buffer = new byte[size];
            int filled = 0;
            lock (this.sync)
            {
                while (filled < size && this.received.Count > 0)
                {
                    byte[] chunk = (byte[])this.received.Peek();
                    int n = Math.Min(chunk.Length - this.receivedOffset, size - filled);
                    Array.Copy(chunk, this.receivedOffset, buffer, filled, n);
                    filled += n;
                    this.receivedOffset += n;
                    if (this.receivedOffset == chunk.Length)
                    {
                        this.received.Dequeue();
                        this.receivedOffset = 0;
                    }
                }
            }
            Marshal.Copy(buffer, 0, data, size);
        }

        // One thread per client: queues what it sends until it closes or fails.
        private void ReadClient(object state)
        {
            Stream stream = (Stream)state;
            byte[] buffer = new byte[4096];
            string reason = "closed by client";
            try
            {
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] chunk = new byte[n];
                    Array.Copy(buffer, chunk, n);
                    lock (this.sync)
                    {
                        this.received.Enqueue(chunk);
                    }
                }
            }
            catch (Exception e)
            {
                reason = e.Message;
            }
            DropClient(stream, reason);
        }

        private void DropClient(Stream stream, string reason)
        {
            bool removed;
            lock (this.sync)
            {
                removed = this.clients.Contains(stream);
                this.clients.Remove(stream);
            }
            CloseStream(stream);
            if (removed)
                this.log.WriteLog("AudioStreamer", "client dropped: " + reason);
        }

        private void CloseStream(Stream stream)
        {
            try
            {
                stream.Close();
            }
            catch
            {
            }
        }
    }
}
