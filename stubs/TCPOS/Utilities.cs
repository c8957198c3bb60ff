// Stand-in for the TCPOS host: ini sections, string encryption, value serialisation
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace TCPOS.Utilities
{
	public class IniValue
	{
		readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public IniValue(string name) { Name = name; }

		public string Name { get; }

		public ICollection<string> Parameters => values.Keys;

		public string ValueOf(string name) => values.TryGetValue(name, out string v) ? v : null;

		public string ValueOf(string name, string defaultValue) => ValueOf(name) ?? defaultValue;

		public void Set(string name, string value) => values[name] = value;

		// Reads "[section]" and its "key=value" lines from an ini file; null when the section is missing.
		public static IniValue Load(string file, string section)
		{
			IniValue result = null, current = null;
			foreach (string raw in File.ReadAllLines(file))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line[0] == ';' || line[0] == '#')
					continue;
				if (line[0] == '[' && line.EndsWith("]"))
				{
					string name = line.Substring(1, line.Length - 2).Trim();
					current = string.Equals(name, section, StringComparison.OrdinalIgnoreCase) ? (result = result ?? new IniValue(name)) : null;
				}
				else if (current != null && line.IndexOf('=') > 0)
				{
					int eq = line.IndexOf('=');
					current.Set(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
				}
			}
			return result;
		}
	}

	public static class Encryption
	{
		// AES-256 (key = SHA-256 of the pass phrase, host default when null), random IV prepended, Base64 text.
		public static string EncryptString(string plain, string key)
		{
			if (plain == null)
				return null;
			using (var aes = Aes.Create())
			using (var sha = SHA256.Create())
			{
				aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? "TCPOS"));
				aes.GenerateIV();
				byte[] data = Encoding.UTF8.GetBytes(plain);
				using (var enc = aes.CreateEncryptor())
				{
					byte[] cipher = enc.TransformFinalBlock(data, 0, data.Length);
					byte[] all = new byte[aes.IV.Length + cipher.Length];
					aes.IV.CopyTo(all, 0);
					cipher.CopyTo(all, aes.IV.Length);
					return Convert.ToBase64String(all);
				}
			}
		}
	}
}

namespace TCPOS.Serialization
{
	// Keeps one simple value (number, text, date) in a small XML file.
	public class Serializator
	{
		public void Serialize(string file, object value)
		{
			new XElement("value", new XAttribute("type", value.GetType().FullName), Convert.ToString(value, CultureInfo.InvariantCulture)).Save(file);
		}

		public object Deserialize(string file)
		{
			if (!File.Exists(file))
				return null;
			var root = XElement.Load(file);
			return Convert.ChangeType(root.Value, Type.GetType((string)root.Attribute("type")), CultureInfo.InvariantCulture);
		}
	}
}
