/*
 * Writes each log entry's ToString text to standard output as one line and ignores the setting
 * collection.
 */
using System;
using System.Collections.Specialized;

namespace PeldeRia.Log
{
	public class ConsoleLogger : ILogSink 
	{
		public ConsoleLogger()
		{
		}

		public void Report(LogEntry entry, NameValueCollection setting)
		{
			Console.WriteLine(Format(entry));
		}
		private static string Format(LogEntry entry)
		{
			return entry.ToString();
		}
	}
}
