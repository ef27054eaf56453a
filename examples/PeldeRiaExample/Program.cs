using System;
using PeldeRia.Log;

namespace PeldeRiaExample
{
	/// <summary>
	/// Logs through the sinks of the Logger section in this program's App.config: a FileLogger
	/// writing example_yyyyMMdd.log beside PeldeRia.dll, and a ConsoleLogger.
	/// </summary>
	class Program
	{
		static void Main()
		{
			Logger.LogInfo("Example started at {0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
			Logger.LogError("Order {0} was refused", 42);
			try
			{
				throw new InvalidOperationException("The queue is empty");
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
			}
			// Fini flushes the FileLogger's buffer into its file.
			Logger.Fini();
		}
	}
}
