/*
 * A worker thread that handles queued requests one at a time, in arrival order, by raising
 * RequestEvent for each. It raises TimeoutEvent after a second with no activity, and StartEvent
 * and StopEvent around the loop, all on the worker thread.
 */
using System;
using System.Threading;

namespace PeldeRia.Threading
{
	public class ReqThread : WorkerThread
	{
		private ReqQueue m_queue = null;
		public delegate void StartEventHandler ( object sender);
		public delegate void RequestEventHandler ( object sender, object objReq);
		public delegate void TimeoutEventHandler ( object sender);
		public delegate void StopEventHandler ( object sender);
		public event StartEventHandler		StartEvent;
	        public event RequestEventHandler	RequestEvent;
        	public event TimeoutEventHandler	TimeoutEvent;
	        public event StopEventHandler		StopEvent;
		public ReqThread()
		{
		}
		public void AddRequest ( object objReq )
		{
			// Start must run first, because the queue is created there and dropped again by Stop.
			m_queue.AddRequest ( objReq );
		}
		public override bool Start()
		{
			try {
				m_queue = new ReqQueue();
			} catch (Exception ) {
				return false;
			}
			return base.Start ();
		}
		public override void Stop (int nTimeout) 
		{
			base.Stop (nTimeout);
			m_queue = null;
			
		}

		public override void OnThreadProc()
		{
			this.OnStart();

			WaitHandle[] wait_any = new WaitHandle[2];
			wait_any[0] = this.StopEventHandle;
			wait_any[1] = m_queue.Event;
			bool fExit = false;
			while (! fExit)
			{
				// When both handles are signalled, WaitAny returns the lower index, so a stop wins
				// over pending requests and leaves them in the queue.
				int nHandle = WaitHandle.WaitAny ( wait_any, 1000, false );  // one second will time out
				switch (nHandle)
				{
				case WaitHandle.WaitTimeout :
					// Fires only when a full second passes with no request and no stop, so a
					// steady stream of requests produces no timeouts.
					OnTimeout();
					continue;
				case 0 :
					fExit = true;
					break;
				case 1: 
					object objReq = null;
					if (m_queue.RemoveRequest( ref objReq) )
						OnRequest (objReq);
					// Re-signals the queue event if more requests remain, so the next wait picks
					// up the next request without a new add.
					m_queue.PumpRequest();
					break;
				}
			}
			OnStop();
		}
		private void OnStart()
		{
			try {
				if(StartEvent != null) StartEvent(this);
			} catch (Exception ) {
			}
		}
		private void OnStop()
		{
			try {
				if(StopEvent != null) StopEvent(this);
			} catch (Exception ) {
			}
		}
		private void OnRequest(object objReq)
		{
			// Exceptions from each handler are swallowed so that the loop keeps running.
			try {
				if(RequestEvent != null) RequestEvent(this, objReq);
			} catch (Exception ) {
			}
		}
		private void OnTimeout()
		{
			try {
				if(TimeoutEvent != null) TimeoutEvent(this);
			} catch (Exception ) {
			}
		}
	}
}
