/*
 * Checks the URL helper's GET and POST calls and its error reporting against a local HttpListener
 * that each test instance starts. The constructor picks a free port, then starts the listener and
 * a background thread that serves fixed routes. Dispose closes the listener, which ends that
 * thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using PeldeRia.Utility;
using Xunit;

namespace PeldeRia.Tests
{
	// Against a server of the test's own on 127.0.0.1
	public class UrlHelperTests : IDisposable
	{
		static readonly Encoding Big5 = Encoding.GetEncoding(950);
		readonly HttpListener m_listener = new HttpListener();
		readonly string m_strBase;

		public UrlHelperTests()
		{
			m_strBase = "http://127.0.0.1:" + FreePort() + "/";
			m_listener.Prefixes.Add(m_strBase);
			m_listener.Start();
			Thread thread = new Thread(Serve);
			thread.IsBackground = true;
			thread.Start();
		}
		public void Dispose()
		{
			m_listener.Close();
		}
		static int FreePort()
		{
			// Port 0 makes the OS choose an unused port, and the probe is stopped so that the
			// listener can take the port, or, in the refused-connection case, so that nothing is
			// listening on it.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int nPort = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			return nPort;
		}

		/// <summary>
		/// /text and /xml answer big5 text with a length, /echo sends back the posted body
		/// chunked, /created answers 201 and anything else 404.
		/// </summary>
		void Serve()
		{
			while (true)
			{
				HttpListenerContext ctx;
				try
				{
					// GetContext throws once Dispose closes the listener, and returning here ends
					// the serving thread.
					ctx = m_listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				byte[] body = new byte[0];
				switch (ctx.Request.Url.AbsolutePath)
				{
					case "/text":
						body = Big5.GetBytes("中文");
						ctx.Response.ContentLength64 = body.Length;
						break;
					case "/xml":
						body = Big5.GetBytes("<r>中文</r>");
						ctx.Response.ContentLength64 = body.Length;
						break;
					case "/echo":
						MemoryStream posted = new MemoryStream();
						ctx.Request.InputStream.CopyTo(posted);
						body = posted.ToArray();
						ctx.Response.SendChunked = true;
						break;
					case "/created":
						ctx.Response.StatusCode = 201;
						break;
					default:
						ctx.Response.StatusCode = 404;
						break;
				}
				ctx.Response.OutputStream.Write(body, 0, body.Length);
				ctx.Response.Close();
			}
		}

		[Fact]
		public void GetReturnsBytesTextAndXml()
		{
			// The server sends code page 950 bytes with no content type or charset, and the
			// expected strings show that the text and XML helpers decode them as code page 950.
			Assert.Equal(Big5.GetBytes("中文"), UrlHelper.GetRawData(m_strBase + "text"));
			Assert.Equal("中文", UrlHelper.GetData(m_strBase + "text"));
			Assert.Equal("中文", UrlHelper.GetXml(m_strBase + "xml").DocumentElement.InnerText);
		}

		[Fact]
		public void PostSendsTheBody()
		{
			byte[] data = Encoding.ASCII.GetBytes("a=1&b=2");
			// /echo returns the body unchanged but chunked, with no Content-Length, so the string
			// form round-trips only if it encodes and decodes with the same code page.
			Assert.Equal(data, UrlHelper.GetRawDataPost(m_strBase + "echo", data));
			Assert.Equal("a=中文", UrlHelper.GetDataPost(m_strBase + "echo", "a=中文"));
			Assert.Equal("中文", UrlHelper.GetXmlPost(m_strBase + "echo", "<p>中文</p>").DocumentElement.InnerText);
		}

		[Fact]
		public void FailuresThrowUrlExceptionWithTheUrl()
		{
			string strCreated = m_strBase + "created", strMissing = m_strBase + "missing";
			UrlException ex = Assert.Throws<UrlException>(() => UrlHelper.GetData(strCreated));
			Assert.Equal(strCreated, ex.Url);
			// A 201 still counts as a failure, and the message is expected to carry the status
			// text.
			Assert.Contains("Created", ex.Message);
			Assert.Equal(strMissing, Assert.Throws<UrlException>(() => UrlHelper.GetRawData(strMissing)).Url);
			Assert.IsType<WebException>(Assert.Throws<UrlException>(() => UrlHelper.GetRawDataPost(strMissing, new byte[1])).InnerException);
			// Nothing listens on a freshly probed port, so this connection is refused.
			string strRefused = "http://127.0.0.1:" + FreePort() + "/";
			Assert.Equal(strRefused, Assert.Throws<UrlException>(() => UrlHelper.GetXml(strRefused, 5000)).Url);
		}
	}
}
