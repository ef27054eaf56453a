/*
 * Sends log entries as text to the message queue named by the Queue setting, labelled with
 * ApplicationName or a default. Nothing is sent when there is no setting or no Queue, ErrorOnly=1
 * drops INFO entries, and queue failures are swallowed.
 */
using System.Collections.Specialized;
using PeldeRia.MSMQ;

namespace PeldeRia.Log
{
	public class MSMQLogger : ILogSink 
	{
		const string DEFAULT_APPNAME = "PeldeRia.MSMQLogger";
		public MSMQLogger()
		{
		}

		public static void Report(LogEntry entry, string strMQName, string strLabel)
		{
			string strMessage = Format(entry);
			MQHelper.SendNativeMessage(strMQName, strLabel, strMessage);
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
				if (setting == null)
					return;
				string strQueue = setting["Queue"];
				if (strQueue == null || strQueue == "")
					return;

				string strAppName = setting["ApplicationName"];
				if (strAppName == null || strAppName == "")
					strAppName = DEFAULT_APPNAME;

				string strOnly = setting["ErrorOnly"];
				// strOnly may be null, which does not equal 1, so every level passes through.
				if (strOnly != "1" || entry.Level >= LogEntry.LEVEL_ERROR)
					Report(entry, strQueue, strAppName);
			}
			catch
			{
			}
		}
		#endregion
	}
}
