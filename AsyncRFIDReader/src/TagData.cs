/*
 * Describes a block of tag memory: its bank, start word, word count and up to 100 data words.
 * DataBankName turns the bank and start word into a readable name.
 */
using System;

namespace AsyncRFIDReader
{
	public class TagData
	{
		public byte bank;
		public ushort startWord;
		public ushort dataWordLength;
		public byte accessError;
		
		public ushort[] data = new ushort[100];
		
		public TagData ()
		{
			bank = 0;
			startWord = 0;
			dataWordLength = 0;
		}
		
		public TagData (TagData toCopy)
		{
			bank = toCopy.bank;
			startWord = toCopy.startWord;
			dataWordLength = toCopy.dataWordLength;
			
			// Only dataWordLength words are copied, so the rest of the new buffer stays zero. A
			// length above 100 makes Array.Copy throw.
			Array.Copy (toCopy.data, data, toCopy.dataWordLength);
		}
		
		public string DataBankName {
			get {
				// Bank values above 3 match no case and return this empty name.
				string bankName = "";
				
				// bank = 0 is a special case -- can be Access or Kill
				switch (bank) {
				case 0:
					// Bank 0 with start word 2 gives the access password. Any other start word,
					// such as 0, gives the kill password.
					if (startWord == 2) {
						bankName = "Access Password";
					} else {
						bankName = "Kill Password";
					}
					break;
					
				case 1:
					bankName = "EPC";
					break;
					
				case 2:
					bankName = "TID";
					break;
					
				case 3:
					bankName = "User Memory";
					break;
				}
				
				return bankName;
			}
		}
	}
}
