// Stand-in for System.Messaging's Message and its enums (MSMQ cannot be had here): only the
// members that PeldeRia calls.
using System.Threading;

namespace System.Messaging
{
	public class Message
	{
		public ActiveXMessageFormatter Formatter;
		public bool UseJournalQueue;
		public string Label = "";
		public object Body;
		public MessageQueue AdministrationQueue;
		public TimeSpan TimeToBeReceived = TimeSpan.MaxValue;
		public TimeSpan TimeToReachQueue = TimeSpan.MaxValue;
		public AcknowledgeTypes AcknowledgeType;

		// Drops the message from its queue once TimeToBeReceived has passed.
		internal Timer m_expiry;
	}

	/// <summary>
	/// Bodies stay as the objects sent, since queues live in this process.
	/// </summary>
	public class ActiveXMessageFormatter
	{
	}

	[Flags]
	public enum AcknowledgeTypes
	{
		NotAcknowledgeReachQueue = 1,
		NegativeReceive = 2
	}

	public enum MessageQueueErrorCode
	{
		IOTimeout,
		OperationCanceled
	}

	public class MessageQueueException : Exception
	{
		public MessageQueueErrorCode MessageQueueErrorCode { get; }

		internal MessageQueueException(MessageQueueErrorCode code) : base(code.ToString())
		{
			MessageQueueErrorCode = code;
		}
	}

	public delegate void ReceiveCompletedEventHandler(object sender, ReceiveCompletedEventArgs e);

	public class ReceiveCompletedEventArgs : EventArgs
	{
		public IAsyncResult AsyncResult { get; }

		internal ReceiveCompletedEventArgs(IAsyncResult result)
		{
			AsyncResult = result;
		}
	}

	internal class ReceiveAsyncResult : IAsyncResult
	{
		internal Message m_message;
		internal MessageQueueException m_error;
		private readonly ManualResetEvent m_done = new ManualResetEvent(false);

		internal void Complete()
		{
			m_done.Set();
		}
		public object AsyncState => null;
		public WaitHandle AsyncWaitHandle => m_done;
		public bool CompletedSynchronously => false;
		public bool IsCompleted => m_done.WaitOne(0);
	}
}
