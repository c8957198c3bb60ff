// Stand-in for the TCPOS host: conversions that never throw, SQL literals, the XML writer of printer/DB images
using System;
using System.Globalization;
using System.Text;
using System.Xml;

namespace TCPOS.DbHelper
{
	public static class SafeConvert
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		public static int ToInt32(object o)
		{
			try
			{
				if (o is string s)
					return int.TryParse(s.Trim(), NumberStyles.Integer, Inv, out int i) ? i
						: decimal.TryParse(s.Trim(), NumberStyles.Number, Inv, out decimal d) ? (int)d : 0;
				return o == null || o is DBNull ? 0 : Convert.ToInt32(o, Inv);
			}
			catch (Exception) { return 0; }
		}

		public static decimal ToDecimal(object o)
		{
			try
			{
				if (o is string s)
					return decimal.TryParse(s.Trim(), NumberStyles.Number, Inv, out decimal d) ? d : 0m;
				return o == null || o is DBNull ? 0m : Convert.ToDecimal(o, Inv);
			}
			catch (Exception) { return 0m; }
		}

		public static bool ToBoolean(object o)
		{
			if (o is bool b)
				return b;
			if (o is string s && bool.TryParse(s.Trim(), out b))
				return b;
			return ToDecimal(o) != 0m;
		}

		public static string ToString(object o)
		{
			if (o == null || o is DBNull)
				return "";
			return o is IFormattable f ? f.ToString(null, Inv) : o.ToString();
		}

		public static DateTime ToDate(object o) => ToDate(o, DateTime.MinValue);

		public static DateTime ToDate(object o, DateTime defaultValue)
		{
			if (o is DateTime dt)
				return dt;
			if (o is string s && (DateTime.TryParse(s.Trim(), Inv, DateTimeStyles.None, out dt)
				|| DateTime.TryParseExact(s.Trim(), new[] { "ddMMyy", "ddMMyyyy" }, Inv, DateTimeStyles.None, out dt)))   // also the dates of the keypads and forms
				return dt;
			return defaultValue;
		}

		public static bool IsNumeric(this int value, bool zeroIsValid = false) => zeroIsValid || value != 0;

		public static bool IsDateTime(this DateTime value, bool minValueIsValid = false) => minValueIsValid || value != DateTime.MinValue;
	}

	public static class SqlHelper
	{
		public const string DateFormat = "yyyy-MM-dd HH:mm:ss";

		public static string TO_DATE(DateTime date) => "'" + date.ToString(DateFormat, CultureInfo.InvariantCulture) + "'";

		public static string Quote(string text) => text == null ? "NULL" : "'" + text.Replace("'", "''") + "'";
	}

	public class XmlStringWriter : IDisposable
	{
		readonly StringBuilder buffer = new StringBuilder();
		readonly XmlWriter writer;

		public XmlStringWriter()
		{
			writer = XmlWriter.Create(buffer, new XmlWriterSettings { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment });
		}

		public void WriteStartElement(string name) => writer.WriteStartElement(name);

		public void WriteEndElement() => writer.WriteEndElement();

		public void WriteElement(string name, object value) => writer.WriteElementString(name, Text(value));

		public void WriteAttribute(string name, object value) => writer.WriteAttributeString(name, Text(value));

		public void WriteField(string column, object value) => WriteElement(column, value);

		public void WriteString(string text) => writer.WriteString(text);

		public override string ToString()
		{
			writer.Flush();
			return buffer.ToString();
		}

		public void Dispose() => writer.Dispose();

		public static string Text(object value)
		{
			switch (value)
			{
				case null: return "";
				case DateTime dt: return dt.ToString(SqlHelper.DateFormat, CultureInfo.InvariantCulture);
				case bool b: return b ? "1" : "0";
				default: return SafeConvert.ToString(value);
			}
		}
	}
}
