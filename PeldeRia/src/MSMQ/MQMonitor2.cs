/*
 * Keeps a connection to one MSMQ queue on a background read thread and passes each received
 * message to MQMessageEvent. Start launches a ReadThread. Its loop opens the queue, tests it with
 * a zero-wait Peek and raises MQConnectEvent(true). It then receives until an error, a stop
 * request or a closed queue, and reconnects after closing. A TimerThread ticking each second reads
 * the read start time that the loop stamps under m_timerLock. When one read has lasted past the
 * alive limit, it closes the queue, which ends the receive loop and forces a reconnect. Stop
 * closes the queue and stops both threads.
 */
using System;
using System.Messaging;

using PeldeRia.Threading;
using PeldeRia.Log;

namespace PeldeRia.MSMQ
{
	public class MQMonitor2
	{
		protected string m_strQueueName = "";
		protected MessageQueue m_queue = null;

		private ReadThread m_thread = null;
		private const int AliveMultiplier = 5;
		/// <summary>
		/// Receive wait in milliseconds. Each time a connection is made, m_nAliveTimeout is
		/// recomputed as AliveMultiplier times this value, so the default 5000 gives 25000.
		/// </summary>
		protected int m_nTimeout = 5*1000;
		protected int m_nAliveTimeout = 15*1000;
		public string QueueName {
			get { return m_strQueueName; }
		}
		public int Timeout {
			get { return m_nTimeout;				}
			// Values of zero or less are ignored. A new value takes effect at the next reconnect,
			// because the read loop copies it when it connects.
			set {
				System.Diagnostics.Debug.Assert(value>0);
				if (value > 0)
					m_nTimeout = value;
			}
		}

		public MQConnectEventHandler MQConnectEvent;
		public MQMessageEventHandler MQMessageEvent;
		public MQExceptionEventHandler MQExceptionEvent;
		public MQMonitor2()
		{
			// EnableConnectionCache is static, so this turns the cache off for every MessageQueue
			// in the process.
			MessageQueue.EnableConnectionCache = false;
		}
		~MQMonitor2() 
		{
			Dispose();
		}
		public void Dispose()
		{
			Stop();
		}
		public void Start(string strQueueName)
		{
			// Only the empty string is refused here; other bad paths show up as OnException calls
			// from the read loop's retries.
			if (strQueueName=="")
				throw new Exception("Invalid QueueName");

			m_strQueueName = strQueueName;
			
			m_thread = new ReadThread (this);
			if (! m_thread.Start () )
				throw new Exception ("Cannot start read thread");

			m_timerThread = new TimerThread();
			m_timerThread.Interval = 1000;
			m_timerThread.TimerEvent += new TimerThread.TimerEventHandler (OnTimer);
			if (! m_timerThread.Start () )
				throw new Exception ("Cannot start timer thread");
		}
		public void Stop()
		{
			CloseQueue ();
			// Each thread is stopped in its own try block, so a failure stopping the timer still
			// lets the read thread be stopped.
			try {
				if (m_timerThread!=null)
					m_timerThread.Stop ();
			} catch (Exception ex) {
				Logger.LogException ( ex );
			} finally {
				m_timerThread = null;
			}

			try {
				if (m_thread!=null)
					m_thread.Stop ();
			} catch (Exception ex) {
				Logger.LogException ( ex );
			} finally {
				m_thread = null;
			}

			m_strQueueName = "";
		}
		internal void OnReadThreadProc() 
		{
			// CheckExit with TimeSpan.Zero only polls the stop event, so a stop is noticed before
			// each reconnect and before each Receive.
			while (! CheckExit (TimeSpan.Zero) ) {
				// Cached connection data is dropped before every reconnect attempt.
				MessageQueue.ClearConnectionCache();
				if (! OpenQueue() )
				{
					System.Threading.Thread.Sleep (1000);
					continue;
				}
				try { 
					// A zero-wait Peek tests the connection. IOTimeout only means the queue is
					// empty but reachable; any other error is reported and the open is retried a
					// second later.
					m_queue.Peek (TimeSpan.Zero);
				}
				catch (Exception ex) {
					if (! IsTimeout (ex) ) 
					{ 
						OnException (ex);
						System.Threading.Thread.Sleep (1000);
						continue;
					}
				}
				OnConnect(true);
			
				System.TimeSpan ts = new System.TimeSpan (0, 0, 0, 0, m_nTimeout ) ;
				m_nAliveTimeout = AliveMultiplier * m_nTimeout;
				while (! CheckExit (TimeSpan.Zero) && m_queue!=null)
				{
					// The stamp is set before Receive and cleared in the finally after OnMessage,
					// so time spent in the message handler also counts toward the alive limit.
					SetStartReadTime();
					try {
						Message msg = m_queue.Receive (ts);
						OnMessage (msg);
					}
					catch (Exception ex) 
					{
						// A receive timeout only means no message arrived within m_nTimeout; the
						// finally clears the stamp and the loop waits again.
						if (IsTimeout (ex) )
						{
							continue;
						}
						ClearStartReadTime();
						OnException (ex);
						System.Threading.Thread.Sleep (1000);
						// Any other error leaves the receive loop to close the queue, raise
						// MQConnectEvent(false) and reconnect.
						break;
					}
					finally
					{
						ClearStartReadTime();
					}
				}
				CloseQueue ();
				OnConnect(false);
			}
		}
		/// <summary>
		/// True only for a MessageQueueException whose code is IOTimeout.
		/// </summary>
		private bool IsTimeout (Exception ex) 
		{
			return ( ex is System.Messaging.MessageQueueException && 
				(((System.Messaging.MessageQueueException)ex).MessageQueueErrorCode==System.Messaging.MessageQueueErrorCode.IOTimeout));
		}
		/// <summary>
		/// Runs on the read thread as it ends, so a queue the loop left open is released.
		/// </summary>
		internal void OnReadThreadExit () 
		{
			CloseQueue ();
		}
		private bool OpenQueue ()
		{
			try {
				// The false argument opens the queue without exclusive receive access. On failure
				// the exception is reported and the caller sleeps and retries.
				m_queue = new MessageQueue ( m_strQueueName, false);
				m_queue.Formatter = new System.Messaging.ActiveXMessageFormatter ();
				return true;
			} catch ( Exception ex) {
				OnException ( ex);
				return false;
			}
		}
		private void CloseQueue ()
		{
			// The read thread, the timer thread and Stop may close it at once.
			lock (m_timerLock) {
				if (m_queue != null) {
					try {
						m_queue.Close ();
					} finally {
						m_queue  = null;
					}
				}
			}
		}
		private bool CheckExit (TimeSpan ts)
		{
			try { 
				// Waits up to ts on the read thread's stop event. An error while waiting is logged
				// and treated as no stop.
				return m_thread.StopEventHandle.WaitOne (ts, false);
			} catch (Exception ex) {
				Logger.LogException ( ex );
				return false;
			}
		}
		private void OnException (Exception ex) 
		{
			Logger.LogException (ex);
			// Each raise helper logs and swallows exceptions from the handler, so a failing
			// subscriber cannot end the read loop.
			if (MQExceptionEvent!=null)
			{
				try {
					MQExceptionEvent(this, ex);
				} catch (Exception exc) {
					Logger.LogException (exc);
				}
			}
		}
		private void OnMessage (Message msg)
		{
			if (MQMessageEvent!=null)
			{
				try {
					MQMessageEvent(this, msg);
				} catch (Exception exc) {
					Logger.LogException (exc);
				}
			}
		}
		private void OnConnect (bool fConnected) 
		{
			// Connected follows the last value passed here: true after a successful open and Peek,
			// false after the receive loop ends.
			m_fConnected = fConnected;
			if (MQConnectEvent!=null)
			{
				try {
					MQConnectEvent(this, fConnected);
				} catch (Exception exc) {
					Logger.LogException (exc);
				}
			}
		}
		public MessageQueue Queue 
		{ 
			get 
			{
				// Null while disconnected and between reconnects.
				return m_queue;
			}
		}

		#region Timer Thread For Timeout Handling
		private TimerThread m_timerThread = null;
		/// <summary>
		/// DateTime.MinValue means no read is in progress.
		/// </summary>
		protected DateTime m_tStartRead = DateTime.MinValue;
		protected object m_timerLock = new object ();
		private void SetStartReadTime () 
		{
			lock (m_timerLock) {
				m_tStartRead = DateTime.Now;
			} 
		}
		private void ClearStartReadTime () 
		{
			lock (m_timerLock) {
				m_tStartRead = DateTime.MinValue;
			}
		}
		private bool CheckPendingRead (int nTimeout) 
		{
			lock (m_timerLock) {
				if (m_tStartRead != DateTime.MinValue) 
				{
					// For example, a read stamped 26 seconds ago gives 26000 ms, which reaches an
					// nTimeout of 25000 and returns true.
					TimeSpan ts = DateTime.Now - m_tStartRead;
					if (ts.TotalMilliseconds >= nTimeout)
						return true;
				}
				return false;
			}
		}
		private void OnTimer (object objSender) 
		{
			// Runs on the timer thread once a second.
			if ( CheckPendingRead (m_nAliveTimeout) ) 
			{
					Logger.LogError ("OnTimer detects staled read. Will close queue.");
					CloseQueue ();
			}
		}
		#endregion

		protected bool m_fConnected = false;
		public bool Connected
		{
			get 
			{
				return m_fConnected;
			}
		}
	}
}
