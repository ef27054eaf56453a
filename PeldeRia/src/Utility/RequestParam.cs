/*
 * Reads typed values from an ASP.NET request by name. GetString is the base: it tries the request
 * indexer, which searches the query string, form, cookies and server variables, then the headers,
 * then the default. GetInt and GetDate parse its result and return their default on any failure.
 */
using System;
using System.Web;

namespace PeldeRia.Utility
{
	/// <summary>
	/// Summary description for RequestParam.
	/// </summary>
	public class RequestParam
	{
        public static DateTime GetDate(HttpRequest request, string strParam)
        {
            return GetDate(request, strParam, DateTime.MinValue);
        }
        public static DateTime GetDate(HttpRequest request, string strParam, DateTime tDefault)
        {
            try
            {
                // ParseExact needs a four-digit year and a two-digit month and day; with a null
                // provider the current culture applies, and its date separator stands in for the
                // slash. A missing parameter gives an empty string, which fails and yields
                // tDefault.
                return DateTime.ParseExact(GetString(request, strParam), "yyyy/MM/dd", null);
            }
            catch
            {
                return tDefault;
            }
        }
        public static int GetInt(HttpRequest request, string strParam)
        {
            return GetInt(request, strParam, 0);
        }
        public static int GetInt(HttpRequest request, string strParam, int nDefault)
        {
            try
            {
                return Int32.Parse(GetString(request, strParam));
            }
            catch
            {
                return nDefault;
            }
        }
        public static string GetString(HttpRequest request, string strParam)
        {
            return GetString(request, strParam, "");
        }
        public static string GetString(HttpRequest request, string strParam, string strDefault)
        {
            string sValue = request[strParam];
            if (sValue == null)
            {
                sValue = request.Headers[strParam];
                if (sValue == null)
                    sValue = strDefault;
            }
            return sValue;
        }
	}
}
