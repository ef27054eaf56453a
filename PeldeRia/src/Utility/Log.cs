/*
 * Appends text lines to log files kept beside the executing assembly, and builds dated log file
 * names. Write and WriteMulti resolve a relative name against the assembly's folder and open the
 * file for appending in code page 950. When the folder is missing they create it and retry once.
 * The writer is closed even on failure. WriteWithTime prefixes the clock time and goes through
 * Write. DailyLogFile only builds a name and touches no file.
 */
using System;
using System.Reflection;
using System.IO;
using System.Text;

namespace PeldeRia.Utility
{
	/// <summary>
	/// Summary description for Log.
	/// </summary>
	public class Log
	{
        public static void WriteWithTime(string sFileName, bool fMilliSecond, string sFormat, params object[] arg)
        {
            string sText = string.Format(sFormat, arg);
            DateTime t = DateTime.Now;
            string sTime;
            // With milliseconds the time reads like 14:05:09:042, the milliseconds padded to three
            // digits after a colon.
            if (fMilliSecond)
                sTime = string.Format("{0:HH:mm:ss}:{1:000}", t, t.Millisecond);
            else
                sTime = string.Format("{0:HH:mm:ss}", t);

            // sText goes in as an argument rather than as the format, so braces in the
            // already-formatted text are written as they are.
            Write(sFileName, "{0} {1}", sTime, sText);
        }
        public static void Write(string sFileName, string sFormat, params object[] arg)
        {
            StreamWriter objWriter = null;
            try
            {
                string sPath = Assembly.GetExecutingAssembly().CodeBase;
                if (sPath.StartsWith("file:///"))
                    sPath = new Uri(sPath).LocalPath;

                string sCurPath = Path.GetDirectoryName(sPath);
                sFileName = Path.Combine(sCurPath, sFileName);

                try
                {
                    objWriter = new StreamWriter(sFileName, true, Encoding.GetEncoding(950));
                }
                catch (DirectoryNotFoundException)
                {
                    // EnsureFolderExists treats the last path part as the file name and creates
                    // only the folders before it; any other open failure propagates to the caller.
                    FileHelper.EnsureFolderExists(sFileName);
                    objWriter = new StreamWriter(sFileName, true, Encoding.GetEncoding(950));
                }

                objWriter.WriteLine(sFormat, arg);
            }
            finally
            {
                if (objWriter != null)
                    objWriter.Close();
                objWriter = null;
            }
        }
        public static void WriteMulti(string sFileName, string[] arrLines)
        {
            StreamWriter objWriter = null;
            try
            {
                string sPath = Assembly.GetExecutingAssembly().CodeBase;
                if (sPath.StartsWith("file:///"))
                    sPath = new Uri(sPath).LocalPath;

                string sCurPath = Path.GetDirectoryName(sPath);
                sFileName = Path.Combine(sCurPath, sFileName);
                try
                {
                    objWriter = new StreamWriter(sFileName, true, Encoding.GetEncoding(950));
                }
                catch (DirectoryNotFoundException)
                {
                    FileHelper.EnsureFolderExists(sFileName);
                    objWriter = new StreamWriter(sFileName, true, Encoding.GetEncoding(950));
                }
                // Lines are written as they are, with no formatting, so braces in them need no
                // escaping.
                foreach (string sLine in arrLines)
                    objWriter.WriteLine(sLine);
            }
            finally
            {
                if (objWriter != null)
                    objWriter.Close();
                objWriter = null;
            }
        }
	}

    public class DailyLogFile
    {
        private string m_sFolder;
        private string m_sPrefix;

        public string Folder
        {
            get { return m_sFolder; }
            set { m_sFolder = value; }
        }
        public string Prefix
        {
            get { return m_sPrefix; }
            set { m_sPrefix = value; }
        }
        public DailyLogFile()
        {
            m_sFolder = ".";
            m_sPrefix = "";
        }
        public DailyLogFile(string sFolder, string sPrefix)
        {
            m_sFolder = sFolder;
            m_sPrefix = sPrefix;
        }
        public string GetFileName()
        {
            // Folder and prefix are joined with a backslash and followed by today's local date as
            // yyyyMMdd. Folder logs and prefix svc give logs\svc, then eight date digits, then
            // .log.
            return string.Format("{0}\\{1}{2:yyyyMMdd}.log", m_sFolder, m_sPrefix, DateTime.Today);
        }
    }
}
