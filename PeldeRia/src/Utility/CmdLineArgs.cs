using System;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

namespace PeldeRia.Utility
{
	/// <summary>
	/// 命令列參數解譯器
	/// </summary>
	public class CmdLineArgs
	{
		// Variables
		StringDictionary Parameters;

		/// <summary>
		/// 命令列參數解譯器【在 Main(string[] args) 函數中取得命令列參數】
		/// </summary>
		/// <param name="Args">命令列參數陣列</param>
		public CmdLineArgs(string[] Args) 
		{
			Parameters = new StringDictionary();
			// Splits a leading -, -- or / from the name, then at the first = or :, giving at most
			// three parts.
			Regex Spliter = new Regex(@"^-{1,2}|^/|=|:",
				RegexOptions.IgnoreCase|RegexOptions.Compiled);

			Regex Remover = new Regex(@"^['""]?(.*?)['""]?$",
				RegexOptions.IgnoreCase|RegexOptions.Compiled);
            
			string Parameter = null;
			string[] Parts;
            
			// A first value wins: repeated parameters are ignored. A flag with no value gets
			// "true".
			foreach(string Txt in Args) 
			{
				// Look for new parameters (-,/ or --) and a possible enclosed value (=:)
				Parts = Spliter.Split(Txt,3);
				// A word with no leading -, -- or / that follows a parameter is its whole value,
				// colons and equal signs included, e.g. "/at 10:30".
				if (Parameter != null && Parts[0] != "")
					Parts = new string[] { Txt };

				switch(Parts.Length)
				{
					// Found a value (for the last parameter found (space separator))
					case 1:
						// A bare word is the value of the parameter just before it; a word with no
						// pending parameter is dropped.
						if (Parameter != null) 
						{
							if (!Parameters.ContainsKey(Parameter)) 
							{
								// Strips one optional leading and one optional trailing quote, so
								// "abc" becomes abc.
								Parts[0] = Remover.Replace(Parts[0], "$1");
								Parameters.Add(Parameter, Parts[0]);
							}
							Parameter = null;
						}
						break;
					// Found just a parameter
					case 2:
						// The last parameter is still waiting. With no value, set it to true.
						if (Parameter != null) 
						{
							if (!Parameters.ContainsKey(Parameter)) 
								Parameters.Add(Parameter, "true");
						}
						Parameter = Parts[1];
						break;
						// Parameter with enclosed value
					case 3:
						// The last parameter is still waiting. With no value, set it to true.
						if (Parameter != null) 
						{
							if (!Parameters.ContainsKey(Parameter)) 
								Parameters.Add(Parameter, "true");
						}
						Parameter = Parts[1];
						// Remove possible enclosing characters (",')
						if (!Parameters.ContainsKey(Parameter)) 
						{
							Parts[2] = Remover.Replace(Parts[2], "$1");
							Parameters.Add(Parameter, Parts[2]);
						}
						Parameter = null;
						break;
				}
			}
			// In case a parameter is still waiting
			if(Parameter != null) 
			{
				if (!Parameters.ContainsKey(Parameter)) 
					Parameters.Add(Parameter, "true");
			}
		}

		/// <summary>
		/// 用參數名稱取得命令列中的參數值
		/// <para>【若命令列中的參數值為 "True|False" 之類的，可用來檢查 "-?"/"-H"/"-h"】</para>
		/// </summary>
		/// <returns>參數值</returns>
		public string this [string Param] 
		{
			get 
			{
				// StringDictionary lowercases keys, so lookups ignore case; a missing name returns
				// null.
				return(Parameters[Param]);
			}
		}
	}
}
