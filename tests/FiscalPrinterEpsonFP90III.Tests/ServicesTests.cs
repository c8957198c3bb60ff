// Invoices, reports and the printer's own services, typed into the example till.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FiscalPrinterEpsonFP90III;
using FP90IIIPrinter;
using Xunit;

public class ServicesTests
{
	// With PrintInvoices the device is the slip printer; the invoice slip prints as non-fiscal lines, twice with rt_enable_double_invoice=1.
	[Fact]
	public void InvoiceSlipPrintsTwiceWithDoubleInvoice()
	{
		using (var t = new TestTill("ADDRESS", null, "", "PrintInvoices=true"))
		{
			t.Run("login 1");
			// The flag is set after login and still doubles the slip, so it is read when the slip
			// prints.
			t.Till.DB.ExecuteScript("update rt_setup set rt_enable_double_invoice = 1 where id = 1");
			Assert.Contains("slip printed", t.Run("slip FATTURA N. 7|Cliente Rossi"));
			Assert.Equal(2, t.Documents(DocKind.NonFiscal).Count(d => d.Text.Contains("\nFATTURA N. 7\nCliente Rossi\n")));
		}
	}

	// Electronic journal by date and fiscal-memory reports by date and by number print; the journal by number is not supported.
	[Fact]
	public void ReportsPrintAndJournalByNumberIsNotSupported()
	{
		using (var t = new TestTill("PORT"))
		{
			string today = DateTime.Today.ToString("ddMMyyyy", CultureInfo.InvariantCulture);
			// Only "ej num" is unsupported. The other three commands each print a report.
			string output = t.Run("login 1", "ej " + today + " " + today, "ej num 1 2", "report date " + today + " " + today, "report num 1 2");
			Assert.Contains("[ERROR] Funzione non supportata dalla stampante", output);
			string day = DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
			Assert.Equal(new[] { "GIORNALE ELETTRONICO DAL " + day + " AL " + day, "LETTURA MEMORIA FISCALE DAL " + day + " AL " + day, "LETTURA MEMORIA FISCALE DA Z 0001 A Z 0002" },
				t.Documents(DocKind.Report).Select(d => d.Title));
		}
	}

	// The reprint of an invoice is left to the printer, which reprints its last document (104701).
	[Fact]
	public void InvoiceReprintIsDoneByThePrinter()
	{
		using (var t = new TestTill("ADDRESS"))
		{
			Assert.Contains("reprinted by the printer", t.Run("login 1", "article 1", "payment 1", "close", "reprint 1"));
			Assert.StartsWith("=== RISTAMPA DOCUMENTO COMMERCIALE 0001-0001", t.Documents(DocKind.Reprint).Single().Text);
		}
	}

	// The drawer opens and reads open (1050, 1074); the display shows two lines (1062), nothing with DisplayEnabled=false.
	[Theory, InlineData("true", 1), InlineData("false", 0)]
	public void DrawerOpensAndDisplayShowsTwoLinesUnlessDisabled(string displayEnabled, int shown)
	{
		using (var t = new TestTill("PORT", null, "", "DisplayEnabled=" + displayEnabled))
		{
			Assert.Contains("drawer open: True", t.Run("login 1", "drawer", "drawer state", "display Totale|1,20"));
			// Some documents have no title, so the null-conditional keeps them out.
			Assert.Equal(Enumerable.Repeat("DISPLAY: Totale / 1,20", shown), t.Documents().Where(d => d.Title?.StartsWith("DISPLAY") == true).Select(d => d.Title));
		}
	}

	// A non-fiscal slip prints its text lines, and its <barcode …>CODE</barcode> lines as barcodes (ESC/POS over either transport).
	[Theory, InlineData("ADDRESS"), InlineData("PORT")]
	public void NonFiscalSlipPrintsTextAndBarcodes(string transport)
	{
		using (var t = new TestTill(transport))
		{
			t.Run("login 1", "nonfiscal riga uno|<barcode type=\"ean\" hri=\"1\">123456789012</barcode>");
			string slip = t.Documents(DocKind.NonFiscal).Single().Text;
			Assert.Contains("\nriga uno\n", slip);
			Assert.Contains("[BARCODE 0x43 123456789012]", slip);
		}
	}

	// A non-fiscal slip with the printer refusing to close it (1065): the driver gives up after three tries.
	[Fact]
	public void SlipThePrinterWillNotCloseIsTriedThreeTimes()
	{
		using (var t = new TestTill("PORT", new PrinterOptions { RefuseCommands = "1065" }))
		{
			// The flag is static and outlives other tests, so it is reset here.
			FiscalDevice.flagDocFiscalOK = false;   // no receipt printed yet, as in a till just started
			Assert.Equal(3, Regex.Matches(t.Run("login 1", "nonfiscal riga uno"), "Errore stampante #17").Count);
		}
	}

	// On the network with the printer switched off: the slip is sent a few times, then the error is shown and the till goes on.
	[Fact]
	public void NonFiscalSlipToASilentPrinterEnds()
	{
		using (var t = new TestTill("ADDRESS"))
		{
			t.Run("login 1");
			t.Printer.Stop();
			Assert.EndsWith("[ERROR] Il registratore fiscale non risponde", t.Run("nonfiscal riga uno").Trim());
		}
	}

	// At start the driver voids the receipt left open and checks the electronic journal, formatting it when asked to.
	[Fact]
	public void StartClearsAnOpenDocumentAndFormatsTheElectronicJournal()
	{
		// "y" answers the question whether to format the full journal.
		using (var t = new TestTill("PORT", new PrinterOptions { OpenDocument = true, DgfeFull = true }, "y\n"))
		{
			t.Run("login 1");
			Assert.Single(t.Documents(DocKind.Aborted));
			Assert.Contains(t.Documents(), d => d.Title == "GIORNALE ELETTRONICO (DGFE) INIZIALIZZATO");
		}
	}

	// On the network: before a slip the driver closes the non-fiscal document left open; the printer, silent, does not
	// close it: the driver gives up after three tries (the printer answers again from then on and refuses the slip).
	[Fact]
	public void OpenNonFiscalDocumentThatTheSilentPrinterDoesNotCloseIsGivenUp()
	{
		using (var t = new TestTill("ADDRESS"))
		{
			t.Run("login 1");
			// This leaves a non-fiscal document open, which the driver must close before the slip.
			t.Printer.Execute("106301");
			// When the driver traces command 1065, the printer goes silent until the driver traces
			// "Too many retry".
			string output = RunOn(t, true, "command=\"1065\"", () => Silent(t, "Too many retry"), "nonfiscal riga uno");
			Assert.Equal(3, output.Split('\n').Count(l => l.StartsWith("[ERROR] Il registratore fiscale non risponde")));
		}
	}

	// The host asks the device before a delete mode or a function and refuses the unsupported ones with the device's message.
	[Theory]
	[InlineData("storno 1 TransactionRestored", "This operation is not supported by fiscal device\nrefused")]
	[InlineData("function TotalRefund", "Fiscal device cannot handle negative articles,\r\nplease use functions from the reversal family to return articles\nfunction refused")]
	public void UnsupportedDeleteModeOrFunctionIsRefusedWithTheDeviceMessage(string command, string message)
	{
		using (var t = new TestTill("ADDRESS"))
			Assert.Contains("[WARNING] " + message, t.Run("login 1", command).Replace(Environment.NewLine, "\n"));
	}

	// Paper near end shows the driver's countdown warning on each receipt, then asks for the paper to be changed; the
	// receipts are printed. A printer error shows its message.
	[Theory]
	[InlineData("ADDRESS")]
	[InlineData("PORT")]
	public void PaperNearEndWarnsAndAPrinterErrorShowsItsMessage(string transport)
	{
		// With NearEndReceipts=2 the warning counts down 1, then 0, then asks for the paper. "y"
		// answers to go on.
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,4", PaperNearEnd = true }, "y\n", "NearEndReceipts=2"))
		{
			Assert.Contains("[ERROR] Errore stampante #12\nDati inesistenti", t.Run("login 1", "reprint 1"));   // no document yet
			string output = t.Run("article 1", "payment 1", "close") + t.Run("article 3", "payment 1", "close");
			// "aper" and "arta" match both Paper/paper and Carta/carta.
			string[] paper = output.Replace(Environment.NewLine, "\n").Split('\n').Where(l => l.Contains("aper") || l.Contains("arta")).ToArray();
			Assert.Equal(new[] { "[WARNING] Paper is going to finish. Please change paper as soon as possible (1 docs)",
				"[WARNING] Paper is going to finish. Please change paper as soon as possible (0 docs)", "[INFO] Cambiare la carta!!",
				"[ASK] Carta non sostituita vuoi cmq continuare? [y/n]" }, paper);
			Assert.Equal(2, t.Documents(DocKind.Sale).Length);
		}
	}

	// Paper near end on the network: the printer does not answer the status asked after "Cambiare la carta!!" (it answers again from the
	// driver's next command on): the driver stops asking and the sale closes.
	[Fact]
	public void PaperStatusNotAnsweredAfterTheChangePaperMessage()
	{
		using (var t = new TestTill("ADDRESS", new PrinterOptions { Vat = "22,10,4", PaperNearEnd = true }, "", "NearEndReceipts=1"))
		{
			t.Run("login 1", "article 1", "payment 1");
			// The host's change-paper message silences the printer until the driver sends 2052.
			string output = RunOn(t, false, "[INFO] Cambiare la carta!!", () => Silent(t, "command=\"2052\""), "close");
			Assert.EndsWith("[ERROR] Il registratore fiscale non risponde\nclosed: transaction 1, fiscal document 1-0001, 1-0001", output.Replace(Environment.NewLine, "\n").Trim());
			Assert.Single(t.Documents(DocKind.Sale));
		}
	}

	// Runs the commands as TestTill.Run does; the first line that the host shows (trace false) or that the driver traces
	// (trace true: on Console.Error, TCPOS_LOG unset) holding the text runs the action.
	static string RunOn(TestTill t, bool trace, string text, Action action, params string[] commands) => TestTill.Output(() =>
	{
		// Only the original error writer is kept. Restoring it in finally also drops the wrappers
		// Silent pushes onto Console.Error.
		TextWriter error = Console.Error;
		if (trace)
			Console.SetError(new On(error, text, action));
		else
			Console.SetOut(new On(Console.Out, text, action));
		try { foreach (string c in commands) t.Till.Execute(c); }
		finally { Console.SetError(error); }
	});

	// The printer stops answering until the driver traces the text.
	static void Silent(TestTill t, string until)
	{
		// Keeping the HTTP address lets the driver reach the printer at the same port after Start.
		t.Printer.Options.Http = t.Printer.HttpAddress;   // it starts again on the same port
		t.Printer.Stop();
		// The restart is chained onto the current error writer and fires when the driver traces
		// the text.
		Console.SetError(new On(Console.Error, until, t.Printer.Start));
	}

	// A console that passes each line on and runs the action on the first line holding the text.
	sealed class On : TextWriter
	{
		readonly TextWriter next;
		readonly string text;
		Action action;

		public On(TextWriter next, string text, Action action) { this.next = next; this.text = text; this.action = action; }

		public override System.Text.Encoding Encoding => next.Encoding;

		/// <summary>
		/// Write(string) falls through to this method, so only text that reaches WriteLine(string)
		/// is matched.
		/// </summary>
		public override void Write(char value) => next.Write(value);

		public override void WriteLine(string value)
		{
			next.WriteLine(value);
			if (action == null || value == null || !value.Contains(text))
				return;
			// The action is cleared before it runs, so lines it writes cannot run it again and it
			// fires only once.
			Action run = action;
			action = null;
			run();
		}
	}
}
