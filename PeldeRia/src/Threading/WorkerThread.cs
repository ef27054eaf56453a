/*
 * The base class for the library's background threads. Start creates fresh stop and stopped events
 * and a thread that runs OnThreadProc, then OnExitThread, then signals stopped. Stop sets the stop
 * event and waits for that signal, aborting the thread if the wait times out. Subclasses override
 * OnThreadProc and watch StopEventHandle to know when to return.
 */
using System;
using System.Threading;
using PeldeRia.Log;

namespace PeldeRia.Threading
{
	public class WorkerThread
	{
		protected Thread m_thread = null;
		protected ManualResetEvent	m_eventStop = null;
		protected ManualResetEvent m_eventStopped = null;
		private bool m_fStart = false;
		protected object m_objUserObject = null;
		public WorkerThread()
		{
		}
		~WorkerThread()
		{
			Stop ();
		}
		public WaitHandle StopEventHandle 
		{
			get {
				return m_eventStop;
			}
		}
		public bool IsRunning () {
			return m_fStart;
		}
		public object UserObject 
		{
			get 
			{
				return m_objUserObject; 
			}
			set 
			{
				m_objUserObject = value ;
			}
		}
		public virtual bool Start ()
		{
			try {
				m_eventStop = new ManualResetEvent  (false);
				m_eventStopped = new ManualResetEvent (false);
				m_thread = new Thread (new ThreadStart (ThreadProc) );
				m_fStart = true;
				m_thread.Start();
				return true;
			} catch (Exception ) {
				m_fStart = false;
				m_thread = null;
				return false;
			}
		}
		public virtual void Stop ()
		{
			Stop(5000);
		}
		public virtual void Stop (int nTimeout)
		{
			// Stop on a thread that is not running does nothing.
			if (! m_fStart)	return ;

			try {
				m_eventStop.Set();
				WaitHandle[] wait_any = new WaitHandle[1];
				wait_any[0] = m_eventStopped;
				int n = WaitHandle.WaitAny ( wait_any, nTimeout, false );
				if (n== WaitHandle.WaitTimeout) 
				{
					m_thread.Abort();
				}
				else
				{
					// The thread is done with both events, so their handles are released.
					m_eventStop.Close();
					m_eventStopped.Close();
				}
			}
			catch (Exception ) {
			}
			finally {
				m_eventStop = null;
				m_eventStopped = null;
				m_thread = null;
				m_fStart = false;
			}
		}
		protected void ThreadProc ()
		{
			try {
				OnThreadProc ();
			} catch ( Exception ) {
			} finally {
				OnExitThread();
				// Stop clears this field after a timed-out wait, so it can be null by the time the
				// thread gets here.
				if (m_eventStopped != null) 
					m_eventStopped.Set ();
			}
		}
		public virtual void OnThreadProc ()
		{
			WaitHandle[] wait_any = new WaitHandle[1];
			wait_any[0] = this.StopEventHandle;
			// The default body just waits until Stop is called.
			WaitHandle.WaitAny ( wait_any );
		}
		public virtual void OnExitThread () 
		{
		}		
	}
}
