/*
 * Connects WorkerThread to MQMonitor2: the worker thread runs the monitor's read loop and closes
 * its queue when the loop ends.
 */
using PeldeRia.Threading;

namespace PeldeRia.MSMQ
{
	internal class ReadThread : WorkerThread
	{
		private MQMonitor2	m_owner = null;
		public ReadThread(MQMonitor2 owner)
		{
			m_owner = owner;
		}
		public override void OnThreadProc()
		{
			m_owner.OnReadThreadProc();
		}
		public override void OnExitThread()
		{
			m_owner.OnReadThreadExit();
		}
	}
}
