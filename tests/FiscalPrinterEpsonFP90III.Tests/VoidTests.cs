using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using FiscalPrinterEpsonFP90III;
using FP90IIIPrinter;
using Xunit;
using static TestTill;

public class VoidTests
{
	/// <summary>
	/// The same format as the date in the printer's document references.
	/// </summary>
	static readonly string Today = DateTime.Today.ToString("ddMMyyyy");

	// The storno of today's sale (also a partial storno or a DeleteTransaction; also a sale split into a second,
	// subsidized document) is voided by the printer, each document by its own void document, and stored with the
	// void's number; a second storno is refused by the printer's 9205 answer and prints nothing.
	[Theory]
	[InlineData("ADDRESS", "", false)]
	[InlineData("PORT", "", false)]
	[InlineData("PORT", " StornoPartialTransaction", false)]
	[InlineData("PORT", " DeleteTransaction", false)]
	[InlineData("ADDRESS", "", true)]
	[InlineData("PORT", "", true)]
	public void StornoVoidsTheSaleOnce(string transport, string mode, bool split)
	{
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,4" }))
		{
			// The split sale gets a customer and a second payment, which yields a second,
			// subsidized document; the storno runs twice so the second meets the printer's
			// refusal.
			string output = t.Run((split ? new[] { "login 1", "customer 1", "article 2", "article 1", "article 3", "payment 4 5", "payment 1" } : new[] { "login 1", "article 3", "payment 1" })
				.Concat(new[] { "close", "storno 1" + mode, "storno 1" + mode }).ToArray());
			FiscalDocument[] voids = t.Documents(DocKind.Void);
			// References read "kind closing document date serial": one void for a single sale, two
			// consecutive ones for a split sale.
			Assert.Equal(new[] { "VOID 0001 0001 " + Today + " 99IEC123456", "VOID 0001 0002 " + Today + " 99IEC123456" }.Take(split ? 2 : 1), voids.Select(d => d.Reference));
			Assert.Equal(split ? new[] { 2.70m, 5.00m } : new[] { 1m }, voids.Select(d => d.Total));
			Assert.All(t.Documents(DocKind.Sale), d => Assert.True(d.Voided));
			Assert.DoesNotContain("Errore stampante", output);
			Assert.Contains("La stampante non può annullare\r\nil documento selezionato.\r\n receipt already void", output);
			// A single sale is document 1 and its void document 2; a split sale prints documents 1
			// and 2, so its first void is document 3.
			int n = split ? 3 : 2;
			// trans_num 2 is the first storno; the second is refused.
			DataRow storno = t.Till.DB.ExecuteDataTable("select * from transactions where trans_num = 2").Rows[0];
			Assert.Equal(mode == "" ? new object[] { "1-000" + n, 1L, (long)n } : new object[] { "1-0002", DBNull.Value, DBNull.Value },   // the void's numbers: full storno only
				new[] { storno["rt_document_number"], storno["rt_void_fiscal_closing_num"], storno["rt_void_fiscal_bill_num"] });
			// Each sale document keeps the closing and number of its own void: documents 3 and 4.
			if (split)
				Assert.Equal(new[] { "1-0001 1 3", "1-0002 1 4" }, t.Till.DB.ExecuteDataTable("select rt_document_number, rt_void_fiscal_closing_num, rt_void_fiscal_bill_num from trans_rt_fiscal_docs order by rt_document_number")
					.Rows.Cast<DataRow>().Select(r => string.Join(" ", r.ItemArray)));
		}
	}

	// A sale stored a few minutes after midnight is looked for on the printer on the day before too (its RT document
	// bears the printer's date).
	[Fact]
	public void StornoLooksForTheDocumentOfTheDayBeforeJustAfterMidnight()
	{
		using (var t = new TestTill("PORT", new PrinterOptions { Vat = "22,10,4" }))
		{
			t.Run("login 1", "article 3", "payment 1", "close");
			// Single throws unless the one sale left exactly one transaction file.
			string file = Directory.GetFiles(t.Till.DB.LocalDbDirectory, "trans_*.xml").Single();
			var sale = t.Till.DB.LoadTransactionFile(file, t.Till.BL);
			// Stored as tomorrow 00:05, while the printer's document bears today's date, the day
			// before.
			sale.TransDate = DateTime.Today.AddDays(1).AddMinutes(5);
			// Written back so that the storno loads the moved date.
			t.Till.DB.SerializeTransactionToFile(sale, file);
			Assert.DoesNotContain("La stampante non può annullare", t.Run("storno 1"));
		}
	}

	// With the printer stopped: the storno is refused, the printer's 9205 answer missing.
	[Fact]
	public void StornoWithThePrinterStoppedIsRefused()
	{
		using (var t = new TestTill("ADDRESS", new PrinterOptions { Vat = "22,10,4" }))
		{
			t.Run("login 1", "article 3", "payment 1", "close");
			t.Printer.Stop();
			Assert.Contains("La stampante non può annullare", t.Run("storno 1"));
		}
	}

	// Refund of a stored sale (the command typed in either case): the refund document references it.
	[Theory]
	[InlineData("ADDRESS", "refund 1")]
	[InlineData("PORT", "Refund 1")]
	public void RefundReferencesTheSale(string transport, string refund)
	{
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,4" }))
		{
			t.Run("login 1", "article 3", "payment 1", "close", refund);
			Assert.Equal("REFUND 0001 0001 " + Today + " 99IEC123456", t.Documents(DocKind.Refund).Single().Reference);
			Assert.Equal(1m, t.Documents(DocKind.Sale).Single().Refunded);
		}
	}

	// A sale stored while the printer ventilated VAT cannot be voided once it no longer does.
	[Fact]
	public void StornoOfAnotherVentilationIsRefused()
	{
		using (var t = new TestTill("PORT", new PrinterOptions { Vat = "22,10,4" }))
		{
			// The sale is stored under ventilation, and the flag is cleared before the storno.
			t.Printer.State.Ventilation = true;
			t.Run("login 1", "article 3", "payment 1", "close");
			t.Printer.State.Ventilation = false;
			string output = t.Run("login 1", "storno 1");
			Assert.Contains("Regime di ventilazione della vendita diverso dal regime di ventilazione attuale della stampante", output);
			Assert.Contains("refused", output);
			Assert.Empty(t.Documents(DocKind.Void));
		}
	}

	// A return of goods with no source transaction: negative articles only, the original document typed in the form
	// (first left empty: the form warns), checked by the printer and referenced by the refund document.
	[Theory]
	[InlineData("ADDRESS")]
	[InlineData("PORT")]
	public void ReturnWithoutSourceReferencesTheTypedDocument(string transport)
	{
		// The "y" answers the console question asked during the return.
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,4" }, "y\n"))
		{
			t.Run("login 1", "article 3", "payment 1", "close", "article 1", "payment 1", "close");
			// The handler is set up before Run because the form shows while Run is executing the
			// commands.
			OnForm<LotteryRetryOrigTrans>(c =>   // OK with the fields empty, then with closing, document, date and serial filled in
			{
				// First OK with every field empty, which gives the "Dati Mancanti" warning.
				Click(c["btnFind"]);
				c["tbNumChiusura"].Text = "1";
				// Closing 1, document 2 is the second sale (article 1, 1.20), which the refund
				// must reference.
				c["tbNumDoc"].Text = "2";
				c["tbDocDate"].Text = Today;
				c["tbSerialNumber"].Text = "99IEC123456";
				Click(c["btnFind"]);
			});
			// "article 3" is positive, so it is refused with "only negative articles are allowed".
			string output = t.Run("key Return", "article 1 -1", "article 3", "key TransactionVoid", "payment 1", "close");
			Assert.Contains("only negative articles are allowed", output);
			Assert.Contains("Dati Mancanti", output);
			Assert.Equal("REFUND 0001 0002 " + Today + " 99IEC123456", t.Documents(DocKind.Refund).Single().Reference);
			Assert.Equal(1.20m, t.Documents(DocKind.Sale)[1].Refunded);
		}
	}

	// A return of goods with the form never opened: the refund references no document.
	[Theory]
	[InlineData("ADDRESS")]
	[InlineData("PORT")]
	public void ReturnWithNoDocumentTypedReferencesNone(string transport)
	{
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,4" }))
		{
			t.Run("login 1", "key Return", "article 1 -1", "payment 1", "close");
			// With no document typed, closing, number and serial are all filled with nines.
			Assert.Equal("REFUND 9999 9999 " + Today + " 99999999999", t.Documents(DocKind.Refund).Single().Reference);
		}
	}

	// The printer refuses the closes, the driver voids the receipt and, with rt_automatic_storno = 1, the host stores
	// the storno, voided on the printer too.
	[Fact]
	public void ReceiptThePrinterCannotCloseIsStornoed()
	{
		// Three refused closes, then the printer accepts.
		using (var t = new TestTill("PORT", new PrinterOptions { Vat = "22,10,4", RefuseCloses = 3 }))
		{
			// Set before the sale, so the host stores the storno itself.
			t.Till.DB.ExecuteScript("update rt_setup set rt_automatic_storno = 1 where id = 1");
			string output = t.Run("login 1", "article 3", "payment 1", "close");
			Assert.Contains("ATTENZIONE: scontrino non valido ai fini fiscali", output);
			Assert.Contains("Scontrino non valido per il cliente.", t.Documents(DocKind.Sale).Single().Text);
			Assert.Equal("VOID 0001 0001 " + Today + " 99IEC123456", t.Documents(DocKind.Void).Single().Reference);
			// The sale, then its storno with the opposite total.
			Assert.Equal(new[] { 1m, -1m }, t.Till.DB.ExecuteDataTable("select total from transactions order by id").Rows.Cast<DataRow>().Select(r => Convert.ToDecimal(r[0])));
		}
	}

	// A printer that keeps refusing to close the paid receipt. The close, the forced close, the voiding at the
	// next login and the one before a non-fiscal slip each give up after three closes; the slip, not begun, is skipped.
	[Fact]
	public void ReceiptThePrinterNeverClosesIsGivenUp()
	{
		using (var t = new TestTill("PORT", new PrinterOptions { Vat = "22,10,4", RefuseCloses = 100 }))
		{
			string output = null;
			// On its own thread so that a driver resending forever fails the Join instead of
			// hanging the run; a background thread does not keep the process alive.
			var run = new Thread(() => output = t.Run("login 1", "article 3", "payment 1", "close", "login 1", "nonfiscal riga uno")) { IsBackground = true };
			run.Start();
			Assert.True(run.Join(30000), "the driver keeps resending");
			Assert.Contains("ATTENZIONE: Ribattere lo scontrino in cassa", output);
			Assert.Contains("closed: transaction 1", output);
			Assert.Contains("logged in", output.Substring(output.IndexOf("closed: transaction 1")));
			Assert.Empty(t.Documents(DocKind.NonFiscal));
			// Four operations, each giving up after three closes: 100 − 4 × 3 = 88 refusals left.
			Assert.Equal(100 - 4 * 3, t.Printer.State.RefuseCloses);
		}
	}
}
