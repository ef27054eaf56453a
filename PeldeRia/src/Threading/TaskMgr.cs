/*
 * Runs a recurring task on a TimerThread that first fires after GetInitialDelayTime ms and then
 * waits one second between ticks. On each tick, OnTimer asks CheckExecute whether a Refresh is
 * pending or the scheduled time has come. If so, it calls OnTask, whose return value becomes the
 * next scheduled time, and marks ReadyStatus after a success. A failing OnTask is logged and
 * retried after GetErrorRetryTime ms. Subclasses supply the work and schedule by overriding
 * OnTask, GetTaskName and the delay methods.
 */
using System;
using System.Threading;
using PeldeRia.Log;

namespace PeldeRia.Threading
{
	/// <summary>
	/// 定時執行的工程管理員
	/// <para>
	/// 實現類別需改寫 GetExecuteTime(), GetTaskName(), OnTask()
	/// </para>
	/// </summary>
	public class TaskMgr
	{
		public DateTime NextTime 
		{
			get 
			{
				return m_tNext;
			}
			set 
			{
				m_tNext = value;
			}
		}
		public DateTime ExpireTime 
		{
			get 
			{
				return m_tExpire;
			}
			set 
			{
				m_tExpire = value;
			}
		}
				
		#region Available overridables:
		private TimerThread m_thread = null;
		private bool m_fExecuting = false;
		private DateTime m_tNext;
		private DateTime m_tExpire;
		private int m_nRefreshCount = 0;
		private ReadyStatus m_readyStatus = new ReadyStatus ();

		public ReadyStatus ReadyStatus 
		{ 
			get 
			{
				return m_readyStatus;
			}
		}
		public TaskMgr()
		{
		}
		public virtual void Start ()
		{
			m_thread = new TimerThread ();
			m_thread.Interval = 1000;
			m_thread.FirstInterval = GetInitialDelayTime ();
			m_thread.TimerEvent += new TimerThread.TimerEventHandler (OnTimer);
			// A count of 1 makes the first tick run the task whatever the scheduled time.
			m_nRefreshCount = 1;
			m_thread.Start ();
		}

		/// <summary>
		/// 回傳往工作執行時間的 delay time 
		/// </summary>
		/// <returns>回傳往工作執行時間的 delay time </returns>
		public virtual int GetInitialDelayTime () { return 0; }	

		/// <summary>
		/// 回傳往工作執行時間的 delay time 
		/// </summary>
		/// <returns>回傳往工作執行時間的 delay time </returns>
		public virtual int GetErrorRetryTime () { return 60*1000;}	
		~TaskMgr()
		{
			Dispose();
		}
		public virtual void Dispose()
		{
			if (m_thread!=null)
			{
				try {
					m_thread.Stop ();
				} catch (Exception ex) {
					Logger.LogException  ( ex);
						throw ex;
				} finally {
					m_thread = null;
				}
			}			
		}
		/// <summary>
		/// 回傳下次【預定】執行的日期
		/// </summary>
		/// <returns>回傳下次【預定】執行的日期</returns>
		public virtual DateTime GetExecuteTime () 
		{ 
			return m_tNext; 
		}	
		/// <summary>
		/// 強迫立即執行【強制：Severity=Unrecoverable】
		/// </summary>
		public virtual void Refresh () 
		{
			++m_nRefreshCount;
		}
		/// <summary>
		/// 定時檢查執行
		/// </summary>
		public virtual bool CheckExecute ()
		{
			if (m_nRefreshCount>0) return true;
			// Before the first run m_tNext is DateTime.MinValue, so this is true at once unless
			// GetExecuteTime is overridden.
			if (DateTime.Now >= GetExecuteTime ()) return true;
			return false;
		}

		/// <summary>
		/// 回傳 TASK 的名稱
		/// </summary>
		/// <returns>回傳 TASK 的名稱</returns>
		public virtual string GetTaskName () { return "";}
		#endregion

		#region Implement overridables ( don't get if you are the implementation )
		public virtual DateTime OnTask ()
		{ 
			return DateTime.Now.AddMinutes(1);
		}
		#endregion
		// 包成 Thread for Timer event thread
		public virtual void OnTimer (object objSender) 
		{
			// A tick that comes while a run is still in progress does nothing.
			if (m_fExecuting) return;
			if ( ! CheckExecute() )
				return ;
			string str = GetTaskName();
			try {
				m_fExecuting = true;
				if (str!="")
					Logger.LogInfo ("TASK START:[{0}]", str);
				m_tNext = OnTask ();
				m_readyStatus.Ready = true;
				if (str!="")
					Logger.LogInfo ("TASK  END :[{0}]", str);
			} catch (Exception ex) {
				Logger.LogFatalException (ex);
				if (str!="")
					Logger.LogInfo ("TASK ERROR :[{0}]", str);
				// With the default 60000 ms, a run that throws is tried again about a minute
				// later.
				m_tNext = DateTime.Now.AddMilliseconds ( GetErrorRetryTime() );
			} finally {
				m_fExecuting = false;
				// Refresh calls made during the run are cleared as well, so they do not cause a
				// second run.
				m_nRefreshCount = 0;
			}
		}
	}
}
