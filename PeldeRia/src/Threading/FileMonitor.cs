/*
 * Follows a growing text file on a worker thread and raises ReadEvent for each complete new line,
 * passing the file's last write time and the running line number. Start(dFile, nLineCount) resumes
 * after nLineCount lines. When dFile is given, it waits for a file last written on or after
 * dFile's date. DoThreadProc first reads past the lines already reported to find their byte
 * offset. It then reopens the file at that offset every WAITREAD ms and reports up to BATCHSIZE
 * lines per pass. m_nLineCount follows the reported count, so the retry in OnThreadProc resumes
 * where reporting stopped.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace PeldeRia.Threading
{
	public class FileMonitor : WorkerThread
	{
		/// <summary>
		/// Milliseconds between checks for the file, and before retrying after an error.
		/// </summary>
		private int _WAITOPEN = 1000;
		/// <summary>
		/// Milliseconds between polls for new lines.
		/// </summary>
		private int _WAITREAD = 50;
		/// <summary>
		/// Most lines reported in one poll before the file is closed and the stop event is checked.
		/// </summary>
		private int _BATCHSIZE = 20;
		public int WAITOPEN
		{
			get {
				return _WAITOPEN;
			}
			set {
				if (value>=0)
					_WAITOPEN = value;
			}
		}
		public int WAITREAD {
			get {
				return _WAITREAD;
			}
			set {
				if (value>=0)
					_WAITREAD = value;
			}
		}
		public int BATCHSIZE {
			get {
				return _BATCHSIZE;
			}
			set {
				if (value>0)
					_BATCHSIZE = value;
			}
		}

		public delegate void ReadEventHandler (object objSender, System.DateTime dFile, int nCount, string sLine );

		private string				m_sFileName;
		private DateTime		m_dFileDate;
		private int					m_nLineCount;

		public FileMonitor ( string sFileName )
		{
			m_sFileName = sFileName;
		}
		~FileMonitor()
		{
			Dispose();
		}
		public void Dispose()
		{
			Stop();
		}
		public override bool Start ()
		{
			return Start ( DateTime.MinValue, 0 );
		}
		public bool Start ( DateTime dFile, int nLineCount)
		{
			// Stopping first lets Start be called on a running monitor to restart it from a new
			// position.
			Stop();
			m_dFileDate = dFile;
			m_nLineCount = nLineCount;
			return base.Start ();
		}
		public override void OnThreadProc ()
		{
			bool fExit = false;
			// Any failure, such as a file that is missing, locked or shrank, restarts the read from
			// the top after WAITOPEN ms, skipping the lines already reported; Stop ends the wait.
			while (!fExit)	// thread 不會立即結束
			{
				try {
					fExit = DoThreadProc();
				}
				catch (Exception ) {
					fExit = CheckExit ( _WAITOPEN);
				}
			}
		}
		private bool DoThreadProc()
		{
			int n = 0;
			long	lOffset = 0;
			
			StreamReader sr = null;
			string sLine;
			DateTime dFile;
			try {
				// 開啟 MOD 初始影響檔案
				while (true) {
					if ( IsFileExists ( m_sFileName, m_dFileDate ) )
						break;	// 成功
					if (CheckExit ( _WAITOPEN) )
						return true;
				}
				n = 0;
				lOffset = 0;
				sr = OpenFile (m_sFileName, lOffset);
				dFile = File.GetLastWriteTime (m_sFileName);
				// Reads the already reported lines only to learn their byte length; they are not
				// reported again.
				for (int i=0; i<m_nLineCount; i++) {
					if ( sr.Peek() < 0 ) {
						// A file with fewer lines than expected is treated as new: the count drops
						// to 0, so the retry starts from the first line.
						m_nLineCount = 0;
						throw new Exception ("FileMonitor::DoThreadProc() Insufficient line count");
					}
					sLine = sr.ReadLine();
					++n;
					lOffset += GetByteCount (sr, sLine);
				}
				CloseFile (sr);
				sr = null;
				while (true) {
					// The file is reopened on each poll, so its current length is seen and it is
					// not held open between polls.
					sr = OpenFile (m_sFileName, lOffset);
					long lLength = sr.BaseStream.Length;
					for (int i=0; i<_BATCHSIZE; i++) {
						if (sr.Peek() < 0 )
							break;
						sLine = sr.ReadLine();
						int nBytes = GetByteCount (sr, sLine);
						// A last line whose CRLF is not written yet is read again on the next pass.
						if (lOffset + nBytes > lLength)
							break;
						++n;
						lOffset += nBytes;
						m_nLineCount = n;
						SendNotify (dFile, n, sLine);
					}
					CloseFile (sr);
					sr = null;
					if (CheckExit ( _WAITREAD) )
						return true;
				}
			}
			catch (Exception ex) {
				throw ex;
			}
			finally {
				CloseFile ( sr );
			}
		}
		private StreamReader OpenFile (string sFileName, long lOffset) 
		{
			FileStream fs = null;
			StreamReader sr = null;
			try {
				// 準備，開啟監視之 MOD 檔案
				fs = new FileStream ( sFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				// A file now shorter than the offset makes this throw, and the retry then reads
				// the file again from the top.
				if (fs.Length < lOffset) {
					fs.Close();
					throw new Exception ("FileMonitor.OpenFile(): lOffset > file length");
				}
				sr = new StreamReader ( fs, Encoding.GetEncoding(950));
				// The seek runs before the reader has read anything, so no bytes from before the
				// offset are buffered.
				fs.Seek ( lOffset, SeekOrigin.Begin);
				return sr;
			} catch (Exception ex) {
				if ( sr != null)
					sr.Close();
				sr = null;
				throw ex;
			}
		}
		private void CloseFile ( StreamReader sr ) 
		{
			try {
				if ( sr !=  null )
					sr.Close();
				sr = null;
			} catch (Exception ) {
			}
		}
		private bool IsFileExists ( string sFileName, DateTime dFileDate) 
		{
			try {
				FileInfo fi = new FileInfo (sFileName);
				if (! fi.Exists ) return false;
				if ( dFileDate!=DateTime.MinValue )
					return (fi.LastWriteTime.Date >= dFileDate.Date);
				return  true;
			} catch (Exception ) {
				return false;
			}
		}

		/// <summary>
		/// Returns true when the stop event is set within nMilliSecond. It also returns true when
		/// the wait itself fails, so an error here ends the thread.
		/// </summary>
		private bool CheckExit ( int nMilliSecond ) 
		{
			try { 
				WaitHandle[] w = new WaitHandle[1];
				w[0] = StopEventHandle;
				int n = WaitHandle.WaitAny ( w, nMilliSecond, false);
				if (n==WaitHandle.WaitTimeout)
					return false;
				return true;
			} catch (Exception ) {
				return true;
			}
		}
		private int GetByteCount ( StreamReader sr, string sLine ) 
		{
			// Counts each line as its encoded bytes plus two for a CRLF line break; a line of 10
			// encoded bytes moves the offset by 12.
			return 2 + sr.CurrentEncoding.GetByteCount ( sLine );
		}
		public string FileName {
			get {
				return m_sFileName;
			}
		}
		public event ReadEventHandler	ReadEvent;
		private void SendNotify (DateTime dFile, int nCount, string sLine) 
		{
			try {
				// Handler exceptions are dropped, and the line still counts as reported.
				if (ReadEvent!=null)
					ReadEvent(this,dFile, nCount, sLine);
			} catch (Exception ) {
			}
		} 

	}
}
