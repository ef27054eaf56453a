namespace PeldeRia.Log
{
	/// <summary>
	/// Levels of FileLogger.Log, valued as the LogEntry levels.
	/// </summary>
	public enum LogLevel
	{
		Information = LogEntry.LEVEL_INFO,
		Error = LogEntry.LEVEL_ERROR
	}
}
