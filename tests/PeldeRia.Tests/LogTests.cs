/*
 * Exercises Logger: sinks read from an XML Logger section or installed in code, the Level, Enable
 * and ErrorOnly filters, each Log form's text, the file, console and event log sinks, and
 * AlertEntry, ExceptionFormater and HttpRequestException. Levels show as 0 for information, 1 for
 * error and 2 for fatal. Logger and MemorySink.Reports are static, so each test starts with an
 * empty Reports list and ends by dropping custom sinks and calling Fini.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using PeldeRia.Log;
using PeldeRia.Utility;
using Xunit;

namespace PeldeRia.Tests
{
	public class LogTests : IDisposable
	{
		static readonly string NL = Environment.NewLine;
		/// <summary>
		/// {0} takes extra attributes and {1} the Name setting, so Memory("errors", " Level='1'")
		/// gives a sink named errors with Level='1'.
		/// </summary>
		const string MEMORY = "<Sink Assembly='PeldeRia.Tests' Type='PeldeRia.Tests.MemorySink'{0}><Name>{1}</Name></Sink>";

		public LogTests()
		{
			MemorySink.Reports.Clear();
		}
		public void Dispose()
		{
			Logger.ClearSink(null);
			Logger.Fini();
		}
		static string[] Reports()
		{
			return (string[])MemorySink.Reports.ToArray(typeof(string));
		}
		static string Memory(string name, string attrs = "")
		{
			return string.Format(MEMORY, attrs, name);
		}

		/// <summary>
		/// Keeps the event log of this process in files of a new folder.
		/// </summary>
		static void UseNewEventLog()
		{
			// Each call gives an empty folder, so the folder holds only this test's events; the
			// variable is set for the whole process, so a new AppDomain started afterwards writes
			// there too.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + TestUtil.TempDir());
		}
		static string[] Events(string source)
		{
			List<string> list = new List<string>();
			// Keeps only the source's own entries as id, type and message, for example "6666 Error
			// loud".
			foreach (EventLogEntry e in new EventLog(EventLog.LogNameFromSourceName(source, ".")).Entries)
				if (e.Source == source)
					list.Add(e.InstanceId + " " + e.EntryType + " " + e.Message);
			return list.ToArray();
		}

		[Fact]
		public void ConfiguredSinksFilterByLevelAndEnableAndSkipUnloadableTypes()
		{
			// Only errors and all report: off has Enable='0', the unknown type and the unknown
			// assembly are skipped without throwing, and the sink with no Assembly attribute
			// reports nothing. For the same entry, errors comes before all, so sinks report in the
			// order they are listed.
			Logger.SetConfig("<Logger>" + Memory("errors", " Level='1'") + Memory("off", " Enable='0'") +
				"<Sink Assembly='PeldeRia.Tests' Type='PeldeRia.Tests.NoSuchSink'/><Sink Assembly='NoSuchAssembly' Type='X'/>" +
				"<Sink Type='PeldeRia.Tests.MemorySink'/>" + Memory("all") + "</Logger>");
			Logger.LogInfo("info {0}", 1);
			Logger.LogError("error {0}", 2);
			Assert.Equal(new[] { "all:0:info 1", "errors:1:error 2", "all:1:error 2" }, Reports());
		}

		[Fact]
		public void SetConfigWithoutLoggerNodeThrowsAndKeepsTheSinks()
		{
			Logger.SetConfig("<Logger>" + Memory("all") + "</Logger>");
			// A document with no Logger node and an unclosed one both throw, the second as an
			// XmlException, and neither replaces the sinks set just before.
			Assert.ThrowsAny<Exception>(() => Logger.SetConfig("<Config/>"));
			Assert.ThrowsAny<System.Xml.XmlException>(() => Logger.SetConfig("<Logger>"));
			Logger.LogInfo("still");
			Assert.Equal(new[] { "all:0:still" }, Reports());
		}

		[Fact]
		public void FiniEndsTheConfiguredSinks()
		{
			Logger.SetConfig("<Logger>" + Memory("all") + "</Logger>");
			// Finis is static and grows across tests, so it is read first and must rise by exactly
			// one for the single configured sink.
			int nFinis = MemorySink.Finis;
			Logger.Fini();
			Logger.LogError("after");
			Assert.Equal(nFinis + 1, MemorySink.Finis);
			Assert.Empty(Reports());
		}

		[Fact]
		public void CustomSinksGetEveryEntryUntilCleared()
		{
			MemorySink first = new MemorySink(), second = new MemorySink();
			Logger.InstallSink(first);
			Logger.InstallSink(second);
			Logger.LogInfo("one");
			Logger.ClearSink(first);
			Logger.LogInfo("two");
			Logger.ClearSink(null);
			Logger.LogInfo("three");
			// Both sinks are named custom, so "one" appears twice; ClearSink(first) removes just
			// that sink and ClearSink(null) removes the rest.
			Assert.Equal(new[] { "custom:0:one", "custom:0:one", "custom:0:two" }, Reports());
		}

		[Fact]
		public void EachLogFormReportsItsLevelMessageAndProperties()
		{
			NameValueCollection props = new NameValueCollection();
			props["Order"] = "42";
			Logger.InstallSink(new MemorySink());
			Logger.LogInfoExtra(props, "info {0}", "x");
			Logger.LogErrorEx(props, "error");
			Logger.LogFatalError("fatal {0}", 3);
			Logger.LogFatalErrorEx(props, "fatal ex");
			Logger.LogException(new Exception("boom"));
			Logger.LogException(new Exception("boom props"), props);
			Logger.LogFatalException(new Exception("fatal boom"));
			Logger.LogFatalException(new Exception("fatal boom props"), props);
			// a bad format string drops the entry
			Logger.LogInfo("bad {0} {1}", 1);

			string[] r = Reports();
			// The unmatched {1} throws nothing to the caller, and only eight of the nine calls
			// give an entry.
			Assert.Equal(8, r.Length);
			// Message forms add properties on their own line as Property:[key]=[value], while
			// exception forms list them as Property[key]:value and only when a collection is
			// passed.
			Assert.Equal("custom:0:info x" + NL + "Property:[Order]=[42]", r[0]);
			Assert.Equal("custom:1:error" + NL + "Property:[Order]=[42]", r[1]);
			Assert.Equal("custom:2:fatal 3", r[2]);
			Assert.Equal("custom:2:fatal ex" + NL + "Property:[Order]=[42]", r[3]);
			Assert.StartsWith("custom:1:Exception:boom" + NL, r[4]);
			Assert.DoesNotContain("Property[", r[4]);
			Assert.StartsWith("custom:1:Exception:boom props" + NL, r[5]);
			Assert.Contains("Property[Order]:42", r[5]);
			Assert.StartsWith("custom:2:Exception:fatal boom" + NL, r[6]);
			Assert.StartsWith("custom:2:Exception:fatal boom props" + NL, r[7]);
			Assert.Contains("Property[Order]:42", r[7]);
		}

		[Fact]
		public void SinksComeFromTheCallersConfigFile()
		{
			// Runs in a new AppDomain that reads the tests' own config file, which must set up a
			// MemorySink named file; that domain has its own static Reports, so the list comes
			// back through domain data.
			Assert.Equal(new[] { "file:0:from config" }, (string[])TestUtil.InNewDomain(LogThroughConfigFile));
		}
		static void LogThroughConfigFile()
		{
			Logger.LogInfo("from config");
			AppDomain.CurrentDomain.SetData("result", Reports());
		}

		// With no configuration, errors go to the event log
		[Fact]
		public void WithoutConfigurationErrorsGoToTheEventLog()
		{
			UseNewEventLog();
			// none.config is never created, so Logger has no configuration; only the error lands
			// in the event log, with id 6666.
			TestUtil.InNewDomain(LogWithoutConfiguration, Path.Combine(TestUtil.TempDir(), "none.config"));
			Assert.Equal(new[] { "6666 Error loud" }, Events("PeldeRia.EventLogger"));
		}
		static void LogWithoutConfiguration()
		{
			Logger.LogInfo("quiet");
			Logger.LogError("loud");
		}

		[Fact]
		public void FileLoggerSinkWritesTaggedLinesToTheDatedFile()
		{
			string dir = TestUtil.TempDir();
			Logger.SetConfig("<Logger><Sink Assembly='PeldeRia' Type='PeldeRia.Log.FileLogger'><Path>" +
				Path.Combine(dir, "app_${DATE}.log") + "</Path><Flush>1</Flush></Sink></Logger>");
			Logger.LogInfo("i");
			Logger.LogError("e");
			Logger.LogFatalError("f");
			// ${DATE} in the path becomes today's date as yyyyMMdd, and the tags are padded to
			// five characters inside the brackets.
			string file = Path.Combine(dir, "app_" + DateTime.Today.ToString("yyyyMMdd") + ".log");
			// written by the flush timer, before Fini
			Assert.True(TestUtil.WaitFor(() => File.Exists(file) && File.ReadAllLines(file).Length == 3));
			Assert.Matches(@"^\d\d:\d\d:\d\d \[INFO \] i\r?\n\d\d:\d\d:\d\d \[ERR  \] e\r?\n\d\d:\d\d:\d\d \[FATAL\] f\r?\n$", File.ReadAllText(file));
		}

		[Fact]
		public void StaticReportAndLogWriteToTheNamedFile()
		{
			string name = Path.Combine(TestUtil.TempDir(), "s_${DATE}.log");
			FileLogger.Report(new LogEntry { Level = LogEntry.LEVEL_FATAL, Message = "m" }, name);
			// Level 7 matches no known level and gets the tag *****, while the plain Log form
			// writes the time and text with no tag.
			FileLogger.Report(new LogEntry { Level = 7, Message = "odd" }, name);
			FileLogger.Log("plain", name);
			string text = File.ReadAllText(name.Replace("${DATE}", DateTime.Today.ToString("yyyyMMdd")));
			Assert.Matches(@"^\d\d:\d\d:\d\d \[FATAL\] m\r?\n\d\d:\d\d:\d\d \[\*\*\*\*\*\] odd\r?\n\d\d:\d\d:\d\d plain\r?\n$", text);
		}

		[Fact]
		public void ConsoleLoggerWritesEachEntry()
		{
			StringWriter output = new StringWriter();
			TextWriter old = Console.Out;
			Console.SetOut(output);
			try
			{
				Logger.SetConfig("<Logger><Sink Assembly='PeldeRia' Type='PeldeRia.Log.ConsoleLogger'/></Logger>");
				Logger.LogInfo("to console");
				Logger.LogException(new Exception("ex"));
			}
			finally
			{
				Console.SetOut(old);
			}
			Assert.StartsWith("to console" + NL + "Exception:ex" + NL, output.ToString());
		}

		[Fact]
		public void EventLoggerSinkWritesItsApplicationAndEventId()
		{
			UseNewEventLog();
			Logger.SetConfig("<Logger><Sink Assembly='PeldeRia' Type='PeldeRia.Log.EventLogger'>" +
				"<ApplicationName>ErrorsOnly</ApplicationName><EventID>42</EventID><ErrorOnly>1</ErrorOnly></Sink>" +
				"<Sink Assembly='PeldeRia' Type='PeldeRia.Log.EventLogger'><ApplicationName>Everything</ApplicationName>" +
				"<EventID>x</EventID></Sink></Logger>");
			Logger.LogInfo("info");
			Logger.LogFatalError("fatal");
			// ErrorOnly drops the information entry, the fatal entry is written with type Error,
			// and the non-numeric id x falls back to 6666.
			Assert.Equal(new[] { "42 Error fatal" }, Events("ErrorsOnly"));
			Assert.Equal(new[] { "6666 Information info", "6666 Error fatal" }, Events("Everything"));
		}

		[Fact]
		public void EventLogHelperWritesEachType()
		{
			UseNewEventLog();
			EventLogHelper.WriteEvent("Helper", 7, EventLogHelper.EVType.INFO, "a");
			EventLogHelper.WriteEvent("Helper", 7, EventLogHelper.EVType.WARNING, "b");
			EventLogHelper.WriteEvent("Helper", 7, EventLogHelper.EVType.ERROR, "c");
			// Each EVType maps to the entry type of the same meaning, all under the given id 7.
			Assert.Equal(new[] { "7 Information a", "7 Warning b", "7 Error c" }, Events("Helper"));
		}

		[Fact]
		public void AlertEntryRoundTripsThroughXml()
		{
			// Each value holds characters that are special in XML, so they must be escaped and
			// restored; MachineName is never set here but comes back as this machine's name.
			AlertEntry alert = new AlertEntry { AppName = "A&B", Message = "<x> \"q\" 'a'", AuxData = "1 > 0", CreateTime = new DateTime(2024, 3, 5, 6, 7, 8) };
			AlertEntry back = AlertEntry.Parse(alert.ToString());
			Assert.Equal(alert.CreateTime, back.CreateTime);
			Assert.Equal(Environment.MachineName, back.MachineName);
			Assert.Equal("A&B", back.AppName);
			Assert.Equal("<x> \"q\" 'a'", back.Message);
			Assert.Equal("1 > 0", back.AuxData);
		}

		[Theory]
		[InlineData("<Alert>")]
		[InlineData("<Other><Message>m</Message></Other>")]
		[InlineData("<Alert><CreateTime>2024-03-05</CreateTime></Alert>")]
		public void AlertEntryParseGivesNullForBadInput(string xml)
		{
			// An unclosed element, a root other than Alert, and an Alert holding only a date-only
			// CreateTime each give null rather than an exception.
			Assert.Null(AlertEntry.Parse(xml));
		}

		[Fact]
		public void ExceptionFormaterWalksTheInnerChain()
		{
			Exception ex = null;
			try
			{
				try
				{
					throw new ArgumentException("inner");
				}
				catch (Exception e)
				{
					throw new InvalidOperationException("outer", e);
				}
			}
			catch (Exception e)
			{
				ex = e;
			}
			NameValueCollection props = new NameValueCollection();
			props["User"] = "u1";
			string text = ExceptionFormater.Format(ex, props);
			Assert.StartsWith("Exception:outer" + NL, text);
			Assert.Contains("Property[User]:u1", text);
			int first = text.IndexOf("1) Exception Information" + NL + "---------------------------------------" + NL + "Exception Type: System.InvalidOperationException");
			int second = text.IndexOf("2) Exception Information" + NL + "---------------------------------------" + NL + "Exception Type: System.ArgumentException");
			Assert.True(first > 0 && second > first);
			Assert.Contains("StackTrace Information", text);
			Assert.Contains(nameof(ExceptionFormaterWalksTheInnerChain), text);
		}

		[Fact]
		public void HttpRequestExceptionCarriesTheRequest()
		{
			// The exception takes its message from the inner exception, and its path, query, form
			// and client address from the request.
			HttpRequestException ex = new HttpRequestException(TestRequest.Context("a=1&b=2", "name=me"), new Exception("failed"));
			Assert.Equal("failed", ex.Message);
			Assert.Equal("/app/page.aspx", ex.Path);
			Assert.Equal("a=1&b=2", ex.QueryString);
			Assert.Equal("name=me", ex.FormString);
			Assert.Equal("127.0.0.1", ex.ClientIP);
		}
	}
}
