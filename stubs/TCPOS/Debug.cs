// Stand-in for the TCPOS host: trace log (stderr, or the file named by the environment variable TCPOS_LOG)
using System;
using System.IO;

namespace TCPOS.Debug
{
	public static class Trace
	{
		static readonly object sync = new object();

		public static void Trc(string fmt, params object[] args) => Write("TRC", Format(fmt, args));

		public static void Log(string fmt, params object[] args) => Write("LOG", Format(fmt, args));

		public static void LogException(Exception exc) => Write("EXC", exc.ToString());

		public static void LogException(Exception exc, string extra, bool withStack) => Write("EXC", extra + ": " + (withStack ? exc.ToString() : exc.Message));

		public static void Assert(bool condition, string message)
		{
			if (!condition)
				Write("ASSERT", message);
		}

		static string Format(string fmt, object[] args) => args == null || args.Length == 0 ? fmt : string.Format(fmt, args);

		static void Write(string kind, string text)
		{
			string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, kind, text);
			string file = Environment.GetEnvironmentVariable("TCPOS_LOG");
			lock (sync)
			{
				if (string.IsNullOrEmpty(file))
					Console.Error.WriteLine(line);
				else
					File.AppendAllText(file, line + Environment.NewLine);
			}
		}
	}
}
