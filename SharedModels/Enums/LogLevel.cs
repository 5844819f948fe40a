namespace SharedModels.Enums
{
	/// <summary>
	/// Supported logging levels.
	/// </summary>
	public enum LogLevel
	{
		/// <summary>
		/// Debug mode. For debugging
		/// </summary>
		Debug = 0,

		/// <summary>
		/// Info mode. Verbose info level
		/// </summary>
		Info = 1,

		/// <summary>
		/// Warning mode. No errors, but something worth considering happened.
		/// </summary>
		Warning = 2,

		/// <summary>
		/// Error mode. Need to check it, but process should continue.
		/// </summary>
		Error = 3,

		/// <summary>
		/// Critical mode. Leads to process termination.
		/// </summary>
		Critical = 4,

		/// <summary>
		/// Above every level: nothing is logged.
		/// </summary>
		Off = 5,
	}
}
