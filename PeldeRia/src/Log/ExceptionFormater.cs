/*
 * Turns an exception and its chain of inner exceptions into a multi-line text report. A header
 * gives the outermost message, the current time, the machine and application-domain names, and any
 * supplied properties. Each exception in the chain then gets a numbered section listing its type
 * and every public property read by reflection, followed by its stack trace when there is one. The
 * loop follows InnerException until it is null, so a chain of three exceptions yields sections 1)
 * to 3).
 */
using System;
using System.Collections.Specialized;
using System.Text;

namespace PeldeRia.Log
{
	public class ExceptionFormater
	{
		const String TEXT_SEPARATOR = "---------------------------------------";

		public static string Format(Exception currentException)
		{
			return Format(currentException, null);
		}
		/// <summary>
		/// currentException must not be null, because its Message is read before any check.
		/// </summary>
		public static string Format(Exception currentException, NameValueCollection Properties)
		{
			StringBuilder sbResult = new StringBuilder();
			// Only the outermost message appears in this header; inner messages show up through
			// the Message property in their own sections.
			sbResult.AppendFormat("Exception:{0}{1}{1}", currentException.Message, Environment.NewLine);
			sbResult.AppendFormat("************* BEGIN EXCEPTION TRACE ************{0}{0}", Environment.NewLine);
			sbResult.AppendFormat("Time:{0}{1}", DateTime.Now.ToString(), Environment.NewLine);
			sbResult.AppendFormat("MachineName:{0}{1}", Environment.MachineName, Environment.NewLine);
			sbResult.AppendFormat("AppDomainName:{0}{1}", AppDomain.CurrentDomain.FriendlyName, Environment.NewLine);
			
			if (Properties != null)
			{
				foreach (string key in Properties.Keys)
					sbResult.AppendFormat("Property[{0}]:{1}{2}", key, Properties[key], Environment.NewLine);
			}

			int level = 1;
			do
			{
				// For level 2 this writes two newlines, then 2) Exception Information, then a
				// newline and the separator line.
				sbResult.AppendFormat("{0}{0}{1}) Exception Information{0}{2}", Environment.NewLine, level.ToString(),
					TEXT_SEPARATOR);
				sbResult.AppendFormat("{0}Exception Type: {1}", Environment.NewLine, currentException.GetType().FullName);

				System.Reflection.PropertyInfo[] pis = currentException.GetType().GetProperties();
				// Each getter is invoked through reflection, and a getter that throws propagates
				// out of Format because nothing here catches it.
				for (int i = 0; i < pis.Length; i++)
				{
					//Skip InnerException.  It is processed already and we need to stay one level only.
					//Skip StackTrace.  Just do this once at the end.
					if (pis[i].Name != "InnerException" && pis[i].Name != "StackTrace")
						if (pis[i].GetValue(currentException, null) == null)
							sbResult.AppendFormat("{0}{1}: NULL", Environment.NewLine, pis[i].Name);
						else
							sbResult.AppendFormat("{0}{1}: {2}", Environment.NewLine, pis[i].Name, 
								pis[i].GetValue(currentException, null));
				}

				if (currentException.StackTrace != null)
				{
					sbResult.AppendFormat("{0}{0}StackTrace Information{0}{1}", Environment.NewLine, TEXT_SEPARATOR);
					sbResult.AppendFormat("{0}{1}", Environment.NewLine, 
						currentException.StackTrace);
				}

				currentException = currentException.InnerException;
				level++;

			} while (currentException != null);
			sbResult.AppendFormat("{0}{0}*************   END EXCEPTION TRACE ************{0}{0}", Environment.NewLine);

			return sbResult.ToString();
		}
	}
}
