/*
 * Reads parameters of the current ASP.NET request by name through HttpRequest's indexer and
 * converts them to int, string or date, with or without a fallback value.
 */
namespace PeldeRia.Utility
{
	using System;
	using System.Web;


	/// <summary>
	/// Summary description for WebHelper.
	/// </summary>
	public class WebHelper
	{
		public static HttpRequest CurrentRequest
		{
			get
			{
				HttpContext context = HttpContext.Current;
				return context.Request;
			}
		}

		public static int GetIntParam(string sParamName)
			=> int.Parse(CurrentRequest[sParamName]);

		/// <summary>
		/// Only a missing or empty value yields nDefault; non-numeric text still throws from
		/// int.Parse.
		/// </summary>
		public static int GetIntParam(string sParamName, int nDefault)
		{
			string sResult = CurrentRequest[sParamName];

			if(sResult == null || sResult == "")
				return nDefault;
			else
				return int.Parse(sResult);
		}

		public static string GetStringParam(string sParamName)
		{
			string sResult = CurrentRequest[sParamName];

			if(sResult == null)
				return "";
			else
				return sResult;
		}

		public static DateTime GetDateParam(string sParamName, DateTime dDefault)
		{
			try
			{
				return GetDateParam(sParamName);
			}
			catch(Exception)
			{
				return dDefault;
			}
		}

		/// <summary>
		/// Expects the value to start with eight digits: year in the first four, month in the next
		/// two, day in the next two. A shorter, non-numeric or impossible value throws.
		/// </summary>
		public static DateTime GetDateParam(string sParamName)
		{
			string sDate = CurrentRequest[sParamName];

			int nYear = int.Parse(sDate.Substring(0, 4));
			int nMonth = int.Parse(sDate.Substring(4, 2));
			int nDay = int.Parse(sDate.Substring(6, 2));

			return new DateTime(nYear, nMonth, nDay, 0, 0, 0, 0);
		}
	}
}
