// Stand-in for System.Messaging's MessageQueue (MSMQ cannot be had here): queues are kept in this
// process, named by their path with case ignored.
using System.Collections.Generic;
using System.Threading;

namespace System.Messaging
{
	public class MessageQueue
	{
		private static readonly Dictionary<string, List<Message>> s_queues =
			new Dictionary<string, List<Message>>(StringComparer.OrdinalIgnoreCase);

		private readonly List<Message> m_store;
		// Counts Close calls, so a wait that began before a Close ends with an exception.
		private int m_nCloses;

		public static bool EnableConnectionCache { get; set; }

		/// <summary>
		/// There are no connections to cache in this process, so this does nothing.
		/// </summary>
		public static void ClearConnectionCache()
		{
		}

		public ActiveXMessageFormatter Formatter { get; set; }

		public event ReceiveCompletedEventHandler ReceiveCompleted;

		public MessageQueue(string path) : this(path, false)
		{
		}
		public MessageQueue(string path, bool sharedModeDenyReceive)
		{
			lock (s_queues)
			{
				if (!s_queues.TryGetValue(path, out m_store))
					s_queues[path] = m_store = new List<Message>();
			}
		}

		public void Send(Message msg)
		{
			lock (m_store)
			{
				m_store.Add(msg);
				if (msg.TimeToBeReceived != TimeSpan.MaxValue)
				{
					List<Message> store = m_store;
					msg.m_expiry = new Timer(state => Expire(store, msg), null, msg.TimeToBeReceived, Timeout.InfiniteTimeSpan);
				}
				Monitor.PulseAll(m_store);
			}
		}

		/// <summary>
		/// A message not received in time is dropped; where it asks for NegativeReceive and has an
		/// AdministrationQueue, a message with its Label goes there.
		/// </summary>
		private static void Expire(List<Message> store, Message msg)
		{
			lock (store)
			{
				if (!store.Remove(msg))
					return;
			}
			if ((msg.AcknowledgeType & AcknowledgeTypes.NegativeReceive) != 0 && msg.AdministrationQueue != null)
			{
				Message ack = new Message();
				ack.Label = msg.Label;
				msg.AdministrationQueue.Send(ack);
			}
		}

		public void Close()
		{
			lock (m_store)
			{
				m_nCloses++;
				Monitor.PulseAll(m_store);
			}
		}

		public Message Peek(TimeSpan timeout)
		{
			return Take(timeout, false, CloseCount());
		}
		public Message Receive(TimeSpan timeout)
		{
			return Take(timeout, true, CloseCount());
		}

		public IAsyncResult BeginReceive()
		{
			ReceiveAsyncResult result = new ReceiveAsyncResult();
			int nCloses = CloseCount();
			Thread thread = new Thread(() =>
			{
				try
				{
					result.m_message = Take(TimeSpan.MaxValue, true, nCloses);
				}
				catch (MessageQueueException ex)
				{
					result.m_error = ex;
				}
				result.Complete();
				ReceiveCompleted?.Invoke(this, new ReceiveCompletedEventArgs(result));
			});
			thread.IsBackground = true;
			thread.Start();
			return result;
		}
		public Message EndReceive(IAsyncResult asyncResult)
		{
			ReceiveAsyncResult result = (ReceiveAsyncResult)asyncResult;
			if (result.m_error != null)
				throw result.m_error;
			return result.m_message;
		}

		private int CloseCount()
		{
			lock (m_store)
			{
				return m_nCloses;
			}
		}

		/// <summary>
		/// Waits for the oldest message; TimeSpan.MaxValue waits without end.
		/// </summary>
		private Message Take(TimeSpan timeout, bool fRemove, int nCloses)
		{
			DateTime tEnd = timeout == TimeSpan.MaxValue ? DateTime.MaxValue : DateTime.Now + timeout;
			lock (m_store)
			{
				while (m_store.Count == 0)
				{
					if (m_nCloses != nCloses)
						throw new MessageQueueException(MessageQueueErrorCode.OperationCanceled);
					if (tEnd == DateTime.MaxValue)
					{
						Monitor.Wait(m_store);
						continue;
					}
					TimeSpan left = tEnd - DateTime.Now;
					if (left <= TimeSpan.Zero)
						throw new MessageQueueException(MessageQueueErrorCode.IOTimeout);
					Monitor.Wait(m_store, left);
				}
				Message msg = m_store[0];
				if (fRemove)
					m_store.RemoveAt(0);
				return msg;
			}
		}
	}
}
