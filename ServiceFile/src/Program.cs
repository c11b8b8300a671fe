using System;
using System.IO;

namespace ServiceFile
{
    class Program
    {
        static void Main(string[] args)
        {
            
            string LStrSeparador=@"\";
            string CurrentDirectory = Directory.GetCurrentDirectory();

            try
            {
                // Creating the file
                string LStrConfigFileName = "XYNTService.ini";
                
                // Relative name, so the file is created or overwritten in the current folder.
                TextWriter twConfig = new StreamWriter(LStrConfigFileName);

                twConfig.WriteLine("[Settings]");
                // You need to change the ServiceName to the name that will identify the service
                //     (Use spaces instead of Underscore in the name)

                twConfig.WriteLine("ServiceName=CCTestService123");

                twConfig.WriteLine("CheckProcessSeconds" + @" = 30 ");

              
                twConfig.WriteLine("[Process0]");
                // The wrapper gets an absolute path built from the folder the tool is run from, so
                // run the tool from the folder holding the server program.
                twConfig.WriteLine("CommandLine = " + CurrentDirectory + LStrSeparador + "DraleRenVOIPServer.exe");

                twConfig.WriteLine("WorkingDir = " + CurrentDirectory + LStrSeparador);

                twConfig.WriteLine("PauseStart= 1000");

                twConfig.WriteLine("PauseEnd= 1000");

                twConfig.WriteLine("UserInterface = Yes");

                twConfig.WriteLine("Restart = Yes");

                twConfig.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                Environment.ExitCode = 1;
            }
        }
    }
}
