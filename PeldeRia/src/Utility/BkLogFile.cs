/*
 * Buffers log lines in memory and writes them out on a System.Threading.Timer every m_nFlushFreq
 * seconds, and again on Stop. Lines are grouped by the day they were added. Each flush swaps the
 * buffer out under m_lock and then writes each group outside the lock. The target file name has
 * ${DATE} replaced by the yyyyMMdd form of the group's day, or of today when m_fDaily is false.
 */
using System;
using System.Collections;
using PeldeRia.Threading;

namespace PeldeRia.Utility
{
	public class BkLogFile
	{
		protected string m_strFileName="";
		/// <summary>
		/// Flush period in seconds; a value of 0 or less becomes 1 when the timer starts.
		/// </summary>
		protected int m_nFlushFreq = 60;
		protected bool m_fDaily = true;
		protected System.Threading.Timer m_timer = null;
		class LogData 
		{
			public DateTime Date;
			public ArrayList Logs = new ArrayList ();
		}
		protected ArrayList m_arrLD = new ArrayList ();
		public BkLogFile (string strFileName) {
			m_strFileName = strFileName;
			Start ();
		}
		public BkLogFile (string strFileName, int nFlushFreq) {
			m_strFileName = strFileName;
			m_nFlushFreq = nFlushFreq;
			Start ();
		}
		public BkLogFile (string strFileName, int nFlushFreq, bool fDaily) {
			m_strFileName = strFileName;
			m_nFlushFreq = nFlushFreq;
			m_fDaily =fDaily;
			Start ();
		}
		~BkLogFile () {
			Dispose ();
		}
		public void Dispose () 
		{
			Stop ();
		}
		public void Write (string strFormat, params object[] arg) {
			// Formatting happens on the caller's thread, so a bad format string throws to the
			// caller.
			string sMsg = string.Format ( strFormat, arg);
			AddLog (sMsg);
		}
		public void WriteWithTime (string strFormat, params object[] arg) {
			string sMsg = string.Format ( strFormat, arg);
			DateTime now = DateTime.Now;
			// Prefixes the local time as HH:mm:ss followed by a space.
			string sTime = now.ToString ("HH:mm:ss");
			AddLog (sTime + " " + sMsg);
		}

		private void Start () 
		{
			if (m_nFlushFreq <= 0) 
				m_nFlushFreq = 1;
			m_timer = new System.Threading.Timer (new System.Threading.TimerCallback (OnTimer), this, m_nFlushFreq*1000, m_nFlushFreq*1000);
		}
		private void Stop ()
		{
			lock (m_lock) {
				try {
					if (m_timer != null)
						m_timer.Dispose ();
				} catch {
				}
				finally {
					m_timer =null;
				}
			}
			Flush ();
		}
		protected object m_lock = new object ();
		private void Flush () 
		{
			ArrayList arr = null;
			lock (m_lock) {
				if (m_arrLD.Count == 0) return ;
			
				// 換一個 arrLD
				arr = m_arrLD;
				m_arrLD = new ArrayList ();
			}
			if (arr == null) return ;
			foreach( LogData ld in arr) {
				if (ld.Logs.Count == 0) continue;
				DateTime dt;
				if (m_fDaily) dt = ld.Date;
				else dt = DateTime.Today;
				string strFile = m_strFileName.Replace ("${DATE}", dt.ToString ("yyyyMMdd") );
				try {
					// A failed write is logged, and that group's lines are not kept, because the
					// buffer was already swapped out.
					Log.WriteMulti ( strFile, (string[])ld.Logs.ToArray ( typeof(string)) );
				} catch (Exception ex) {
					PeldeRia.Log.Logger.LogException ( ex);
				}
			}
		}
		private void AddLog (string strText) 
		{
			lock (m_lock) {
				// With m_fDaily, a new group starts when the day changes, so lines written on
				// either side of midnight go to two files; without it, all lines stay in one
				// group.
				if (m_arrLD.Count == 0) 
					CreateNewLogData ();
				else if (m_fDaily) 
					if (DateTime.Today.Date != ((LogData)m_arrLD[m_arrLD.Count - 1]).Date.Date) 
					CreateNewLogData ();

				LogData ld = (LogData) m_arrLD[ m_arrLD.Count -1 ];
				ld.Logs.Add (strText);
			}
		}
		private void CreateNewLogData () 
		{
			LogData ldnew = new LogData ();
			ldnew.Date = DateTime.Today;
			m_arrLD.Add (ldnew);
		}
		private void OnTimer (object objSender) 
		{
			// The timer is paused during the flush so that callbacks do not overlap; once Stop has
			// cleared m_timer, the callback leaves the timer alone.
			lock (m_lock) {
				if (m_timer == null) return ;
				m_timer.Change(System.Threading.Timeout.Infinite, m_nFlushFreq*1000);
			}
			Flush ();
			lock (m_lock) {
				if (m_timer != null)
					m_timer.Change(m_nFlushFreq*1000, m_nFlushFreq*1000);
			}
		}
	}
}
