/*
 * A worker thread that raises TimerEvent on its own thread, first after FirstInterval ms and then
 * every Interval ms until stopped.
 */
using PeldeRia.Log;
using System;
using System.Threading;

namespace PeldeRia.Threading
{
	public class TimerThread : WorkerThread
	{
		private int m_nInterval = 1000;
		private int m_nFirstInterval = -1;
		public int Interval
		{
			get { return m_nInterval; }
			set 
			{
				if (value>0) m_nInterval = value;
			}
		}
		public int FirstInterval
		{
			get
			{
				// An unset FirstInterval falls back to Interval; a value of 0 makes the first tick
				// fire at once.
				if (m_nFirstInterval<0) return m_nInterval;
				return m_nFirstInterval;
			}
			set
			{
				if (value>=0)
					m_nFirstInterval = value;
			}
		}
		public delegate void TimerEventHandler (object objSender);

		public event TimerEventHandler TimerEvent;
		public TimerThread ()
		{
		}

		public override void OnThreadProc()
		{
			WaitHandle[] wait_any = new WaitHandle[1];
			wait_any[0] = this.StopEventHandle;
			int i = 0;
			int nTimeout =0;
			while (true)
			{
				if(i==0)
					nTimeout = FirstInterval;
				else
					nTimeout = m_nInterval;
				// The wait starts only after the handler returns, so ticks are spaced by Interval
				// plus the handler's run time.
				int n = WaitHandle.WaitAny ( wait_any, nTimeout, false );
				if (n == WaitHandle.WaitTimeout) 
				{
					OnTimer();
				}  
				else if (n == 0) 
				{
					break;
				}
				i++;
			}		
		}
		private void OnTimer()
		{
			try 
			{
				if(TimerEvent != null) 
					TimerEvent(this);
			} 
			catch (Exception) 
			{
			}
		}
	}
}
