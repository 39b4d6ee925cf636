namespace AsyncRFIDReader
{
	/// <summary>
	/// Power settings.
	/// </summary>
	public class PowerSettings
	{
		/// <summary>
		/// The number of antennas.
		/// </summary>
		public int numberOfAntennas;
	
		/// <summary>
		/// Read power (for each antenna).
		/// </summary>
		public double[] readPower = new double[4];
	
		/// <summary>
		/// Write power (for each antenna).
		/// </summary>
		public double[] writePower = new double[4];
	
		/// <summary>
		/// Module read power.
		/// </summary>
		public double moduleReadPower;

		/// <summary>
		/// Module write power.
		/// </summary>
		public double moduleWritePower;
	}
}
