// Example till: mono Till.exe [--section Network|Serial] [--ini till.ini] [--db till.db]; then one command a line (help).
using System;
using System.IO;
using TCPOS.Utilities;

namespace Till
{
	static class Program
	{
		[STAThread]
		static int Main(string[] args)
		{
			string section = "Network", ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "till.ini"), db = "till.db";
			// Arguments are read as flag/value pairs: an unknown flag skips its pair, and a
			// trailing flag with no value is ignored, so "--db" alone keeps "till.db".
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				if (args[i] == "--section") section = args[i + 1];
				else if (args[i] == "--ini") ini = args[i + 1];
				else if (args[i] == "--db") db = args[i + 1];
			}
			// Startup stops with an ArgumentException when IniValue.Load returns null for the
			// chosen section.
			var till = new Till(db, IniValue.Load(ini, section) ?? throw new ArgumentException("No section [" + section + "] in " + ini));
			Console.WriteLine("till ready: printer {0}; type help", till.Printer.GetType().Name);
			string line;
			Console.Write("> ");
			// The loop ends at end of input or when Execute returns false; a failing command
			// prints its message and the loop prompts again.
			while ((line = Console.ReadLine()) != null)
			{
				try
				{
					if (!till.Execute(line))
						break;
				}
				catch (Exception e)
				{
					Console.WriteLine("error: " + e.Message);
				}
				Console.Write("> ");
			}
			return 0;
		}
	}
}
