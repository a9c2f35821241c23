namespace Sydaro.Infinity.Service.Daemon
{
	/// <summary>
	/// Indicates feature engine reconfiguration type.
	/// </summary>
	public enum ReconfigurationType
	{
		/// <summary>
		/// Use the default configuration compiled with the engine.
		/// </summary>
		Default,
		/// <summary>
		/// Provide a configuration file.
		/// </summary>
		File,
		/// <summary>
		/// Provide configuration directly.
		/// </summary>
		Direct
	}
}
