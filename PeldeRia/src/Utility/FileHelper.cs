using System;
using System.Text;
using System.IO;

namespace PeldeRia.Utility
{
	/// <summary>
	/// Summary description for FileHelper.
	/// </summary>
	public class FileHelper
	{
        public static string ReadTextFile(string sFileName)
        {
            // Uses code page 950 unless another encoding is passed.
            return ReadTextFile(sFileName, Encoding.GetEncoding(950));
        }
        public static string ReadTextFile(string sFileName, Encoding encoding)
        {
            StreamReader sr = new StreamReader(sFileName, encoding);
            string sContent = sr.ReadToEnd();
            sr.Close();
            return sContent;
        }

        /// <summary>
        /// Creates each missing folder by walking the path one separator at a time. The part after
        /// the last separator is taken as a file name and is never created, so C:\a\b\x.log creates
        /// C:\a and C:\a\b.
        /// </summary>
        public static void EnsureFolderExists(string strFileName)
        {
            strFileName = Path.GetFullPath(strFileName);
            int nIndex = 0;
            while (true)
            {
                int nFind = strFileName.IndexOf(Path.DirectorySeparatorChar, nIndex);
                if (nFind < 0)
                {
                    return;
                }
                string sDir = strFileName.Substring(0, nFind);
                if (!Directory.Exists(sDir))
                {
                    // Creation errors are ignored here; a later attempt to open the file reports
                    // them.
                    try
                    {
                        Directory.CreateDirectory(sDir);
                    }
                    catch (Exception )
                    {
                    }
                }
                nIndex = nFind + 1;
            }
        }
	}
}
