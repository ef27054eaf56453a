/*
 * Watches one file for last-write changes and calls an IFileWatcherNotify back for each change
 * that passes CheckFileContent. SetFileName must be called once to start watching, and Dispose
 * stops it. Event raising is switched off while the callback runs, so changes made during it raise
 * no further callbacks. It is switched back on afterwards unless Dispose has run meanwhile. m_lock
 * guards m_watcher between the event thread and Dispose.
 */
using System;
using System.IO;

namespace PeldeRia.Utility
{
    /// <summary>
    /// Summary description for FileWatcher.
    /// </summary>
    public class FileWatcher : IDisposable
    {
        protected FileSystemWatcher m_watcher = null;
        private IFileWatcherNotify m_pNotify = null;
        private object m_lock = new object();

        public FileWatcher()
        {
        }
        public void SetFileName(string strFileName, IFileWatcherNotify pNotify)
        {
            // A second call throws rather than replacing the existing watcher.
            if (m_watcher != null)
                throw new Exception("Filename is already set");
            m_pNotify = pNotify;
            m_watcher = new FileSystemWatcher();
            m_watcher.Path = Path.GetDirectoryName(strFileName);
            m_watcher.Filter = Path.GetFileName(strFileName);
            m_watcher.NotifyFilter = NotifyFilters.LastWrite;
            m_watcher.Changed += new FileSystemEventHandler(OnFileChange);
            m_watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Subclasses can override this to ignore a change; returning false drops the event without
        /// calling back or touching event raising.
        /// </summary>
        protected virtual bool CheckFileContent(string strFileName) { return true; }

        private void OnFileChange(object source, FileSystemEventArgs e)
        {
            if (!CheckFileContent(e.FullPath))
                return;
            lock (m_lock)
            {
                if (m_watcher == null)
                    return;
                m_watcher.EnableRaisingEvents = false;
            }
            if (m_pNotify != null)
            {
                // Exceptions from the callback are swallowed so that the re-enabling step below
                // still runs.
                try
                {
                    m_pNotify.OnChange(this, e.FullPath);
                }
                catch
                {
                }
            }
            lock (m_lock)
            {
                // Dispose may have run meanwhile; a disposed watcher stays off.
                if (m_watcher != null)
                    m_watcher.EnableRaisingEvents = true;
            }
        }
        public void Dispose()
        {
            lock (m_lock)
            {
                if (m_watcher != null)
                {
                    try
                    {
                        m_watcher.Dispose();
                    }
                    catch
                    {
                    }
                    finally
                    {
                        m_watcher = null;
                    }
                }
            }
        }
    }
}
