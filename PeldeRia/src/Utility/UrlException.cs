/*
 * Exception that records the URL of a failed request; UrlHelper uses it to wrap every failure of
 * its HTTP calls.
 */
namespace PeldeRia.Utility
{
	using System;

	/// <summary>
	///    <para>
	/// Summary description for UrlException.
	///    </para>
	/// </summary>
	public class UrlException: System.Exception
	{
		#region Protected Fileds
		protected string	m_strUrl;
		#endregion 

		#region Protected Properties
		public string Url
		{
			get => m_strUrl;
			set => m_strUrl = value;
		}
		#endregion 

		#region Constructor
		/// <summary>
		/// The message is copied from the inner exception.
		/// </summary>
		public UrlException(string strUrl, 
			Exception innerException):
			base(innerException.Message, innerException)
		{
			m_strUrl = strUrl;
		}
		#endregion 
	}
}
