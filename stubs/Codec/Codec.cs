// Stands in for the EPIC codec dll (Codec0 BCH-128, Codec1 RS-128) that decodes EPIC tags under a customer key: it accepts no key and decodes nothing.
using System;
using System.Text;

namespace rfid_console
{
	public class Codec0
	{
		public void CallCodecInit(IntPtr filename)
		{
		}

		public bool CallCodecIsValid()
		{
			return false;
		}

		public int CallUTIL_FECDecode(byte[] data, uint count, StringBuilder output, int capacity, int epicFormat)
		{
			return -1;
		}
	}

	public class Codec1
	{
		public void CallCodecInit(IntPtr filename)
		{
		}

		public bool CallCodecIsValid()
		{
			return false;
		}

		public int CallUTIL_FECDecode(byte[] data, byte[] fecDec94, int[] fec, byte[] fecDec30)
		{
			return -1;
		}
	}
}
