/*
 * Sends alerts to the message queue named by the Queue setting, with the label LogAlert and the
 * alert's XML text as the body, and ignores ordinary log entries. When no Queue is configured,
 * alerts are dropped without notice.
 */
using System.Collections.Specialized;
using PeldeRia.MSMQ;

namespace PeldeRia.Log
{
	public class MSMQAlert : ILogSink, ILogSink2, ILogAlert
	{
		public MSMQAlert()
		{
		}

		#region ILogSink Members

		public void Report(LogEntry entry, NameValueCollection setting)
		{
		}

		#endregion

		#region ILogSink2 Members

		public void Init(NameValueCollection setting)
		{
			if (setting != null)
				m_strQueueName = setting["Queue"];
		}

		public void Fini()
		{
		}

		#endregion

		#region ILogAlert Members

		public void LogAlert(AlertEntry alert)
		{
			if (m_strQueueName == null || m_strQueueName == "")
				return;

			MQHelper.SendNativeMessage(m_strQueueName, @"LogAlert", alert.ToString());
		}

		#endregion
		private string m_strQueueName = "";
	}
}
