/*
 * Appends timestamped lines to voipLogs.log in the working directory through one shared instance,
 * opening the file again for each write.
 */
using System;
using System.IO;
using System.Threading;


namespace DesktopDemo.Server
{
	
	
	internal class Log
	{
        private static Log instance = null;

		private TextWriter tw;
		private FileStream file;

		/// <summary>
		/// Creates or empties the log file once, when the instance is first built, and ignores any
		/// failure.
		/// </summary>
		private Log()
		{
			try	
			{

					this.file = new FileStream("voipLogs.log",FileMode.Create ,FileAccess.Write);
					this.file.Close();
			
			}
			catch(Exception) 
			{
			}
		}

        public static Log getInstance()
        {
            lock (typeof(Log))
            {
                if (instance == null)
                    instance = new Log();
            }
            return instance;
        }


		private string GetCurrTime()
		{
			DateTime now = DateTime.Now;
			// Fields are not zero-padded, so 9 hours 7 minutes 3 seconds shows as 9:7:3.
			return "["+now.Day+"\\"+ now.Month+"\\"+ now.Year+ " " + now.Hour+ ":" + now.Minute +":"+ now.Second +"]";
		}
		public void WriteLog(string msgtype, string strmsg)
		{
			// Callers on this instance write one at a time, and the catch swallows every
			// exception, so Exit is reached.
			Monitor.Enter(this);
			try
			{
				string strTemp = GetCurrTime() + msgtype + " :" + strmsg;
                this.file = new FileStream("voipLogs.log", FileMode.Append, FileAccess.Write);
				this.tw = new StreamWriter(file);
				this.tw.WriteLine(strTemp);
				this.tw.Close();
				this.file.Close();
			}	
			catch(Exception)
			{
				
			}	
				Monitor.Exit(this);
		}	
		

	}
}
