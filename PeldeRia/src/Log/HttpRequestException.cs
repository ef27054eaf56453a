/*
 * Wraps an exception raised while serving an HTTP request. It keeps the inner exception's message
 * and captures the request path, the query string, the form data as text and the client address.
 * ExceptionFormater lists public properties through reflection, so these four values appear in its
 * report.
 */
using System;
using System.Web;

namespace PeldeRia.Log
{
	public class HttpRequestException : Exception
	{
		protected string m_strPath = null;
		protected string m_strQueryString = null;
		protected string m_strFormString = null;
		protected string m_strClientIP = null;
		public string Path
		{
			get {return m_strPath;}
			set {m_strPath = value;}
		}
		public string QueryString
		{
			get {return m_strQueryString;}
			set {m_strQueryString = value;}
		}
		public string FormString
		{
			get {return m_strFormString;}
			set {m_strFormString = value;}
		}
		public string ClientIP
		{
			get {return m_strClientIP;}
			set {m_strClientIP = value;}
		}

		public HttpRequestException(HttpContext ctx, Exception innerException) : base(innerException.Message, innerException)
		{
			m_strPath = ctx.Request.Path;
			m_strQueryString = ctx.Request.QueryString.ToString();
			m_strFormString = ctx.Request.Form.ToString();
			m_strClientIP = ctx.Request.UserHostAddress;
		}
	}
}
