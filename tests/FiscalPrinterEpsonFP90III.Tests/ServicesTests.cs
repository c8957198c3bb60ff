// Invoices, reports and the printer's own services (J21, J25-J34), typed into the example till.
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using FiscalPrinterEpsonFP90III;
using FP90IIIPrinter;
using Xunit;

public class ServicesTests
{
	// J21: with PrintInvoices the device is the slip printer; the invoice slip prints as non-fiscal lines, twice with rt_enable_double_invoice=1.
	[Fact]
	public void InvoiceSlipPrintsTwiceWithDoubleInvoice()
	{
		using (var t = new TestTill("ADDRESS", null, "", "PrintInvoices=true"))
		{
			t.Run("login 1");
			t.Till.DB.ExecuteScript("update rt_setup set rt_enable_double_invoice = 1 where id = 1");
			Assert.Contains("slip printed", t.Run("slip FATTURA N. 7|Cliente Rossi"));
			Assert.Equal(2, t.Documents(DocKind.NonFiscal).Count(d => d.Text.Contains("\nFATTURA N. 7\nCliente Rossi\n")));
		}
	}

	// J25, J26: electronic journal by date and fiscal-memory reports by date and by number print; the journal by number is not supported.
	[Fact]
	public void ReportsPrintAndJournalByNumberIsNotSupported()
	{
		using (var t = new TestTill("PORT"))
		{
			string today = DateTime.Today.ToString("ddMMyyyy", CultureInfo.InvariantCulture);
			string output = t.Run("login 1", "ej " + today + " " + today, "ej num 1 2", "report date " + today + " " + today, "report num 1 2");
			Assert.Contains("[ERROR] Funzione non supportata dalla stampante", output);
			string day = DateTime.Today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
			Assert.Equal(new[] { "GIORNALE ELETTRONICO DAL " + day + " AL " + day, "LETTURA MEMORIA FISCALE DAL " + day + " AL " + day, "LETTURA MEMORIA FISCALE DA Z 0001 A Z 0002" },
				t.Documents(DocKind.Report).Select(d => d.Title));
		}
	}

	// J27: the reprint of an invoice is left to the printer, which reprints its last document (104701).
	[Fact]
	public void InvoiceReprintIsDoneByThePrinter()
	{
		using (var t = new TestTill("ADDRESS"))
		{
			Assert.Contains("reprinted by the printer", t.Run("login 1", "article 1", "payment 1", "close", "reprint 1"));
			Assert.StartsWith("=== RISTAMPA DOCUMENTO COMMERCIALE 0001-0001", t.Documents(DocKind.Reprint).Single().Text);
		}
	}

	// J28, J29: the drawer opens and reads open (1050, 1074); the display shows two lines (1062), nothing with DisplayEnabled=false.
	[Theory, InlineData("true", 1), InlineData("false", 0)]
	public void DrawerOpensAndDisplayShowsTwoLinesUnlessDisabled(string displayEnabled, int shown)
	{
		using (var t = new TestTill("PORT", null, "", "DisplayEnabled=" + displayEnabled))
		{
			Assert.Contains("drawer open: True", t.Run("login 1", "drawer", "drawer state", "display Totale|1,20"));
			Assert.Equal(Enumerable.Repeat("DISPLAY: Totale / 1,20", shown), t.Documents().Where(d => d.Title?.StartsWith("DISPLAY") == true).Select(d => d.Title));
		}
	}

	// J30: a non-fiscal slip prints its text lines, and its <barcode …>CODE</barcode> lines as barcodes (ESC/POS over either transport).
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

	// J30 with the printer refusing to close the slip (1065): the driver gives up after three tries.
	[Fact]
	public void SlipThePrinterWillNotCloseIsTriedThreeTimes()
	{
		using (var t = new TestTill("PORT", new PrinterOptions { RefuseCommands = "1065" }))
		{
			FiscalDevice.flagDocFiscalOK = false;   // no receipt printed yet, as in a till just started
			Assert.Equal(3, Regex.Matches(t.Run("login 1", "nonfiscal riga uno"), "Errore stampante #17").Count);
		}
	}

	// J31, J32: at start the driver voids the receipt left open and checks the electronic journal, formatting it when asked to.
	[Fact]
	public void StartClearsAnOpenDocumentAndFormatsTheElectronicJournal()
	{
		using (var t = new TestTill("PORT", new PrinterOptions { OpenDocument = true, DgfeFull = true }, "y\n"))
		{
			t.Run("login 1");
			Assert.Single(t.Documents(DocKind.Aborted));
			Assert.Contains(t.Documents(), d => d.Title == "GIORNALE ELETTRONICO (DGFE) INIZIALIZZATO");
		}
	}

	// J33: the host asks the device before a delete mode or a function and refuses the unsupported ones with the device's message.
	[Theory]
	[InlineData("storno 1 TransactionRestored", "This operation is not supported by fiscal device\nrefused")]
	[InlineData("function TotalRefund", "Fiscal device cannot handle negative articles,\r\nplease use functions from the reversal family to return articles\nfunction refused")]
	public void UnsupportedDeleteModeOrFunctionIsRefusedWithTheDeviceMessage(string command, string message)
	{
		using (var t = new TestTill("ADDRESS"))
			Assert.Contains("[WARNING] " + message, t.Run("login 1", command).Replace(Environment.NewLine, "\n"));
	}

	// J34: paper near end shows the driver's countdown warning on each receipt, then asks for the paper to be changed; the
	// receipts are printed. A printer error shows its message.
	[Theory]
	[InlineData("ADDRESS")]
	[InlineData("PORT")]
	public void PaperNearEndWarnsAndAPrinterErrorShowsItsMessage(string transport)
	{
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,4", PaperNearEnd = true }, "y\n", "NearEndReceipts=2"))
		{
			Assert.Contains("[ERROR] Errore stampante #12\nDati inesistenti", t.Run("login 1", "reprint 1"));   // no document yet
			string output = t.Run("article 1", "payment 1", "close") + t.Run("article 3", "payment 1", "close");
			string[] paper = output.Replace(Environment.NewLine, "\n").Split('\n').Where(l => l.Contains("aper") || l.Contains("arta")).ToArray();
			Assert.Equal(new[] { "[WARNING] Paper is going to finish. Please change paper as soon as possible (1 docs)",
				"[WARNING] Paper is going to finish. Please change paper as soon as possible (0 docs)", "[INFO] Cambiare la carta!!",
				"[ASK] Carta non sostituita vuoi cmq continuare? [y/n]" }, paper);
			Assert.Equal(2, t.Documents(DocKind.Sale).Length);
		}
	}
}
