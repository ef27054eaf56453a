/*
 * Holds one log record: a level, an optional exception, a message and optional name/value
 * properties. ToString prefers the ExceptionFormater report when there is an exception; otherwise
 * it gives the message followed by one Property:[key]=[value] line per property.
 */
using System;
using System.Collections.Specialized;

namespace PeldeRia.Log
{
	public class LogEntry
	{
		public int Level = LEVEL_INFO;
		public Exception Except = null;
		public string Message = "";
		public NameValueCollection Properties = null;

		public const int LEVEL_INFO = 0;
		public const int LEVEL_ERROR = 1;
		public const int LEVEL_FATAL = 2;
		public override string ToString()
		{
			if (Except != null)
			{
				return ExceptionFormater.Format(Except, Properties);
			}
			else
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				sb.Append(Message);

				if (Properties != null)
				{
					sb.Append(Environment.NewLine);
					foreach (string key in Properties.Keys)
						sb.AppendFormat("Property:[{0}]=[{1}]{2}", key, Properties[key], Environment.NewLine);
				}
				return sb.ToString();
			}
		}
	}
}
