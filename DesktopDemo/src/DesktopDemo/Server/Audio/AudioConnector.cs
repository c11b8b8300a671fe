using System;
using System.Net.Sockets;
using System.Diagnostics;
using System.Threading;

namespace DesktopDemo.Server.Audio
{
	
	internal class AudioConnector
	{
        private static AudioConnector instance = null;
        
        private TcpListener listener = null;
		private AudioStreamer streamer;
		private Log log;

        public static AudioConnector getInstance()
        {
            if (instance == null)
                instance = new AudioConnector();
            return instance;
        }
         public bool in_driver = false;
         public int No_of_inputdevices = 0;

         public bool isSoundInputDriver()
        {
            
            No_of_inputdevices = WaveLib.WaveNative.waveInGetNumDevs();
            if (No_of_inputdevices > 0) in_driver = true;
            return in_driver;
            
        }
        
	    private AudioConnector()
	    {
            this.streamer = AudioStreamer.getInstance();
		    this.log = Log.getInstance();
            isSoundInputDriver();
	    }


        public bool StartAudioServer(int Port)
        {
            try
            {
                if (this.listener != null)
                {
                    this.log.WriteLog("StartAudioServer", "start capturing audio  ...............");
                    StartAudioCapturing();
                    return true;
                }
                else
                    this.listener = new TcpListener(Port);

                this.log.WriteLog("StartAudioServer", "starting audio Server ...............");

                Thread audioServerThread = new Thread(new ThreadStart(StartAudioServer));
                audioServerThread.Name = "AudioListenerThread";
                audioServerThread.Start();
            }
            catch (Exception e)
            {
                this.log.WriteLog("Sound :(" + e.Message + "):", e.StackTrace);
                Console.WriteLine(e.Message);
            }
            return true;
        }

        private void StartAudioServer()
        {
            // stopServer clears this.listener, so the thread keeps the one it serves.
            TcpListener listener = this.listener;
            listener.Start();
            try
            {
                while (true)
                {
                    TcpClient tcpclient = listener.AcceptTcpClient();
                    this.streamer.AddConnection(tcpclient.GetStream());
                }
            }
            catch (SocketException)
            {
                // stopServer stopped the listener.
            }
        }

		public void StartAudioCapturing()
		{
			this.streamer.waveInReset();
			this.streamer.waveOutReset();
		}
        public void StopAudioCapturing()
        {
            this.streamer.waveInPause();
        }

        public void Disconnect()
        {
            this.streamer.Disconnect();
        }

        public void stopServer()
        {
                this.Disconnect();
                try
                {
                    if (this.listener != null)
                        this.listener.Stop();
                    this.listener = null;

                }
                catch
                {
                }
	    }

    }


}
