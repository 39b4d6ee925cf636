/*
 * Plain data holder for a mode byte, two flags and two identifier strings.
 */
namespace AsyncRFIDReader
{
	public class EpicInfo
	{
		public byte epicMode;
		public bool epicEnabled;
		public bool customerKeyLoaded;
		public string customerId;
		public string codecId;
	}
}
