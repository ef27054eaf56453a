using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Threading;
using PeldeRia.Log;
using Xunit;

// Logger, the event log and the in-process queues are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldeRia.Tests
{
	static class TestUtil
	{
		public static string TempDir()
		{
			string dir = Path.Combine(Path.GetTempPath(), "PeldeRia.Tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// Runs action in a new AppDomain, as a new program reading configFile (by default the
		/// tests' own config file), and returns what it stored as "result".
		/// </summary>
		public static object InNewDomain(CrossAppDomainDelegate action, string configFile = null)
		{
			AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
			if (configFile != null)
				setup.ConfigurationFile = configFile;
			AppDomain domain = AppDomain.CreateDomain("test", null, setup);
			try
			{
				domain.DoCallBack(action);
				return domain.GetData("result");
			}
			finally
			{
				AppDomain.Unload(domain);
			}
		}

		/// <summary>
		/// Polls until the condition holds, for at most 20 seconds.
		/// </summary>
		public static bool WaitFor(Func<bool> condition)
		{
			DateTime end = DateTime.Now.AddSeconds(20);
			while (!condition())
			{
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(20);
			}
			return true;
		}
	}

	/// <summary>
	/// A caller's sink: it keeps each entry with the Name setting of its sink, and each Fini.
	/// </summary>
	public class MemorySink : ILogSink, ILogSink2
	{
		public static ArrayList Reports = ArrayList.Synchronized(new ArrayList());
		public static int Finis;
		string m_strName = "custom";

		public void Init(NameValueCollection setting)
		{
			m_strName = setting["Name"];
		}
		public void Fini()
		{
			Finis++;
		}
		public void Report(LogEntry entry, NameValueCollection setting)
		{
			Reports.Add(m_strName + ":" + entry.Level + ":" + entry.ToString().Trim());
		}
	}
}

namespace PeldeRia.Tests
{
	using System.Text;
	using System.Web;
	using System.Web.Hosting;

	/// <summary>
	/// An ASP.NET request outside a web server: a POST of form to page.aspx with a query string,
	/// one header and the client address 127.0.0.1.
	/// </summary>
	class TestRequest : SimpleWorkerRequest
	{
		readonly string m_strForm;
		readonly string[][] m_headers;

		public TestRequest(string query, string form, string header, string value)
			: base("/app", Path.GetTempPath(), "page.aspx", query, TextWriter.Null)
		{
			m_strForm = form;
			m_headers = new[] { new[] { header, value } };
		}
		public static HttpContext Context(string query, string form = "", string header = "X-None", string value = "")
		{
			return new HttpContext(new TestRequest(query, form, header, value));
		}
		public override string GetHttpVerbName() => "POST";
		public override string GetRemoteAddress() => "127.0.0.1";
		public override string GetKnownRequestHeader(int index)
		{
			if (index == HeaderContentType)
				return "application/x-www-form-urlencoded";
			if (index == HeaderContentLength)
				return m_strForm.Length.ToString();
			return null;
		}
		public override string[][] GetUnknownRequestHeaders() => m_headers;
		public override byte[] GetPreloadedEntityBody() => Encoding.ASCII.GetBytes(m_strForm);
		public override bool IsEntireEntityBodyIsPreloaded() => true;
	}
}
