/*
 * Holds the lock states of four tag memory areas and an access error byte. Both constructors set
 * accessError to 0, so a copy keeps the source's lock states but not its error.
 */
using RFID.Reader;

namespace AsyncRFIDReader
{
	public class TagLocks
	{
		public RFIDLockState accessLock;
		public RFIDLockState userMemoryLock;
		public RFIDLockState killLock;
		public RFIDLockState epcLock;
		public byte accessError;
		
		public TagLocks ()
		{
			accessLock = RFIDLockState.RFID_LOCK_NONE;
			userMemoryLock = RFIDLockState.RFID_LOCK_NONE;
			killLock = RFIDLockState.RFID_LOCK_NONE;
			epcLock = RFIDLockState.RFID_LOCK_NONE;
			accessError = 0;
		}
		
		public TagLocks (TagLocks toCopy)
		{
			accessLock = toCopy.accessLock;
			userMemoryLock = toCopy.userMemoryLock;
			killLock = toCopy.killLock;
			epcLock = toCopy.epcLock;
			accessError = 0;
		}
	}
}
