/*
 * Wraps asynchronous receiving from one queue. Set QueueName, call Start to open the queue and
 * hook the completion handler, then call ReadNext once for each message wanted, since each
 * BeginReceive yields at most one completion. Each completed receive raises MQMessageEvent with
 * the message; when EndReceive fails, the error is logged and the event is raised with null. Stop
 * and Dispose close and clear the queue, so Start must be called again before ReadNext.
 */
using System;
using System.Messaging;
using PeldeRia.Log;

namespace PeldeRia.MSMQ
{
	public class MQMonitor
	{
		public string QueueName
		{
			set {m_strQueueName = value;}
			get {return m_strQueueName;}
		}
		public MessageQueue Queue
		{
			get {return m_queue;}
		}

		public MQMonitor()
		{
			// EnableConnectionCache is a static setting, so this turns connection caching off for
			// the whole process.
			MessageQueue.EnableConnectionCache = false;
		}
		~MQMonitor()
		{
			Dispose();
		}
		public void Dispose()
		{
			if (m_queue != null)
			{
				Stop();
				m_queue = null;
			}
		}
		public void Start()
		{
			m_queue = new MessageQueue(m_strQueueName, false);
			m_queue.Formatter = new ActiveXMessageFormatter();
			m_queue.ReceiveCompleted += new ReceiveCompletedEventHandler(OnReceiveCompleted);
		}
		public void ReadNext()
		{
			m_queue.BeginReceive();
		}
		public void Stop()
		{
			try
			{
				if (m_queue != null)
					m_queue.Close();
			}
			catch(Exception ex)
			{
				throw ex;
			}
			finally
			{
				m_queue = null;
			}
		}
		private void OnReceiveCompleted(Object sender, ReceiveCompletedEventArgs e) 
		{
			try
			{
				MessageQueue queue = (MessageQueue)sender;
				Message msg = queue.EndReceive(e.AsyncResult);

				FireMessageEvent(msg);
			}
			catch(Exception ex)
			{
				Logger.LogException(ex);
				FireMessageEvent(null);
			}
		}
		private void FireMessageEvent(Message msg)
		{
			try
			{
				if (MQMessageEvent != null)
					MQMessageEvent(this, msg);
			}
			catch(Exception ex)
			{
				Logger.LogException(ex);
			}
		}

		public MQMessageEventHandler MQMessageEvent;

		protected string m_strQueueName = "";
		protected MessageQueue m_queue = null;
	}
}
