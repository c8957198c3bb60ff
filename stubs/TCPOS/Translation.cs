// Stand-in for the TCPOS host: translation (texts are returned as written, formatted with their arguments)
using System;

namespace TCPOS.Translation
{
	[AttributeUsage(AttributeTargets.Field)]
	public class Trl_TAttribute : Attribute
	{
		public Trl_TAttribute(string text) { Text = text; }

		public string Text { get; }
	}

	public static class Trl
	{
		public static string T(string fmt, params object[] args) => args == null || args.Length == 0 ? fmt : string.Format(fmt, args);

		public static string T(this string text) => text;

		public static string TrlEnum(Enum value)
		{
			var field = value.GetType().GetField(value.ToString());
			var attr = field == null ? null : (Trl_TAttribute)Attribute.GetCustomAttribute(field, typeof(Trl_TAttribute));
			return attr != null ? attr.Text : value.ToString();
		}
	}
}
