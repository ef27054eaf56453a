/*
 * Checks that a FileLogger made on a path inside a folder that does not exist yet writes, once
 * disposed, each entry as a time, a bracketed level tag and the message, followed by the
 * exception's message and type.
 */
using System;
using System.IO;
using PeldeRia.Log;
using Xunit;

namespace PeldeRia.Tests
{
	public class FileLoggerTests
	{
		[Fact]
		public void LogsAsSendLogDoes()
		{
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "LOG", "SendLog.log");
			FileLogger logger = new FileLogger(path);
			logger.Log(LogLevel.Information, "started");
			logger.Log(LogLevel.Error, "zip failed");
			logger.Log(LogLevel.Error, "open failed", new IOException("locked"));
			logger.Dispose();

			string text = File.ReadAllText(path);
			Assert.Matches(@"^\d\d:\d\d:\d\d \[INFO \] started\r?\n\d\d:\d\d:\d\d \[ERR  \] zip failed\r?\n", text);
			Assert.Contains("Exception:locked", text);
			Assert.Contains("Exception Type: System.IO.IOException", text);
		}
	}
}
