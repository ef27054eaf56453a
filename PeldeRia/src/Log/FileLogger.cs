/*
 * Writes log entries to a file in one of two ways. Instances use a BkLogFile that Init creates
 * from the Path and Flush settings. The static helpers call Utility.Log.WriteWithTime directly,
 * replacing ${DATE} in the file name with today's yyyyMMdd, so app_${DATE}.log gives one file per
 * calendar day; they serialize their writes on a shared lock. Entries without an exception get a
 * padded level tag, and entries with an exception use the exception report alone. After Fini
 * disposes the BkLogFile, the instance Report writes nothing.
 */
using System;
using System.Collections.Specialized;
using PeldeRia.Utility;

namespace PeldeRia.Log
{
	public class FileLogger : ILogSink, ILogSink2
	{
		public FileLogger()
		{
		}
		/// <summary>
		/// Writes to strFileName through BkLogFile, as Init does with that Path.
		/// </summary>
		public FileLogger(string strFileName)
		{
			NameValueCollection setting = new NameValueCollection();
			setting["Path"] = strFileName;
			Init(setting);
		}
		public void Log(LogLevel level, string strMessage, Exception exception = null)
		{
			LogEntry entry = new LogEntry();
			entry.Level = (int)level;
			entry.Message = strMessage;
			entry.Except = exception;
			// A null setting is acceptable here, because the instance Report ignores it and writes
			// through m_bkLogFile.
			Report(entry, (NameValueCollection)null);
		}
		public void Dispose()
		{
			Fini();
		}
		static object s_lock = new Object();
		public static void Report(LogEntry entry, string strFileName)
		{
			strFileName = strFileName.Replace("${DATE}", DateTime.Today.ToString("yyyyMMdd"));
			lock (s_lock)
			{
				Utility.Log.WriteWithTime(strFileName, false, Format(entry));
			}
		}
		public static void Log(string strMsg, string strFileName)
		{
			strFileName = strFileName.Replace("${DATE}", DateTime.Today.ToString("yyyyMMdd"));
			lock (s_lock)
			{
				Utility.Log.WriteWithTime(strFileName, false, strMsg);
			}
		}

		private static string Format(LogEntry entry)
		{
			if (entry.Except == null)
				return string.Format("[{0}] {1}", FormatLevel(entry.Level), entry.ToString());
			else
				return entry.ToString();
		}
		private static string FormatLevel(int Level)
		{
			switch(Level)
			{
				case LogEntry.LEVEL_INFO: return "INFO ";
				case LogEntry.LEVEL_ERROR: return "ERR  ";
				case LogEntry.LEVEL_FATAL: return "FATAL";
				default: return "*****";
			}
		}

		#region ILogSink Members

		public void Report(LogEntry entry, NameValueCollection setting)
		{
			try
			{
				if (m_bkLogFile != null)
					m_bkLogFile.WriteWithTime(Format(entry));
			}
			catch
			{
				// ignore logging exception
			}
		}
		#endregion

		#region ILogSink2 Members

		public void Init(NameValueCollection setting)
		{
			// setting must be non-null here, unlike in EventLogger.Init; a missing or empty Path
			// leaves m_bkLogFile null, which makes Report a no-op.
			m_strFileName = setting["Path"];
			if (m_strFileName == null || m_strFileName == "")
			{
				m_strFileName = "";
			}
			else
			{
				int nFlush = 0;
				// A missing Flush means 10, while an unparsable value leaves 0; either number goes
				// to BkLogFile unchanged.
				string strFlush = setting["Flush"];
				if (strFlush != null && strFlush != "")
				{
					try{nFlush = Int32.Parse(strFlush);}
					catch{}
				}
				else
					nFlush = 10;
				m_bkLogFile = new BkLogFile(m_strFileName, nFlush);
			}
		}

		public void Fini()
		{
			if (m_bkLogFile != null)
			{
				try
				{
					m_bkLogFile.Dispose();
				}
				catch
				{
				}
				finally
				{
					m_bkLogFile = null;
				}
			}
		}

		#endregion

		protected string m_strFileName = "";
		protected BkLogFile m_bkLogFile = null;
	}
}
