/*
 * Builds and reads back a small XML record of an alert. ToString writes an Alert element holding
 * the creation time, machine, application, message and auxiliary text, XML-encoding each text
 * field. Parse loads such a string into a new entry. Both directions use the yyyyMMdd-HHmmss
 * pattern, so a written entry parses back to the same second. Parse returns null instead of
 * throwing when the text is not well-formed XML, the root is not Alert, or the date does not match
 * the pattern.
 */
using System;

namespace PeldeRia.Log
{
	public class AlertEntry
	{
		public DateTime CreateTime = DateTime.Now;
		public string MachineName = Environment.MachineName;
		public string AppName = "";
		public string Message = "";
		public string AuxData = "";
		public override string ToString()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("<Alert>");
			sb.AppendFormat("<CreateTime>{0:yyyyMMdd-HHmmss}</CreateTime>", CreateTime);
			sb.AppendFormat("<MachineName>{0}</MachineName>", Utility.XmlUtil.XmlEncode(MachineName));
			sb.AppendFormat("<AppName>{0}</AppName>", Utility.XmlUtil.XmlEncode(AppName));
			sb.AppendFormat("<Message>{0}</Message>", Utility.XmlUtil.XmlEncode(Message));
			sb.AppendFormat("<Aux>{0}</Aux>", Utility.XmlUtil.XmlEncode(AuxData));
			sb.Append("</Alert>");
			
			return sb.ToString();
		}

		public static AlertEntry Parse(string str)
		{
			try
			{
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				doc.LoadXml(str);
				System.Xml.XmlElement root = doc.DocumentElement;
				if (root.Name != "Alert")
					return null;

				AlertEntry entry = new AlertEntry();
				string strDate = Utility.XmlUtil.GetNodeValue_String(root, "CreateTime");
				// An empty CreateTime keeps the DateTime.Now value set when the entry was
				// constructed, instead of letting ParseExact fail.
				if (strDate != "")
					entry.CreateTime = DateTime.ParseExact(strDate, "yyyyMMdd-HHmmss", null);
				entry.MachineName = Utility.XmlUtil.GetNodeValue_String(root, "MachineName");
				entry.AppName = Utility.XmlUtil.GetNodeValue_String(root, "AppName");
				entry.Message = Utility.XmlUtil.GetNodeValue_String(root, "Message");
				entry.AuxData = Utility.XmlUtil.GetNodeValue_String(root, "Aux");
				return entry;
			}
			catch
			{
				return null;
			}
		}
	}
}
