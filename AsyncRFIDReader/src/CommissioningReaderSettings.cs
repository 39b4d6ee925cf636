/*
 * Holds per-antenna read and write powers, two timing values, an antenna sequence and a problem
 * report. The copy constructor fills its own arrays, so a copy shares no array with its source.
 */
using System;

namespace AsyncRFIDReader
{
	public class CommissioningReaderSettings
	{
		public double[] readPowers = new double[4];
		public double[] writePowers = new double[4];
		public ushort readTime;
		public ushort gapTime;
		public byte[] antennaSequence = new byte[0];
		public string problemReport = "";
		
		public byte antennaSeqLength {
			get {
				return (byte) antennaSequence.Length;
			}
		}

		public CommissioningReaderSettings ()
		{
		}

		public CommissioningReaderSettings (CommissioningReaderSettings toCopy)
		{
			this.readTime = toCopy.readTime;
			this.gapTime = toCopy.gapTime;
			
			Array.Copy (toCopy.readPowers, this.readPowers, 4);
			Array.Copy (toCopy.writePowers, this.writePowers, 4);
			SetAntennaSequence (toCopy.antennaSeqLength, toCopy.antennaSequence);
			
			// The copy starts with an empty problem report instead of taking over the source's
			// text.
			problemReport = "";
		}
		
		public void SetAntennaSequence (byte seqLength, byte[] sequence)
		{
			// Allocates exactly seqLength bytes. Array.Copy throws if sequence holds fewer than
			// seqLength entries.
			this.antennaSequence = new byte[seqLength];
			Array.Copy (sequence, this.antennaSequence, seqLength);
		}
	}
}
