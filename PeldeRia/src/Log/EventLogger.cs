/*
 * Writes log entries and alerts to the Windows event log under a source name, creating the source
 * first when it is not found. Entries at LEVEL_ERROR or above become Error events and lower levels
 * become Information; alerts always become Error. As a configured sink, Init reads
 * ApplicationName, EventID and ErrorOnly. The instance Report then calls the static Report with
 * those values and swallows any failure.
 */
using System.Collections.Specialized;
using System.Diagnostics;

namespace PeldeRia.Log
{
	public class EventLogger : ILogSink, ILogSink2
	{
		public static void Report(LogEntry entry)
		{
			Report(entry, DEFAULT_APPNAME, DEFAULT_EVENTID);
		}
		public static void Report(LogEntry entry, string AppName, int nEventID)
		{
			CreateEventSource(AppName);
			string strMessage = Format(entry);
			EventLogEntryType evtType;
			if (entry.Level >= LogEntry.LEVEL_ERROR)
				evtType = EventLogEntryType.Error;
			else
				evtType = EventLogEntryType.Information;

			EventLog.WriteEntry(AppName, strMessage, evtType, nEventID);
		}
		public static void Report(AlertEntry entry, string AppName, int nEventID)
		{
			CreateEventSource(AppName);
			string strMessage = entry.ToString();

			EventLog.WriteEntry(AppName, strMessage, EventLogEntryType.Error, nEventID);
		}
		public static void CreateEventSource(string AppName)
		{
			try
			{
				// Failures in the existence check or the creation are swallowed, so WriteEntry is
				// still attempted afterwards.
				if (!EventLog.SourceExists(AppName))
					EventLog.CreateEventSource(AppName, "");
			}
			catch
			{
				// ignore exceptions
			}
		}
		private static string Format(LogEntry entry)
		{
			return entry.ToString();
		}

		#region ILogSink Members

		public void Report(LogEntry entry, NameValueCollection setting)
		{
			try
			{
				// m_fErrorOnly stays true unless Init receives a non-null setting, and then only
				// ErrorOnly=1 keeps it true; while it is true, INFO entries are dropped here.
				if (!m_fErrorOnly || entry.Level >= LogEntry.LEVEL_ERROR)
					Report(entry, m_strAppName, m_nEventID);
			}
			catch
			{
			}
		}
		#endregion

		#region ILogSink2 Members

		public void Init(NameValueCollection setting)
		{
			try
			{
				if (setting == null)
					return;
				m_strAppName = setting["ApplicationName"];
				if (m_strAppName == null || m_strAppName == "")
					m_strAppName = DEFAULT_APPNAME;

				try
				{
					// A missing or non-numeric EventID makes int.Parse throw, and the catch falls
					// back to the default.
					m_nEventID = int.Parse(setting["EventID"]);
				}
				catch
				{
					m_nEventID = DEFAULT_EVENTID;
				}

				string strOnly = setting["ErrorOnly"];
				m_fErrorOnly = (strOnly != null && strOnly == "1");
			}
			catch
			{
			}
		}

		public void Fini()
		{
		}

		#endregion

		#region private members
		const string DEFAULT_APPNAME = "PeldeRia.EventLogger";
		const int DEFAULT_EVENTID = 6666;
		string m_strAppName = DEFAULT_APPNAME;
		int m_nEventID = DEFAULT_EVENTID;
		bool m_fErrorOnly = true;
		#endregion
	}
}
