// The example till and the printer stand-in, started in-process the way the README starts them, and the helpers the tests share.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FiscalPrinterEpsonFP90III;
using FP90IIIPrinter;
using TCPOS.Utilities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

sealed class TestTill : IDisposable
{
	public readonly Printer Printer;
	public readonly Till.Till Till;
	public readonly string Started;   // what the till wrote on the console while it started (a network device checks the VAT table then)
	readonly string dir = Path.Combine(Path.GetTempPath(), "fp90test-" + Guid.NewGuid().ToString("N"));

	// transport "ADDRESS" (network) or "PORT" (serial); answers are what MsgQuestion reads; settings are more ini lines "key=value".
	public TestTill(string transport, PrinterOptions options = null, string answers = "", params string[] settings)
	{
		// MsgQuestion reads the console, so the answers must be in place before the till starts
		// and asks anything.
		Console.SetIn(new StringReader(answers));
		FiscalDevice.MaxRetrycounter = 1;   // the driver keeps these for the whole process: each till starts as in a process of its own
		FiscalDevice.FlagRispostaNear = false;
		FiscalTelematicRecorder.deleteSerialNumber = string.Empty;
		Directory.CreateDirectory(dir);
		options = options ?? new PrinterOptions();
		options.Output = null;
		Printer = new Printer(options);
		Printer.Start();
		var section = new IniValue("Test");
		section.Set(transport, transport == "PORT" ? Printer.SerialAddress : Printer.HttpAddress);
		section.Set("Operator", "1");
		// Each setting is cut at '=': a value containing '=' loses everything after its second
		// '=', and a setting without '=' throws.
		foreach (string setting in settings)
			section.Set(setting.Split('=')[0], setting.Split('=')[1]);
		Till.Till till = null;
		// The till is assigned inside the action so that its start-up messages land in Started.
		Started = Output(() => till = new Till.Till(Path.Combine(dir, "till.db"), section));
		Till = till;
	}

	// Runs the commands and returns what they wrote on the console (the till's and the host's messages). After a "close"
	// it waits for the transaction to go: a plug-in may close it again on its own thread.
	public string Run(params string[] commands) => Output(() =>
	{
		foreach (string c in commands)
			Till.Execute(c);
		// Waits at most 100 × 50 ms = 5 s, and only when the last command is "close"; with no
		// commands at all, Last() throws.
		for (int i = 0; i < 100 && commands.Last() == "close" && Till.BL.CurrentTransaction != null; i++)
			Thread.Sleep(50);
	});

	// What the action writes on the console.
	public static string Output(Action action)
	{
		TextWriter console = Console.Out;
		var output = new StringWriter();
		Console.SetOut(output);
		try { action(); }
		finally { Console.SetOut(console); }
		return output.ToString();
	}

	// The printer's journal documents of a kind (all of them without one), in print order.
	public FiscalDocument[] Documents(DocKind? kind = null) => Printer.Journal.Documents.Where(d => kind == null || d.Kind == kind).ToArray();

	// The document's printed lines, trimmed.
	public static string[] Lines(FiscalDocument d) => d.Text.Split('\n').Select(l => l.Trim()).ToArray();

	// Plays the user on the next form T shown on this thread: the action types into its controls and clicks its buttons.
	public static void OnForm<T>(Action<Control.ControlCollection> user) where T : Form
	{
		// A WinForms timer ticks on this thread's message loop, so it fires only while a modal
		// form shown by this thread pumps messages.
		var timer = new System.Windows.Forms.Timer { Interval = 100 };
		timer.Tick += (s, e) =>
		{
			T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
			if (form == null)
				return;
			// Disposed before acting, so a later tick cannot handle the same form again.
			timer.Dispose();
			bool answered = false;
			// Answered only if the clicks set a DialogResult.
			try { user(form.Controls); answered = form.DialogResult != DialogResult.None; }
			finally { if (!answered) form.Close(); }   // a form left open would hang the test
			if (!answered)
				throw new InvalidOperationException(typeof(T).Name + " left open");
		};
		timer.Start();
	}

	public static void Click(Control button) => ((Button)button).PerformClick();

	public void Dispose()
	{
		// The database lives in dir, so it is released before the directory is deleted.
		Till.DB.Dispose();
		Printer.Stop();
		// A file still held leaves the temporary directory behind rather than failing the test.
		try { Directory.Delete(dir, true); } catch (IOException) { }
	}
}
