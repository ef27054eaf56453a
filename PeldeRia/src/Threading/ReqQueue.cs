/*
 * A FIFO of requests for ReqThread, guarded by m_lock, with an auto-reset event that is signalled
 * on each add.
 */
using System;
using System.Collections;
using System.Threading;

namespace PeldeRia.Threading
{
	public class ReqQueue
	{
		private object				m_lock = new object();
		public int Count
		{
			get 
			{
				lock (m_lock) 
				{
					return m_queue.Count;
				}
			}
		}
		private Queue				m_queue = new Queue ();
		private AutoResetEvent		m_event = new AutoResetEvent(false);
		public bool AddRequest ( object objReq ) 
		{
			try {
				lock (m_lock) {
					m_queue.Enqueue ( objReq );
					m_event.Set();
					return true;
				}
			} catch (Exception ) {
				return false;
			}
		}
		public bool RemoveRequest ( ref object objReq )
		{
			try {
				lock (m_lock) {
					if (m_queue.Count > 0)
					{
						objReq = m_queue.Dequeue();
						return true;
					}
				}
			} catch (Exception ) {
			}
			return false;
		}
		public void Clear () 
		{
			try {
				lock (m_lock) {
					m_queue.Clear ();
				}
			} catch (Exception ) {
			}
		}
		/// <summary>
		/// Several adds to an AutoResetEvent release only one wait. The consumer therefore takes
		/// one item per wake and calls this to re-arm the event while items remain.
		/// </summary>
		public void PumpRequest () 
		{
			if (Count>0) m_event.Set();
		}
		public System.Threading.WaitHandle Event 
		{
			get 
			{
				return m_event; 
			}
		}
	}
}
