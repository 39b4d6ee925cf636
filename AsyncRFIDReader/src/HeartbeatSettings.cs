using System;
using System.Net;

namespace AsyncRFIDReader
{
	/// <summary>
	/// Heartbeat settings.
	/// </summary>
	public class HeartbeatSettings
	{
		/// <summary>
		/// The heartbeat IP address.
		/// </summary>
		public IPAddress ipAddress;
	
		/// <summary>
		/// The port number.
		/// </summary>
		public UInt32 portNumber = 3988;
	
		/// <summary>
		/// The interval (seconds).
		/// </summary>
		public UInt32 interval = 30;
	
		/// <summary>
		/// The heartbeat count.
		/// </summary>
		public int hbCount = -1;
	}
}
