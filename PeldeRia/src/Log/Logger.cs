/*
 * Static entry point that fans each log entry or alert out to two sink lists, all under one lock.
 * Sinks added at run time through InstallSink are tried first. Configured sinks come from the
 * Logger configuration section when the class loads, or from SetConfig; LoggerSectionHandler
 * builds each one into a LoggerSink, which creates its ILogSink by assembly and type name. A
 * configured sink receives an entry only when it is enabled and its level is at or below the
 * entry's level. When the section cannot be loaded at all, entries above INFO go to the event log.
 * Failures inside sinks are swallowed and do not reach the caller.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Configuration;
using System.Xml;
using System.Reflection;

namespace PeldeRia.Log
{
	public class Logger
	{
		/// <summary>
		/// Installed sinks receive Report with a null setting and see every entry whatever its
		/// level; adding the same sink twice makes it report twice.
		/// </summary>
		public static void InstallSink(ILogSink sink)
		{
			lock (m_objLock)
			{
				m_customSinkList.Add(sink);
			}
		}
		/// <summary>
		/// A null argument removes every installed sink; otherwise only the first matching instance
		/// is removed.
		/// </summary>
		public static void ClearSink(ILogSink sink)
		{
			lock (m_objLock)
			{
				if (sink != null)
					m_customSinkList.Remove(sink);
				else
					m_customSinkList.Clear();
			}
		}
		/// <summary>
		/// Disposes and empties the configured list but leaves it non-null, so afterwards DoReport
		/// sends nothing to configured sinks and also skips the event-log fallback.
		/// </summary>
		public static void Fini()
		{
			lock (m_objLock)
			{
				if (m_arrSinkList != null)
				{
					foreach(LoggerSink sink in m_arrSinkList)
						sink.Dispose();
	
					m_arrSinkList.Clear();
				}
			}
		}
		/// <summary>
		/// The Logger element may sit anywhere in the XML, because the XPath // searches the whole
		/// document; a missing element throws before the current sinks are touched.
		/// </summary>
		public static void SetConfig(string strConfigData)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(strConfigData);

			XmlNode node = doc.SelectSingleNode("//" + LOGGER_CONFIG_SECTION);
			if (node == null)
				throw new Exception("Missing <" + LOGGER_CONFIG_SECTION + "> node");

			LoggerSectionHandler handler = new LoggerSectionHandler();
			// Sinks are built and initialized outside the lock, so logging keeps going through the
			// old list while the new assemblies load.
			ArrayList arrSinkList = (ArrayList)handler.Create(null, null, node);
			lock (m_objLock)
			{
				// The sinks being replaced are ended first, so their buffers are written out.
				Fini();
				m_arrSinkList = arrSinkList;
			}
		}
		public static void LogException(Exception ex)
		{
			try
			{
				LogEntry entry = new LogEntry();
				entry.Level = LogEntry.LEVEL_ERROR;
				entry.Except = ex;
				entry.Properties = null;
				DoReport(entry);
			}
			catch
			{
				//ignore
			}
		}
		public static void LogFatalException(Exception ex)
		{
			try
			{
				LogEntry entry = new LogEntry();
				entry.Level = LogEntry.LEVEL_FATAL;
				entry.Except = ex;
				entry.Properties = null;
				DoReport(entry);
			}
			catch
			{
				//ignore
			}
		}
		
		public static void LogException(Exception ex, NameValueCollection Properties)
		{
			try
			{
				LogEntry entry = new LogEntry();
				entry.Level = LogEntry.LEVEL_ERROR;
				entry.Except = ex;
				entry.Properties = Properties;
				DoReport(entry);
			}
			catch
			{
				//ignore
			}
		}
		public static void LogFatalException(Exception ex, NameValueCollection Properties)
		{
			try
			{
				LogEntry entry = new LogEntry();
				entry.Level = LogEntry.LEVEL_FATAL;
				entry.Except = ex;
				entry.Properties = Properties;
				DoReport(entry);
			}
			catch
			{
				//ignore
			}
		}

		/// <summary>
		/// When the placeholders do not match arg, string.Format throws FormatException, and the
		/// catch swallows it so nothing is logged; every Log* helper below follows the same
		/// pattern.
		/// </summary>
		public static void LogError(string strFormat, params object[] arg)
		{
			try
			{
				LogEntry entry = new LogEntry();
				entry.Level = LogEntry.LEVEL_ERROR;
				entry.Message = string.Format(strFormat, arg);
				entry.Properties = null;
				DoReport(entry);
			}
			catch
			{
				//ignore
			}
		}
		public static void LogFatalError(string strFormat, params object[] arg)
		{
			try
			{
				LogEntry entry = new LogEntry();
				entry.Level = LogEntry.LEVEL_FATAL;
				entry.Message = string.Format(strFormat, arg);
				entry.Properties	= null;
				DoReport(entry);
			}
			catch
			{
				//ignore
			}
		}
		public static void LogErrorEx(NameValueCollection Properties, string strFormat, params object[] arg)
		{
			try
			{
				LogEntry entry = new LogEntry();
				entry.Level = LogEntry.LEVEL_ERROR;
				entry.Message = string.Format(strFormat, arg);
				entry.Properties = Properties;
				DoReport(entry);
			}
			catch
			{
				//ignore
			}
		}
		public static void LogFatalErrorEx(NameValueCollection Properties, string strFormat, params object[] arg)
		{
			try
			{
				LogEntry entry = new LogEntry();
				entry.Level = LogEntry.LEVEL_FATAL;
				entry.Message = string.Format(strFormat, arg);
				entry.Properties = Properties;
				DoReport(entry);
			}
			catch
			{
				//ignore
			}
		}

		public static void LogInfo(string strFormat, params object[] arg)
		{
			try
			{
				LogEntry entry = new LogEntry();
				entry.Level = LogEntry.LEVEL_INFO;
				entry.Message = string.Format(strFormat, arg);
				entry.Properties = null;
				DoReport(entry);
			}
			catch
			{
				//ignore
			}
		}
		public static void LogInfoExtra(NameValueCollection Properties, string strFormat, params object[] arg)
		{
			try
			{
				LogEntry entry = new LogEntry();
				entry.Level = LogEntry.LEVEL_INFO;
				entry.Message = string.Format(strFormat, arg);
				entry.Properties = Properties;
				DoReport(entry);
			}
			catch
			{
				//ignore
			}
		}
		/// <summary>
		/// Holding the lock for the whole fan-out stops SetConfig and Fini from replacing or
		/// disposing sinks in the middle of a report; it also serializes all callers.
		/// </summary>
		private static void DoReport(LogEntry entry)
		{
			lock (m_objLock)
			{
				// do custom sink first
				foreach (ILogSink customSink in m_customSinkList)
				{
					try
					{
						customSink.Report(entry, null);
					}
					catch
					{
						// ignore logging exception
					}
				}

				if (m_arrSinkList == null)
				{
					// the config file is not there/parsable, failover to default logger
					DoDefaultReport(entry);
				}
				else
				{
					foreach(LoggerSink sink in m_arrSinkList)
					{
						try
						{
							if (!sink.Enabled)
								continue;

							// Levels compare as numbers: a sink with Level 1 (ERROR) skips INFO
							// entries (0) but takes ERROR (1) and FATAL (2).
							if (entry.Level < sink.Level)
								continue;

							ILogSink logger = sink.Impl;
							if (logger != null)
								logger.Report(entry, sink.Setting);
						}
						catch
						{
							// ignore logging exception
						}
					}
				}
			}
		}
		private static void DoDefaultReport(LogEntry entry)
		{
			try
			{
				// In this fallback only ERROR and FATAL entries reach the event log.
				if (entry.Level > LogEntry.LEVEL_INFO)
					EventLogger.Report(entry);
			}
			catch
			{
				// ignore logging exception
			}
		}


		// Alert
		public static void LogAlert(string strAppName, string strMessage, string strAuxData)
		{
			AlertEntry alert = new AlertEntry();

			alert.AppName = strAppName;
			alert.Message = strMessage;
			alert.AuxData = strAuxData;

			LogAlert(alert);
		}
		/// <summary>
		/// Alerts go only to sinks that implement ILogAlert and ignore the per-sink Level; disabled
		/// configured sinks are still skipped, while installed sinks have no enabled check.
		/// </summary>
		public static void LogAlert(AlertEntry alert)
		{
			lock (m_objLock)
			{
				// do custom sink first
				foreach (ILogSink customSink in m_customSinkList)
				{
					try
					{
						if (customSink is ILogAlert)
							((ILogAlert)customSink).LogAlert(alert);
					}
					catch
					{
						// ignore logging exception
					}
				}

				// do configured sink
				if (m_arrSinkList != null)
				{
					foreach(LoggerSink sink in m_arrSinkList)
					{
						try
						{
							if (!sink.Enabled)
								continue;

							if (sink.Impl is ILogAlert)
								((ILogAlert)sink.Impl).LogAlert(alert);
						}
						catch (Exception)
						{
							// ignore logging exception
						}
					}
				}
			}
		}

		/// <summary>
		/// Uses whatever handler the config file registers for the Logger section; an error, a
		/// missing section or a result that is not an ArrayList all give null, which selects the
		/// event-log fallback.
		/// </summary>
		private static ArrayList LoadPluginSink()
		{
			try
			{
				return (ConfigurationSettings.GetConfig(LOGGER_CONFIG_SECTION) as ArrayList);
			}
			catch
			{
				return null;
			}
		}
		protected static object m_objLock = new object();
		protected static ArrayList m_customSinkList = new ArrayList();
		/// <summary>
		/// C# runs static field initializers in textual order, so this runs after m_objLock and
		/// m_customSinkList exist.
		/// </summary>
		protected static ArrayList m_arrSinkList = LoadPluginSink();
		private const string LOGGER_CONFIG_SECTION = "Logger";
	}

	public class LoggerSectionHandler : IConfigurationSectionHandler
	{
		public LoggerSectionHandler()
		{
		}
		/// <summary>
		/// Only child elements named Sink become sinks, and a Sink whose constructor throws is left
		/// out while the rest still load. A null section returns an empty list, and an empty list
		/// turns off the event-log fallback.
		/// </summary>
		public object Create(object parent, object configContext, XmlNode section)
		{
			ArrayList arrSinkList = new ArrayList();
			if (section == null)
				return arrSinkList;

			foreach (XmlNode node in section.ChildNodes)
			{
				if (node.Name != SINK_NODENAME)
					continue;

				try
				{
					LoggerSink sink = new LoggerSink(node);
					arrSinkList.Add(sink);
				}
				catch
				{
					// ignore invalid sink
				}
			}

			return arrSinkList;
		}

		private const string SINK_NODENAME = "Sink";
	}

	/// <summary>
	/// One configured sink: its XML attributes, the child-element settings handed to Init, and the
	/// ILogSink instance created from them.
	/// </summary>
	internal class LoggerSink : IDisposable
	{
		public bool Enabled
		{
			get{return m_fEnabled;}
		}
		public string AssemblyName
		{
			get{return m_strAssemblyName;}
		}
		public string TypeName
		{
			get{return m_strTypeName;}
		}
		public int Level
		{
			get{return m_level;}
		}
		public NameValueCollection Setting
		{
			get{return m_Setting;}
		}
		public ILogSink Impl
		{
			get{return m_sink;}
		}

		protected bool m_fEnabled = true;
		protected int m_level = LogEntry.LEVEL_INFO;
		protected string m_strAssemblyName = "";
		protected string m_strTypeName = "";
		protected NameValueCollection m_Setting = new NameValueCollection();
		protected ILogSink m_sink = null;

		/// <summary>
		/// Enable=0 is the only value that disables a sink. A missing Assembly or Type attribute
		/// throws NullReferenceException, which LoggerSectionHandler handles the same way as the
		/// empty-value exceptions below.
		/// </summary>
		public LoggerSink(System.Xml.XmlNode node)
		{
			// Enable
			if (node.Attributes["Enable"] != null)
			{
				string strEnable = node.Attributes["Enable"].Value;
				if (strEnable == "0")
					m_fEnabled = false;
			}
			// Assembly
			m_strAssemblyName = node.Attributes["Assembly"].Value;
			if (m_strAssemblyName == "")
				throw new Exception("Missing [Assembly] attribute");

			// Type
			m_strTypeName = node.Attributes["Type"].Value;
			if (m_strTypeName == "")
				throw new Exception("Missing [Type] attribute");

			// Level
			if (node.Attributes["Level"] != null)
			{
				// An unparsable Level keeps LEVEL_INFO.
				string strLevel = node.Attributes["Level"].Value;
				try{m_level = int.Parse(strLevel);}
				catch{}
			}

			// Setting
			foreach (XmlNode n in node.ChildNodes)
			{
				if (n.NodeType == XmlNodeType.Element)
					m_Setting.Add(n.Name, n.InnerText);
			}

			// If loading or creation fails, or the type does not implement ILogSink, m_sink is
			// null; the sink stays in the list but DoReport and LogAlert pass over it.
			m_sink = GetImpl();
			if (m_sink != null && m_sink is ILogSink2)
			{
				try
				{
					((ILogSink2)m_sink).Init(m_Setting);
				}
				catch
				{
					// ignore exception on init
				}
			}
		}
		public ILogSink GetImpl()
		{
			try
			{
				// Assembly.Load takes an assembly name, not a file path. An unknown type name
				// makes GetType return null, and CreateInstance then throws into the catch. The
				// type also needs a public parameterless constructor.
				Assembly asmImpl = Assembly.Load(m_strAssemblyName);
				Type typeImpl = asmImpl.GetType(m_strTypeName);

				object objImpl = Activator.CreateInstance(typeImpl);
				return (objImpl as ILogSink);
			}
			catch
			{
				return null;
			}
		}
		/// <summary>
		/// Fini is called only for ILogSink2 sinks; after Dispose, Impl returns null.
		/// </summary>
		public void Dispose()
		{
			if (m_sink != null)
			{
				if (m_sink is ILogSink2)
				{
					try
					{
						((ILogSink2)m_sink).Fini();
					}
					catch
					{
						//ignore
					}
				}
				m_sink = null;
			}
		}
	}
}
