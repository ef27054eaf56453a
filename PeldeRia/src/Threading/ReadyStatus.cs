/*
 * A one-way latch: the first assignment to Ready, whatever its value, sets it true and releases
 * waiters; after that, Wait returns true at once.
 */
using System.Threading;

namespace PeldeRia.Threading
{
	public class ReadyStatus
	{
		private ManualResetEvent m_event = new ManualResetEvent(false);
		private bool m_fReady;
		public bool Ready {
			get {
				return m_fReady;
			}
			set {
				if (! m_fReady ) {
					m_fReady = true;
					m_event.Set();
				}
			}
		}
		public bool Wait (int nMilliSecond )
		{
			if (m_fReady) return true;
			return (m_event.WaitOne (nMilliSecond, false));
		}
	}
}
