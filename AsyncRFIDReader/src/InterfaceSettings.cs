namespace AsyncRFIDReader
{
	/// <summary>
	/// Interface settings.
	/// </summary>
	public class InterfaceSettings
	{
		/// <summary>
		/// The username.
		/// </summary>
		public string name;
	
		/// <summary>
		/// The password.
		/// </summary>
		public string password;

		/// <summary>
		/// Both strings are stored as given, with no checks.
		/// </summary>
		public InterfaceSettings (string name, string password)
		{
			this.name = name;
			this.password = password;
		}
	}
}
