namespace AsyncRFIDReader
{
	/// <summary>
	/// Sntp settings.
	/// </summary>
	public class SntpSettings
	{
		/// <summary>
		/// Sntp enabled?
		/// </summary>
		public bool sntpEnabled;
	
		/// <summary>
		/// The sntp server.
		/// </summary>
		public string sntpServer = "";	// No STNP server (default)
	}
}
