namespace DesktopDemo.Server.MirrorDriver
{
	/// <summary>
	/// Summary description for MirrorErrorCode.
	/// </summary>
	public class  MirrorErrorCode
	{
		public MirrorErrorCode()
		{
		}
		/// <summary>
		/// Error codes for the mirror driver state.
		/// </summary>
		public static int NOT_FOUND = 1;
		public static int NOT_LOADED = 2;
		public static int DISABLED = 3;
      
		/// <summary>
		/// Shares the value 3 with DISABLED, so the two cannot be told apart.
		/// </summary>
		public static int DUMMY = 3;
      
	}
}
