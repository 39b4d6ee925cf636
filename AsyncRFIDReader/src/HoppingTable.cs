/*
 * Stores up to 100 frequency values alongside a separate byte-sized count.
 */
using System;

namespace AsyncRFIDReader
{
	public class HoppingTable
	{
		public Byte numberOfFreqs { get; set; }
		public UInt32[] frequencies = new UInt32[100];
	}
}
