using System;
using System.Diagnostics;

namespace PeldeRia.Utility
{
	/// <summary>
	/// Summary description for EventLogHelper.
	/// </summary>
	public class EventLogHelper
	{
        public enum EVType
        {
            INFO, WARNING, ERROR
        }
        // sAppName: the event log is found under Source
        // the default event category is 0
        public static void WriteEvent(string sAppName, int nEventID, EVType ev, string sLog)
        {
            // Every failure is swallowed, including lack of rights to create the source, so
            // writing an event never throws to the caller.
            try
            {
                // Creating a source needs administrative rights. An empty log name registers the
                // source under the Application log.
                if (!EventLog.SourceExists(sAppName))
                    EventLog.CreateEventSource(sAppName, ""); // the name of the event log
                EventLog eventLog = new EventLog();
                eventLog.Source = sAppName;
                // Any EVType other than INFO or WARNING is written as an error, including
                // out-of-range values cast to the enum.
                EventLogEntryType eventType;
                if (ev == EVType.INFO)
                    eventType = EventLogEntryType.Information;
                else if (ev == EVType.WARNING)
                    eventType = EventLogEntryType.Warning;
                else
                    eventType = EventLogEntryType.Error;
                eventLog.WriteEntry(sLog, eventType, nEventID );
                eventLog.Close();
            }
            catch (Exception )
            {
            }
        }
	}
}
