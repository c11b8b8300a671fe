using System;
using System.Runtime.InteropServices;
using System.Threading;
using XMLParser;
using System.IO;

using DesktopDemo.Server.Settings;
using System.Management;
using System.Net.Sockets;
using System.Net;

namespace DesktopDemo.Server.Session
{
   /// <summary>
   /// Static helpers for the Windows session: who is logged in, the client count, and reporting
   /// session details to the management server. All state is static and shared by every caller.
   /// </summary>
   class TerminalSession
   {
      static VOIPConfiguration voipConfiguration = VOIPConfiguration.getInstance();
      static BAConfigurationParser baConfiguration = BAConfigurationParser.GetInstance();
      public static string status;
      
      
      #region "WinStation Library"
      [DllImport("EnumerateActivestationDll.dll")]
      static extern int getActiveUser();
      [DllImport("EnumerateActivestationDll.dll")]
      static extern string getLoginUser();
      [DllImport("EnumerateActivestationDll.dll")]
      public static extern bool DisconnectRDPSession();
      [DllImport("EnumerateActivestationDll.dll")]
      public static extern bool LockWorkStation();
      [DllImport("EnumerateActivestationDll.dll")]
      static extern int getCurrentSessionID();
      
      [DllImport("Advapi32.dll", EntryPoint = "GetUserName", SetLastError = true)]
      static extern bool GetUserNameDLL([MarshalAs(UnmanagedType.LPArray)] byte[] lpBuffer,
         [MarshalAs(UnmanagedType.LPArray)] int[] nSize);
      #endregion
      
      /// <summary>
      /// The result of GetUserName is discarded; the returned name always comes from getLoginUser.
      /// The buffer and size array only satisfy the call's signature.
      /// </summary>
      public static string GetUserName()
      {
         byte[] userName = new byte[256];
         int[] size = new int[1];
         size[0] = 256;
         
         GetUserNameDLL(userName, size);
        
         return getLoginUser();
      }

      public static bool isUserlogin()
      {
         return (getActiveUser() == 1) ? true : false;
      }

      /// <summary>
      /// Returns the MAC of the enabled adapter that carries the first address DNS gives for
      /// hostName, with colons turned into dashes. Returns an empty string when no adapter matches.
      /// </summary>
      public static string GetMACAddress(string hostName)
      {
         ManagementClass mc = new ManagementClass("Win32_NetworkAdapterConfiguration");
         ManagementObjectCollection networkObjects = mc.GetInstances();
         string MACAddress = string.Empty;
         //Get ip address from host name
         IPHostEntry IP = Dns.GetHostByName(hostName);
         // Only the first resolved address is compared, so a host with several addresses matches
         // on whichever DNS lists first.
         string ipaddress = IP.AddressList[0].ToString();

         foreach (ManagementObject no in networkObjects)
         {
            // The first match wins. Later adapters are still visited so that each one gets
            // disposed.
            if (MACAddress == string.Empty)
            {
               if (Convert.ToBoolean(no["IPEnabled"]))
               {
                  String[] ipAddress = (String[])no["IPAddress"];
                  foreach (string s in ipAddress)
                  {
                     if (ipaddress.CompareTo(s) == 0)
                     {
                        MACAddress = no["MacAddress"].ToString();
                        Console.WriteLine(s);
                     }

                  }
               }
            }
            no.Dispose();
         }
         MACAddress = MACAddress.Replace(":", "-");
         return MACAddress;
      }

      static int NoOfclient = 0;
      /// <summary>
      /// Formats the local time as day/month/year hour:minute AM/PM, with no zero padding. For
      /// example, 14:05 on 3 July gives "3/7/&lt;year&gt; 2:5 PM". Hour 12 is 12 PM, and hour 0
      /// is 12 AM.
      /// </summary>
      private static string getCurrentTime()
      {
         DateTime currentTime = DateTime.Now;
         string meridian = "AM";
         int hour = currentTime.Hour;
         if (hour >= 12)
         {
            meridian = "PM";
            hour -= 12;
         }
         if (hour == 0)
            hour = 12;

         string time = currentTime.Day + "/" +
            currentTime.Month + "/" + currentTime.Year + " " +
            hour + ":" + currentTime.Minute + " " + meridian;


         return time;
      }

      /// <summary>
      /// Sends the session report as an HTTP GET. The "server.port" value is placed after "host:"
      /// and ahead of the path, so it must hold only the port.
      /// </summary>
      public static void Callurl()
      {

         string bladename = Dns.GetHostName();
         string MACaddress = GetMACAddress(bladename);
         string SessionName = "Console";
         string SessionID = "" + getCurrentSessionID();
         string ClientAddress = TerminalSession.clientname;
         string username = getLoginUser();
         string time = getCurrentTime();
         string serverPort = baConfiguration.GetValue("server.port");
         // The query values are joined without URL encoding, so a user or client name containing
         // '&', '=' or spaces changes the query.
         string format = serverPort + "/CMSServer/RDPInfo?BladeName="+bladename+"&MacAddress="+MACaddress+
                                  "&SessionName="+SessionName+"&SessionId="+SessionID+"&ClietAddress="+ClientAddress+
                                 "&UserName="+username+"&Status="+TerminalSession.status+"&Time="+time;
           
         string serverResponse=null;
         string primaryServerIP = baConfiguration.GetValue("primary.server");
	   string url = "";
            url += baConfiguration.GetValue("primary.server");
	   int i = 0;
            // At most two attempts. A success adds 2 to i and ends the loop. A failure adds 1 and
            // switches to the secondary server, so the second try goes there.
            while (i < 2)
            {
               try
               {


                  url = "http://" + primaryServerIP + ":" + format;
                  using (WebClient client = new WebClient())
                     serverResponse = client.DownloadString(url);
                  Console.Write(serverResponse);
                  i++;
               }
               catch (Exception ex)
               {
                  primaryServerIP = baConfiguration.GetValue("secondary.server");
                  Console.Write(ex.ToString());
               }
               i++;

            }
      }
      
      public static string clientname;

      /// <summary>
      /// Status and clientname are stored in statics before the thread starts. A second call made
      /// before Callurl reads them can change what gets reported.
      /// </summary>
      public static void ClientSession(string strstatus, string strclientname)
      {
         status = strstatus;
         clientname = strclientname;
         if (voipConfiguration.IsWellerioBuild)
         {
            Thread thread = new Thread(new ThreadStart(Callurl));
            thread.Start();

         }

      }
      /// <summary>
      /// Tracks the number of connected clients. A disconnect never takes the count below zero. The
      /// count is not synchronised across threads.
      /// </summary>
      public static void ClientConnect(bool isClientConnected)
      {
         if (!isClientConnected)
         {
            if (NoOfclient > 0)
               NoOfclient--;
         }
         else
            NoOfclient++;

         ClientConnectToFile(NoOfclient);

      }

      /// <summary>
      /// Overwrites ClientConnected.voip in the current working directory with the count. Write
      /// failures are ignored.
      /// </summary>
      private static void ClientConnectToFile(int clientNo)
      {

         try
         {
            TextWriter tw = new StreamWriter("ClientConnected.voip");
            tw.WriteLine(clientNo);
            tw.Close();

         }

         catch
         {
         }
      }
   }
}
