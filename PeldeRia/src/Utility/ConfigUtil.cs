using System;

namespace PeldeRia.Utility
{
	public class ConfigUtil
	{
		/// <summary>
		/// 讀取組態檔中的參數值
		/// </summary>
		/// <param name="strKey">參數名稱</param>
		/// <returns>參數值</returns>
		static public string GetValue ( string strKey)
		{
			return GetValue ( strKey, "" );
		}

		/// <summary>
		/// 讀取組態檔中的參數值
		/// </summary>
		/// <param name="strKey">參數名稱</param>
		/// <param name="strDefault">預設值</param>
		/// <returns>參數值</returns>
		static public string GetValue ( string strKey, string strDefault )
		{
			// Uses the appSettings section; a key that is missing or empty both give the default.
			string val =System.Configuration.ConfigurationSettings.AppSettings[strKey];
			if (val==null || val=="")
				val = strDefault;
			return val;
		}
		/// <summary>
		/// 讀取組態檔中的參數值
		/// </summary>
		/// <param name="strKey">參數名稱</param>
		/// <returns>參數值</returns>
		static public int GetIntValue ( string strKey )
		{
			return GetIntValue ( strKey, 0 );
		}

		/// <summary>
		/// 讀取組態檔中的參數值
		/// </summary>
		/// <param name="strKey">參數名稱</param>
		/// <param name="nDefault">預設值</param>
		/// <returns>參數值</returns>
		static public int GetIntValue ( string strKey, int nDefault )
		{
			string val =GetValue ( strKey, "");
			
			if ( val== "" )
				return nDefault;

			// A non-numeric value throws FormatException instead of returning the default.
			return Int32.Parse ( val );
		}
	}
}
