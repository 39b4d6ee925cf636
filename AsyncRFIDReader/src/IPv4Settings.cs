using System;
using System.Net;

namespace AsyncRFIDReader
{
	/// <summary>
	/// Ipv4 settings.
	/// </summary>
	public class IPv4Settings
	{
		/// <summary>
		/// Using dhcp?
		/// </summary>
		public bool usingDHCP;

		/// <summary>
		/// The IP address.
		/// </summary>
		public IPAddress IPv4Address;

		/// <summary>
		/// The netmask.
		/// </summary>
		public IPAddress ipv4Netmask;

		/// <summary>
		/// The gateway.
		/// </summary>
		public IPAddress ipv4Gateway;

		/// <summary>
		/// The DNS server.
		/// </summary>
		public IPAddress ipv4DnsServer;

		/// <summary>
		/// The sensor port.
		/// </summary>
		public UInt16 sensorPort;
	}
}
