// The example till and the printer stand-in, started in-process the way the README starts them.
using System;
using System.IO;
using FP90IIIPrinter;
using TCPOS.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

sealed class TestTill : IDisposable
{
	public readonly Printer Printer;
	public readonly Till.Till Till;
	readonly string dir = Path.Combine(Path.GetTempPath(), "fp90test-" + Guid.NewGuid().ToString("N"));

	// transport "ADDRESS" (network) or "PORT" (serial); answers are what MsgQuestion reads; settings are more ini lines "key=value".
	public TestTill(string transport, PrinterOptions options = null, string answers = "", params string[] settings)
	{
		Console.SetIn(new StringReader(answers));
		Directory.CreateDirectory(dir);
		options = options ?? new PrinterOptions();
		options.Output = null;
		Printer = new Printer(options);
		Printer.Start();
		var section = new IniValue("Test");
		section.Set(transport, transport == "PORT" ? Printer.SerialAddress : Printer.HttpAddress);
		section.Set("Operator", "1");
		foreach (string setting in settings)
			section.Set(setting.Split('=')[0], setting.Split('=')[1]);
		Till = new Till.Till(Path.Combine(dir, "till.db"), section);
	}

	public void Dispose()
	{
		Till.DB.Dispose();
		Printer.Stop();
		try { Directory.Delete(dir, true); } catch (IOException) { }
	}
}
