using System;

namespace AsyncRFIDReader
{
	/// <summary>
	/// Temperature notification settings.
	/// </summary>
	public class TemperatureNotificationSettings
	{
		/// <summary>
		/// The notification interval (minutes or seconds).
		/// </summary>
		public UInt16 notificationInterval;
	
		/// <summary>
		/// The alert interval (minutes or seconds).
		/// </summary>
		public UInt16 alertInterval;
	
		/// <summary>
		/// The warning threshold (Celcius).
		/// </summary>
		public double warningThreshold;
	
		/// <summary>
		/// The alert threshold (Celcius).
		/// </summary>
		public double alertThreshold;
	}
}
