/*
 * Holds settings loaded from an XML file with a Configuration root and keeps them current while
 * the program runs. Init parses the file once, then hands it to a file watcher with this object as
 * the callback, and each change notification parses it again. A ReaderWriterLock lets many threads
 * read the properties and GetValue while Load swaps in new values under the writer lock, so
 * readers never see a half-applied reload. XmlUtil supplies the trimmed node and attribute reads
 * the loader relies on.
 */
namespace PeldeRia.Utility
{
	using System;
	using System.Collections;
	using System.Xml;
	using System.Threading;

	/// <summary>
	/// Summary description for XmlConfig.
	/// </summary>
	public class XmlConfig: IFileWatcherNotify, IDisposable
	{
		#region Private Constatns
		/// <summary>
		/// Reader locks wait up to 500 ms, and a timeout makes AcquireReaderLock throw
		/// ApplicationException. OnChange reuses this value as its sleep.
		/// </summary>
		private const int READLOCK_TIMEOUT = 500;
		private const int WRITELOCK_TIMEOUT = 2000;
		#endregion 

		#region Private Fileds
		protected string m_strClientID = "";
		protected string m_strSvrID = "";
		protected string m_strMapPath = "";
		protected int m_nConnectTimeout = 60;
		protected int m_nDefaultTimeout = 60;
		protected string m_strLogger = "";

		/// <summary>
		/// Maps upper-cased keys to ConfigItem, which makes GetValue lookups case-insensitive.
		/// </summary>
		private Hashtable m_itemList = new Hashtable();
		#endregion

		#region Protected Fileds
		protected ReaderWriterLock m_lock = new ReaderWriterLock();
		#endregion 

		#region class ConfigFileWatcher
		private ConfigFileWatcher m_watcher = new ConfigFileWatcher();
		#endregion 

		#region Public properties
		public string MapPath
		{
			get
			{
				m_lock.AcquireReaderLock(READLOCK_TIMEOUT);
				try
				{
					return m_strMapPath;
				}
				finally

				{
					m_lock.ReleaseReaderLock();
				}
			}
		}

		public int ConnectTimeout
		{
			get
			{
				m_lock.AcquireReaderLock(READLOCK_TIMEOUT);
				try
				{
					return m_nConnectTimeout;
				}
				finally

				{
					m_lock.ReleaseReaderLock();
				}
			}
		}

		public int DefaultTimeout
		{
			get
			{
				m_lock.AcquireReaderLock(READLOCK_TIMEOUT);
				try
				{
					return m_nDefaultTimeout;
				}
				finally

				{
					m_lock.ReleaseReaderLock();
				}
			}
		}

		public string LoggerString
		{
			get
			{
				m_lock.AcquireReaderLock(READLOCK_TIMEOUT);
				try
				{
					return m_strLogger;
				}
				finally

				{
					m_lock.ReleaseReaderLock();
				}
			}
		}
		#endregion 

		#region Constructor/Destructor
		public XmlConfig()
		{
		}

		~XmlConfig()
		{
			Dispose();
		}
		#endregion 

		#region Public methods
		/// <summary>
		/// 初始化
		/// </summary>
		public void Init(string strConfigFileName)
		{
			Load(strConfigFileName);
			// Load runs first, so a file that cannot be read or parsed throws here before any
			// watch is set up.
			m_watcher.SetFileName(strConfigFileName, this);
		}

		/// <summary>
		/// 取得配置项(此操作线程安全)
		/// </summary>
		/// <param name="strID">配置项的ID</param>
		/// <returns></returns>
		public string GetValue(string strID)
		{
			m_lock.AcquireReaderLock(READLOCK_TIMEOUT);
			try
			{
				// Lookup and fetch share one reader lock, so a reload cannot clear the table
				// between them. An unknown key gives an empty string, not null.
				if(m_itemList.ContainsKey(strID.ToUpper()))
				{
					return ((ConfigItem)m_itemList[strID.ToUpper()]).Value;
				}
				else
					return "";
			}
			finally
			{
				m_lock.ReleaseReaderLock();
			}
		}
		#endregion 

		#region IFileWatcherNotify interface
		/// <summary>
		/// Exceptions from Load are not caught here. If the reread file fails to parse, the old
		/// settings stay, because parsing happens before the writer lock is taken.
		/// </summary>
		public void OnChange(object objSender, string strFileName)
		{
			// 等一会儿,等待写文件操作结束
			Thread.Sleep(READLOCK_TIMEOUT);

			// 重新读取文件
			Load(strFileName);
		}
		#endregion 

		#region IDisposable interface
		/// <summary>
		/// Disposes the watcher once and clears the field even if its Dispose throws; the finalizer
		/// also calls this.
		/// </summary>
		public void Dispose()
		{
			if(m_watcher != null)
			{
				try
				{
					m_watcher.Dispose();
				}
				finally
				{
					m_watcher = null;
				}
			}
		}
		#endregion 

		#region Load configuration file to memory
		private void Load(string strFileName)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(strFileName);

			XmlNode xnRoot = doc.SelectSingleNode("/Configuration");

			m_lock.AcquireWriterLock(WRITELOCK_TIMEOUT);

			try
			{
				m_strMapPath = XmlUtil.GetNodeValue_String(xnRoot, "MapPath");
				// A missing, empty or non-numeric value falls back to 60; for example, abc gives
				// 60.
				m_nConnectTimeout = XmlUtil.GetNodeValue_Int(xnRoot, "ConnectTimeout", 60);
				m_nDefaultTimeout = XmlUtil.GetNodeValue_Int(xnRoot, "DefaultTimeout", 60);

				// Rebuilds the Logger element around its inner XML, so LoggerString holds the
				// whole element as text. A missing Logger node throws here.
				m_strLogger = string.Format(@"<Logger>{0}</Logger>", xnRoot.SelectSingleNode("Logger").InnerXml);

				XmlNodeList xnlKeys =
					xnRoot.SelectNodes("appSettings/add");

				{
					//以下代码放在m_lock内,确保线程安全
					m_itemList.Clear();
					// The table is rebuilt from scratch. An entry lacking a key or value is
					// skipped silently, and for a duplicate key the later entry wins.
					foreach(XmlNode el in xnlKeys)
					{
						try
						{
							ConfigItem item = ConfigItem.Parse(el);
							m_itemList[item.Key.ToUpper()] = item;
						}
						catch
						{
						}
					}
				}
			}
			finally
			{
				m_lock.ReleaseWriterLock();
			}
		}
		#endregion
	}

	//一个配置文件内容
	class ConfigItem
	{
		public string Key;	//配置key
		public string Value;	//配置值

		/// <summary>
		/// Reads the trimmed key and value attributes. If either is absent or blank it throws, so
		/// an entry whose value is an empty string is rejected.
		/// </summary>
		public static ConfigItem Parse (XmlNode node)
		{
			ConfigItem item = new ConfigItem();

			item.Key = XmlUtil.GetAttr_String(node, "key");
			if(item.Key=="")
				throw new Exception("Missing @key attribute");

			item.Value = XmlUtil.GetAttr_String(node, "value");
			if(item.Value=="")
				throw new Exception("Missing @value attribute");

			return item;
		}		
	}

	class ConfigFileWatcher: FileWatcher
	{
		public ConfigFileWatcher() 
		{
		}

		// 确保配置文件格式是正确的XML格式
		protected override bool CheckFileContent(string strFileName)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(strFileName);
				return true;
			}
			catch
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Summary description for XmlUtil.
	/// </summary>
	public class XmlUtil
	{
		/// <summary>
		/// Returns the trimmed value of the first child of the first node the XPath matches; for
		/// example, a MapPath element containing " abc " gives abc. No match or no children gives
		/// an empty string.
		/// </summary>
		public static string GetNodeValue_String(XmlNode doc, string strPattern)
		{
			XmlNode xnResult = doc.SelectSingleNode(strPattern);
			if(xnResult!=null && xnResult.ChildNodes.Count>0)
				return xnResult.ChildNodes[0].Value.Trim();
			else
				return "";
		}

		public static string GetNodeValue_String(XmlNode doc, string strPattern, XmlNamespaceManager nsMgr)
		{
			XmlNode xnResult = doc.SelectSingleNode(strPattern, nsMgr);
			if(xnResult!=null && xnResult.ChildNodes.Count>0)
				return xnResult.ChildNodes[0].Value.Trim();
			else
				return "";
		}

		/// <summary>
		/// Unlike the overloads with nDefault, this one maps only an empty result to 0 and lets
		/// int.Parse throw on bad text.
		/// </summary>
		public static int GetNodeValue_Int(XmlNode doc, string strPattern)
		{
			string strResult = GetNodeValue_String(doc, strPattern);
			if(strResult=="")
				return 0;
			else
				return int.Parse(strResult);
		}

		public static int GetNodeValue_Int(XmlNode doc, string strPattern, int nDefault)
		{
			string strResult = GetNodeValue_String(doc, strPattern);
			if(strResult=="")
				return nDefault;
			else
			{
				try
				{
					return int.Parse(strResult);
				}
				catch
				{
					return nDefault;
				}
			}
		}

		public static int GetNodeValue_Int(XmlNode doc, string strPattern, XmlNamespaceManager nsMgr)
		{
			string strResult = GetNodeValue_String(doc, strPattern, nsMgr);
			if(strResult=="")
				return 0;
			else
				return int.Parse(strResult);
		}

		public static int GetNodeValue_Int(XmlNode doc, string strPattern, int nDefault, XmlNamespaceManager nsMgr)
		{
			string strResult = GetNodeValue_String(doc, strPattern, nsMgr);
			if(strResult=="")
				return nDefault;
			else
			{
				try
				{
					return int.Parse(strResult);
				}
				catch
				{
					return nDefault;
				}
			}
		}

		public static string GetAttr_String(XmlNode node, string strAttr)
		{
			// An absent attribute yields an empty string, so callers cannot tell absent from
			// blank.
			XmlAttribute xnResult = node.Attributes[strAttr];
			if(xnResult==null)
				return "";
			else
				return xnResult.InnerText.Trim();
		}

		public static int GetAttr_Int(XmlNode node, string strAttr)
		{
			string strResult = GetAttr_String(node, strAttr);
			if(strResult=="")
				return 0;
			else
				return int.Parse(strResult);
		}

		public static int GetAttr_Int(XmlNode node, string strAttr, int nDefault)
		{
			string strResult = GetAttr_String(node, strAttr);
			if(strResult=="")
				return nDefault;
			else
			{
				try
				{
					return int.Parse(strResult);
				}
				catch
				{
					return nDefault;
				}
			}
		}

		/// <summary>
		/// Ampersands are replaced first so the entities produced by later replacements are not
		/// escaped again; for example, a&lt;b&amp;c becomes a&amp;lt;b&amp;amp;c.
		/// </summary>
		public static string XmlEncode(string str)
			=> str.Replace("&", "&amp;").Replace(">", "&gt;").Replace("<", "&lt;").Replace("\"", "&quot;").Replace("'", "&apos;");
	}
}
