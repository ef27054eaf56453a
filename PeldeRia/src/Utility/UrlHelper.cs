/*
 * Static helpers that fetch a URL over HTTP, by GET or by form POST, and return the body as raw
 * bytes, decoded text or a parsed XmlDocument. Each family has shorter overloads that fill in a
 * 30-second timeout, keep-alive on and a shared default encoding. That encoding is Big5 until
 * SetDefaultEncoding replaces it. The text and XML layers call down to the byte or string
 * fetchers. Every failure during a fetch, including a non-200 status, reaches the caller as a
 * UrlException carrying the URL.
 */
namespace PeldeRia.Utility
{
	using System;
	using System.Net;
	using System.IO;
	using System.Xml;
	using System.Text;

	/// <summary>
	/// Summary description for UrlHelper.
	/// </summary>
	public class UrlHelper
	{
		#region Private Fields
		/// <summary>
		/// Shared by all overloads that take no encoding argument; because it is static, a change
		/// through SetDefaultEncoding affects every caller in the process.
		/// </summary>
		private static Encoding _encodeDefault = Encoding.GetEncoding("big5");
		/// <summary>
		/// Milliseconds, passed to HttpWebRequest.Timeout.
		/// </summary>
		private const int DEFAULT_TIMEOUT = 30000;
		#endregion 

		#region GetRawData
		public static byte[ ] GetRawData(string strUrl, int nTimeout, bool fKeepAlive)
		{
			try
			{
				HttpWebRequest req = (HttpWebRequest) WebRequest.Create(strUrl);
				req.KeepAlive	= fKeepAlive;
				req.Timeout = nTimeout;

				HttpWebResponse response = (HttpWebResponse) req.GetResponse();

				using(response)
				{
					if(response == null)
						throw new Exception("GetResponse() return null");

					// Only status 200 counts as success. Any other status that gets this far
					// becomes an exception, which the catch below wraps again, so the caller sees
					// a UrlException whose inner exception is itself a UrlException.
					if(response.StatusCode != HttpStatusCode.OK)
						throw new UrlException(strUrl, new Exception(string.Format("HTTP status code={0}", response.StatusCode)));

					return ReadResponse(response);
				}
			}
			catch(Exception ex)
			{
				// Wraps any failure (bad URL, timeout, network or status error), so callers see
				// one exception type tagged with the URL.
				throw new UrlException(strUrl, ex);
			}
		}

		public static byte[ ] GetRawData(string strUrl, int nTimeout)
			=> GetRawData(strUrl, nTimeout, true);

		public static byte[ ] GetRawData(string strUrl)
			=> GetRawData(strUrl, DEFAULT_TIMEOUT, true);
		#endregion 

		#region GetData
		public static string GetData(string strUrl, int nTimeout, Encoding encoding, bool fKeepAlive)
		{
			try
			{
				HttpWebRequest req = (HttpWebRequest) WebRequest.Create(strUrl);
				req.KeepAlive	= fKeepAlive;
				req.Timeout = nTimeout;

				HttpWebResponse response = (HttpWebResponse) req.GetResponse();
						
				using(response)
				{
					if(response == null)
						throw new Exception("GetResponse() return null");

					if(response.StatusCode != HttpStatusCode.OK)
						throw new UrlException(strUrl, new Exception(string.Format("HTTP status code={0}", response.StatusCode)));

					// Decodes the whole body with the caller's encoding rather than any charset
					// named in the response headers.
					using(StreamReader sr = new StreamReader(response.GetResponseStream(), encoding))
					{
						return sr.ReadToEnd();
					}
				}
			}
			catch(Exception e)
			{
				throw new UrlException(strUrl, e);
			}
		}

		public static string GetData(string strUrl, int nTimeout, Encoding encoding)
			=> GetData(strUrl, nTimeout, encoding, true);

		public static string GetData(string strUrl, int nTimeout)
			=> GetData(strUrl, nTimeout, _encodeDefault, true);

		public static string GetData(string strUrl)
			=> GetData(strUrl, DEFAULT_TIMEOUT, _encodeDefault, true);
		#endregion 

		#region GetXml
		public static XmlDocument GetXml(string strUrl, int nTimeout, Encoding encoding, bool fKeepAlive)
		{
			string strXml = GetData(strUrl, nTimeout, encoding, fKeepAlive);

			XmlDocument doc = new XmlDocument();
			// A null resolver stops LoadXml from fetching external DTDs or entities that the
			// document references.
			doc.XmlResolver = null;
			// Malformed text throws XmlException here, and unlike fetch errors it is not wrapped
			// in UrlException.
			doc.LoadXml(strXml);
			return doc;
		}


		public static XmlDocument GetXml(string strUrl, int nTimeout, Encoding encoding)
			=> GetXml(strUrl, nTimeout, encoding, true);

		public static XmlDocument GetXml(string strUrl, int nTimeout)
			=> GetXml(strUrl, nTimeout, _encodeDefault, true);

		public static XmlDocument GetXml(string strUrl)
			=> GetXml(strUrl, DEFAULT_TIMEOUT, _encodeDefault, true);
		#endregion 

		#region GetRawDataPost
		public static byte[ ] GetRawDataPost(string strUrl, byte[ ] arrPostData, int nTimeout, bool fKeepAlive)
		{
			try
			{
				HttpWebRequest req = (HttpWebRequest) WebRequest.Create(strUrl);

				req.Method		= "POST";
				req.KeepAlive	= fKeepAlive;
				req.ContentType = "application/x-www-form-urlencoded";
				// ContentLength must be set before the request stream is opened, and it must match
				// the bytes written below.
				req.ContentLength = arrPostData.Length;
				req.Timeout = nTimeout;

				// The body has to be written and its stream closed before GetResponse sends the
				// request.
				using(Stream stmPost = req.GetRequestStream())
				{
					stmPost.Write(arrPostData, 0, arrPostData.Length);
					stmPost.Close();
				}

				HttpWebResponse response = (HttpWebResponse) req.GetResponse();

				using(response)
				{
					if(response == null)
						throw new Exception("GetResponse() return null");

					if(response.StatusCode != HttpStatusCode.OK)
						throw new UrlException(strUrl, new Exception(string.Format("HTTP status code={0}", response.StatusCode)));

					return ReadResponse(response);
				}
			}
			catch(Exception ex)
			{
				throw new UrlException(strUrl, ex);
			}
		}

		public static byte[ ] GetRawDataPost(string strUrl, byte[ ] arrPostData, int nTimeout)
			=> GetRawDataPost(strUrl, arrPostData, nTimeout, true);

		public static byte[ ] GetRawDataPost(string strUrl, byte[ ] arrPostData)
			=> GetRawDataPost(strUrl, arrPostData, DEFAULT_TIMEOUT);
		#endregion 

		#region GetDataPost
		public static string GetDataPost(string strUrl, string strPostData, int nTimeout, Encoding encoding, bool fKeepAlive)
		{
			// The same encoding turns the post string into bytes and turns the reply bytes back
			// into text.
			byte[ ] arrData = encoding.GetBytes(strPostData);
			byte[ ] arrResult = GetRawDataPost(strUrl, arrData, nTimeout, fKeepAlive);
			return encoding.GetString(arrResult);
		}

		public static string GetDataPost(string strUrl, string strPostData, int nTimeout, Encoding encoding)
			=> GetDataPost(strUrl, strPostData, nTimeout, encoding, true);

		public static string GetDataPost(string strUrl, string strPostData, int nTimeout)
			=> GetDataPost(strUrl, strPostData, nTimeout, _encodeDefault, true);

		public static string GetDataPost(string strUrl, string strPostData)
			=> GetDataPost(strUrl, strPostData, DEFAULT_TIMEOUT, _encodeDefault, true);
		#endregion 

		#region GetXmlPost
		public static XmlDocument GetXmlPost(string strUrl, string strPostData, int nTimeout, Encoding encoding, bool fKeepAlive)
		{
			string strXml = GetDataPost(strUrl, strPostData, nTimeout, encoding, fKeepAlive);

			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.LoadXml(strXml);
			return doc;
		}

		public static XmlDocument GetXmlPost(string strUrl, string strPostData, int nTimeout, Encoding encoding)
			=> GetXmlPost(strUrl, strPostData, nTimeout, encoding, true);

		public static XmlDocument GetXmlPost(string strUrl, string strPostData, int nTimeout)
			=> GetXmlPost(strUrl, strPostData, nTimeout, _encodeDefault, true);

		public static XmlDocument GetXmlPost(string strUrl, string strPostData)
			=> GetXmlPost(strUrl, strPostData, DEFAULT_TIMEOUT, _encodeDefault, true);
		#endregion 

		#region Set Default Encoding	
		/// <summary>
		/// Not synchronized; it changes all later calls that omit an encoding, including calls on
		/// other threads.
		/// </summary>
		public static void SetDefaultEncoding(Encoding encoding)
			=> _encodeDefault = encoding;
		#endregion

		#region Private routine
		/// <summary>
		/// Reads the body in one of two ways. When the server sends Content-Length, it reads
		/// exactly that many bytes. When the length is -1 (unknown, as with chunked replies), it
		/// copies 4096-byte blocks into a MemoryStream until Read returns 0. For example, a
		/// 10000-byte reply of unknown length might take reads of 4096, 4096 and 1808 bytes, and
		/// then a zero read ends the loop.
		/// </summary>
		private static byte[ ] ReadResponse(HttpWebResponse response)
		{
			using(Stream receiveStream = response.GetResponseStream())
			{
				BinaryReader sr = null;

				try
				{
					// Read the entire stream.
					{
						sr = new BinaryReader(receiveStream);

						if(response.ContentLength >= 0)
						{
							return sr.ReadBytes((int) response.ContentLength);
						}
					}
			
					{
						MemoryStream stm = new MemoryStream();
						byte[ ] buf = new byte[4096];
						int count ;

						do
						{
							count = sr.Read(buf, 0, buf.Length);

							if(count > 0)
								stm.Write(buf, 0, count);
						} while(count > 0);

						stm.Seek(0, SeekOrigin.Begin);

						return stm.ToArray();
					}
				}
				finally
				{
					// Closing the BinaryReader also closes the response stream it wraps.
					if(sr != null)
						sr.Close();
				}
			}
		}
		#endregion	
	}
}
