/*
 * Records one reader error entry and formats it as text.
 */
using System;

namespace AsyncRFIDReader
{
	public class ReaderError
	{
		public uint when;
		public ushort code;
		public short data1;
		public short data2;

		public ReaderError (uint when, ushort code, short data1, short data2)
		{
			this.when = when;
			this.code = code;
			this.data1 = data1;
			this.data2 = data2;
		}

		public override string ToString ()
		{
			// The when value is padded to eight digits, and the data values print as four hex
			// digits, so -1 shows as FFFF.
			return String.Format("When: {0:00000000}, Code: {1}, Data 1: {2:X4}, Data 2: {3:X4}", when, code, data1, data2);
		}
	}
}
