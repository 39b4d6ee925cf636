using System;

namespace AsyncRFIDReader
{
	public class BootloaderInfo
	{
		/// <summary>
		/// The bootloader port number.
		/// </summary>
		public UInt16 portNumber = 3984;
	
		/// <summary>
		/// The bootloader major version number.
		/// </summary>
		public int major;
	
		/// <summary>
		/// The bootloader minor version number.
		/// </summary>
		public int minor;

		/// <summary>
		/// The port argument replaces the default of 3984.
		/// </summary>
		public BootloaderInfo(UInt16 port, int major, int minor)
		{
			this.portNumber = port;
			this.major = major;
			this.minor = minor;
		}
	}
}
