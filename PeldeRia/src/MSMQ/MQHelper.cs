/*
 * Sends a string body to a named MSMQ queue using the ActiveX formatter with journaling turned on.
 * Every queue it opens is closed in finally, even when Send throws. The second overload can also
 * route acknowledgements to an administration queue. For a positive timeout in seconds, that
 * overload makes the message expire if it is not delivered or not received in time, and asks for
 * negative acknowledgements in those cases.
 */
using System;
using System.Messaging;

namespace PeldeRia.MSMQ
{
	public class MQHelper
	{
		public static void SendNativeMessage(string strQueue, string strLabel, string strBody)
		{
			MessageQueue queue = null;
			try
			{
				queue = new MessageQueue(strQueue);

				Message msg = new Message();
				msg.Formatter = new ActiveXMessageFormatter();
				msg.UseJournalQueue = true;
				msg.Label = strLabel;
				msg.Body = strBody;

				queue.Send(msg);
			}
			finally
			{
				if (queue != null)
					queue.Close();
			}
		}
		public static void SendNativeMessage(string strQueue, string strAckQueue, int nTimeout, string strLabel, string strBody)
		{
			MessageQueue queue = null, ackqueue = null;
			try
			{
				queue = new MessageQueue(strQueue);
				// An empty acknowledgement queue name means no administration queue is used.
				if (strAckQueue != "")
					ackqueue = new MessageQueue(strAckQueue);

				Message msg = new Message();
				msg.Formatter = new ActiveXMessageFormatter();
				msg.UseJournalQueue = true;
				msg.Label = strLabel;
				msg.Body = strBody;

				if (ackqueue != null)
					msg.AdministrationQueue = ackqueue;

				if (nTimeout > 0)
				{
					// nTimeout is in seconds, so 30 gives 00:00:30 for both limits.
					msg.TimeToBeReceived = new TimeSpan(0, 0, nTimeout);
					msg.TimeToReachQueue = new TimeSpan(0, 0, nTimeout);
					msg.AcknowledgeType = 
						AcknowledgeTypes.NegativeReceive |
						AcknowledgeTypes.NotAcknowledgeReachQueue;
				}
				queue.Send(msg);
			}
			finally
			{
				if (queue != null)
					queue.Close();
				if (ackqueue != null)
					ackqueue.Close();
			}
		}
	}
}
