/*
 * Callback types passing an exception or RFIDStatus plus the caller's name.
 */
using RFID.Reader;

namespace AsyncRFIDReader
{
	public delegate void SetValueExceptionHandler(System.Exception ex, string callerName);
	public delegate void SetValueReplyHandler(RFIDStatus status, string callerName);
}
