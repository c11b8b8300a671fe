/*
 * Holds one shared set of screen-sharing settings and persists six of them as a plain text file.
 * The file holds one value per line, in this order: multiMonitor, eventsOpt, soundOpt,
 * Refreshrate, IsMirrorDriverEnabled and soundBufferCase. The private constructor loads ".config"
 * as soon as getInstance first creates the object. writeToFile and saveFile write ".config", and
 * setDefaults and restoreDefaults use a separate ".defaults" file in the same format. The image,
 * refresh and colour setters also push their results into static fields of ImageServer,
 * ImageNetworkSender and CaptureScreen, so those classes see the change without holding this
 * object.
 */
using System;
using System.IO;
using System.Drawing.Imaging;
using System.Collections;
using System.Diagnostics;
using System.Management;
using System.Text;

using DesktopDemo.Server.ScreenCapture;


namespace DesktopDemo.Server.Settings
{
    public class VOIPConfiguration
    {
        public bool multiMonitor;
        public bool eventsOpt;
        public bool soundOpt;
        public bool compressed;
        /// <summary>
        /// An index rather than a delay; getRefreshRate turns it into milliseconds (-1 or 0 slow, 1
        /// medium, 2 fast, anything else 100 ms).
        /// </summary>
        public int Refreshrate;
        public bool Encoding = false;
        public bool blindupdate = false;
        public bool IsMirrorDriverEnabled;
        public int soundBufferCase;
        public PixelFormat pixelformat;
        byte colorLevel;
        public short XResolution;
        public short YResolution;
        /// <summary>
        /// Both area figures stay 0 until SetScreenResolution runs; they split the screen area into
        /// three quarters and one quarter.
        /// </summary>
        public int PercentScreenAreaRect = 0;
        public int PercentScreenAreaCapture = 0;
        /// <summary>
        /// Holds exactly one parameter slot, which setClientImageSettings overwrites with the
        /// quality value on every call.
        /// </summary>
        public EncoderParameters eps = new EncoderParameters(1);
        /// <summary>
        /// Stays null until setClientImageSettings runs, and is null again if GDI+ has no encoder
        /// for the chosen MIME type.
        /// </summary>
        public ImageCodecInfo ici = null;
        public bool IsClientImageSettingDone = false;
        public bool IsWellerioBuild = false;
        public bool IsCalranexBuild = true;
        public bool IsSentralBuild = false;

        public void SetScreenResolution(short xResolution, short yResolution)
        {
            XResolution = xResolution;
            YResolution = yResolution;
            // Example: 1024 x 768 gives 786432, so PercentScreenAreaCapture is 196608 and
            // PercentScreenAreaRect is 589824; two shorts multiply as int, so even 32767 squared
            // fits.
            int ScreenArea = XResolution * YResolution;
            PercentScreenAreaRect = ScreenArea - ScreenArea / 4;
            PercentScreenAreaCapture = ScreenArea / 4;
        }
 
        /// <summary>
        /// Linear scan over the installed GDI+ encoders that returns the first exact MIME match, or
        /// null if none matches.
        /// </summary>
        private ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }
       
        
        /// <summary>
        /// Flags count only when equal to 1; png takes priority over bmp, and jpeg is the fallback
        /// when neither is set; a cl outside 1 to 3 leaves colorLevel unchanged.
        /// </summary>
        public void setClientImageSettings(int cl, int png, int jpeg, int bmp, int colorScheme,int blindupdate,byte compression)
        {
            //Set the color palette value either 16 or 32
            this.SetColorQuality(colorScheme);
            this.blindupdate = blindupdate==1?true:false;
            string encodedAs = "";
            int jpegValue=1;

            if (cl == 3)
                colorLevel = 24;
            else if (cl == 2)
                colorLevel = 16;
            else if (cl == 1)
                colorLevel = 8;

            if (png == 1)
            {
                this.Encoding = true;
                encodedAs="png";
            }
            else
                if (bmp == 1)
                {
                    this.Encoding = false;
                    encodedAs = "bmp";
                }
                else
                {
                    this.Encoding = true;
                    encodedAs = "jpeg";
                    // Example: jpeg 7 gives quality 70; for png and bmp the quality parameter is
                    // still written, with the initial value 1.
                    jpegValue = jpeg * 10;
                }
            eps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)jpegValue); 
            // Builds "image/png", "image/bmp" or "image/jpeg", the MIME names GDI+ reports for its
            // built-in encoders.
            ici = GetEncoderInfo("image/" + encodedAs);
            compressed = compression == 1 ? true : false;
        }

        /// <summary>
        /// log must be assigned before readFromFile, because that method's catch block writes to
        /// it.
        /// </summary>
        private VOIPConfiguration()
        {
            log = Log.getInstance();
            readFromFile();
        }

        /// <summary>
        /// Lazily creates the single instance on first call; every later call returns that same
        /// object.
        /// </summary>
        public static VOIPConfiguration getInstance()
        {
            if (instance == null)
                instance = new VOIPConfiguration();

            return instance;
        }

        /// <summary>
        /// Writes the current field values without taking new ones; booleans are written as "True"
        /// or "False", which is what the readers compare against. The path is relative, so it
        /// resolves against the process's working directory.
        /// </summary>
        public void saveFile()
        {
            try
            {
                using(TextWriter tw = new StreamWriter(".config"))
                {
                    tw.WriteLine(multiMonitor);
                    tw.WriteLine(eventsOpt);
                    tw.WriteLine(soundOpt);
                    tw.WriteLine(Refreshrate);
                    tw.WriteLine(IsMirrorDriverEnabled);
                    tw.WriteLine(soundBufferCase);
                    tw.Close();
                }
            }
            catch (Exception ex)
            {
                log.WriteLog("writeToFile:(" + ex.Message + "):", ex.StackTrace);
            }
            return;
        }

        /// <summary>
        /// Fields are assigned before the file is opened, so they change even when writing
        /// ".defaults" fails; a short list or a wrong element type throws inside the try, and any
        /// fields assigned before it keep their new values.
        /// </summary>
        public void setDefaults(ArrayList objParams)
        {
            try
            {
                multiMonitor = (bool)objParams[0];
                eventsOpt = (bool)objParams[1];
                soundOpt = (bool)objParams[2];
                Refreshrate = (int)objParams[3];
                IsMirrorDriverEnabled = (bool)objParams[4];
                soundBufferCase = (int)objParams[5];
                using (TextWriter tw = new StreamWriter(".defaults"))
                {
                    tw.WriteLine(multiMonitor);
                    tw.WriteLine(eventsOpt);
                    tw.WriteLine(soundOpt);
                    tw.WriteLine(Refreshrate);
                    tw.WriteLine(IsMirrorDriverEnabled);
                    tw.WriteLine(soundBufferCase);
                    tw.Close();
                }
            }
            catch (Exception ex)
            {
                log.WriteLog("writeToFile:(" + ex.Message + "):", ex.StackTrace);
            }
            return;
        }

        /// <summary>
        /// Reads ".defaults" into the live fields but does not write them to ".config". A missing
        /// or short file ends in an exception that is only logged, and any fields read before that
        /// point keep their new values.
        /// </summary>
        public void restoreDefaults()
        {
            try
            {
                    using (TextReader tr = new StreamReader(".defaults"))
                    {
                        // Only the exact text "True" yields true; any other text yields false.
                        if (tr.ReadLine().Equals("True"))
                        {
                            multiMonitor = true;
                        }
                        else
                        {
                            multiMonitor = false;
                        }

                        if (tr.ReadLine().Equals("True"))
                        {
                            eventsOpt = true;
                        }
                        else
                        {
                            eventsOpt = false;
                        }

                         if (tr.ReadLine().Equals("True"))
                        {
                            soundOpt = true;
                        }
                        else
                        {
                            soundOpt = false;
                        }

                            Refreshrate = Convert.ToInt32(tr.ReadLine());

                        if (tr.ReadLine().Equals("True"))
                        {
                            IsMirrorDriverEnabled = true;
                        }
                        else
                        {
                            IsMirrorDriverEnabled = false;
                        }

                            soundBufferCase = Convert.ToInt32(tr.ReadLine());
                        tr.Close();
                    }
            }
            catch (Exception ex)
            {
                log.WriteLog("writeToFile:(" + ex.Message + "):", ex.StackTrace);
            }
            return;
        }

         /// <summary>
         /// Same steps as setDefaults, but the values become the live configuration in ".config".
         /// </summary>
         public void writeToFile(ArrayList objParams)
        {
            try
            {
                    multiMonitor = (bool)objParams[0];
                    eventsOpt = (bool)objParams[1];
                    soundOpt = (bool)objParams[2];
                    Refreshrate = (int)objParams[3];
                    IsMirrorDriverEnabled = (bool)objParams[4];
                    soundBufferCase = (int)objParams[5];
                    using (TextWriter tw = new StreamWriter(".config"))
                    {
                        tw.WriteLine(multiMonitor);
                        tw.WriteLine(eventsOpt);
                        tw.WriteLine(soundOpt);
                        tw.WriteLine(Refreshrate);
                        tw.WriteLine(IsMirrorDriverEnabled);
                        tw.WriteLine(soundBufferCase);
                        tw.Close();
                    }
                
            }
            catch (Exception ex)
            {
                log.WriteLog("writeToFile:(" + ex.Message + "):", ex.StackTrace);
            }
            return;
        }

        /// <summary>
        /// If ".config" is missing, the exception is only logged and the fields keep their initial
        /// values (false or 0).
        /// </summary>
        public void readFromFile()
        {
            try
            {
                    using (TextReader tr = new StreamReader(".config"))
                    {
                        if (tr.ReadLine().Equals("True"))
                        {
                            multiMonitor = true;
                        }
                        else
                        {
                            multiMonitor = false;
                        }

                        if (tr.ReadLine().Equals("True"))
                        {
                            eventsOpt = true;
                        }
                        else
                        {
                            eventsOpt = false;
                        }

                         if (tr.ReadLine().Equals("True"))
                        {
                            soundOpt = true;
                        }
                        else
                        {
                            soundOpt = false;
                        }

                            Refreshrate = Convert.ToInt32(tr.ReadLine());

                        if (tr.ReadLine().Equals("True"))
                        {
                            IsMirrorDriverEnabled = true;
                        }
                        else
                        {
                            IsMirrorDriverEnabled = false;
                        }

                            soundBufferCase = Convert.ToInt32(tr.ReadLine());
                        tr.Close();
                    }
            }
            catch (Exception ex)
            {
                log.WriteLog("writeToFile:(" + ex.Message + "):", ex.StackTrace);
            }
            return;
        }

        /// <summary>
        /// Example: Refreshrate 1 returns 150 ms, 2 returns 50 ms, and 5 falls through to the
        /// initial 100 ms.
        /// </summary>
        public int getRefreshRate()
        {
            int retvalue = 100;
            int Faster = 50;
            int Medium = 150;
            int Slow = 250;

            switch (Refreshrate)
            {
                case -1:
                case 0:
                    retvalue = Slow;
                    break;

                case 1:
                    retvalue = Medium;
                    break;

                case 2:
                    retvalue = Faster;
                    break;

                default:
                    break;
            }

            return retvalue;
        }

        /// <summary>
        /// Changes only the in-memory index and the static timers; nothing is saved until
        /// writeToFile or saveFile runs.
        /// </summary>
        public void SetRefreshRate(int index)
        {
            Refreshrate = index;
            ImageServer.delayMilliSec = getRefreshRate();
            DesktopDemo.Server.utility.ImageNetworkSender.TimeOutForTimer = getRefreshRate();
            // Set together with TimeOutForTimer, so the sender side can tell that a new timeout
            // value is waiting.
            DesktopDemo.Server.utility.ImageNetworkSender.IsTimerValueChanged = true;
        }
        /// <summary>
        /// Any value other than 16 selects 32-bit; the choice is copied into CaptureScreen's static
        /// field.
        /// </summary>
        public void SetColorQuality(int color)
        {
            if (color == 16)
                pixelformat = PixelFormat.Format16bppRgb555;
            else
                pixelformat = PixelFormat.Format32bppRgb;

            CaptureScreen.pixelformat = pixelformat;
        }
        /// <summary>
        /// Reads CaptureScreen's static field rather than this object's copy, so it returns
        /// whatever was stored there last, by any caller.
        /// </summary>
        public PixelFormat GetColorQuality()
        {
            return CaptureScreen.pixelformat;
        }
        
        private static VOIPConfiguration instance = null;
        private Log log = null;
    }
}
