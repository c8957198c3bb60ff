using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using FP90IIIPrinter;
using TCPOS.DbHelper;
using Xunit;
using static TestTill;

public class SaleTests
{
	/// <summary>
	/// The default printer VAT table equals rt_vats.
	/// </summary>
	static TestTill Till(string transport, string printerVat = "22,10,4") => new TestTill(transport, new PrinterOptions { Vat = printerVat });

	// Runs the commands of a sale and returns the lines of the last receipt.
	static string[] Sale(TestTill t, params string[] commands)
	{
		t.Run(commands);
		return Lines(t.Documents(DocKind.Sale).Last());
	}

	// Articles at 22 % and 10 %, a subtotal discount, card and cash with change; the stored transaction has the RT fields.
	[Theory]
	[InlineData("ADDRESS")]
	[InlineData("PORT")]
	public void SaleIsPrintedAndStoredWithRtFields(string transport)
	{
		using (var t = Till(transport))
		{
			string[] doc = Sale(t, "login 1", "article 3", "article 1", "discount 1", "payment 2 1", "payment 1 5", "close");
			// Each line gets 10 % off: 1,00 − 0,10 + 1,20 − 0,12 = 1,98. The change is 1,00 + 5,00
			// − 1,98 = 4,02.
			Assert.Equal(new[] { "Acqua 0.5l                R90       1,00", "SCONTO                             -0,10",
				"Caffe                     R91       1,20", "SCONTO                             -0,12", "TOTALE COMPLESSIVO                  1,98" },
				doc.SkipWhile(l => !l.StartsWith("Acqua")).Take(5));
			Assert.Contains("Carta di credito [2/01]             1,00", doc);
			Assert.Contains("Contanti [0/01]                     5,00", doc);
			Assert.Contains("RESTO                               4,02", doc);
			DataRow tr = t.Till.DB.ExecuteDataTable("select * from transactions").Rows[0];
			// The document number has the form Z-document, here Z 1, document 1.
			Assert.Equal("1-0001", tr["rt_document_number"]);
			Assert.Equal("99IEC123456", tr["printer_serial_number"]);
			var articles = t.Till.DB.ExecuteDataTable("select rt_vat_id, rt_vat_percent from trans_articles order by id").Rows;
			// Acqua (department 90) is stored as rt_vat_id 1 at 22 %, Caffe (department 91) as
			// rt_vat_id 2 at 10 %.
			Assert.Equal(new[] { 1m, 22m, 2m, 10m }, articles.Cast<DataRow>().SelectMany(r => r.ItemArray).Select(SafeConvert.ToDecimal));
		}
	}

	// The department is rt_vats.DEP + 89 of the article's rt_vat_id; a 0 % rate with rt_vat_id 5..9 goes to departments 10..14.
	[Theory]
	[InlineData("update rt_vats set DEP = 5 - DEP where ID in (2, 3)", "22,4,10", "article 1", "Caffe                     R92       1,20")]
	[InlineData("update vats set rt_vat_id = 5 where id = 4", "22,10,4", "article 4", "Giornale                  R10       1,50")]
	public void DepartmentComesFromRtVats(string setup, string printerVat, string article, string line)
	{
		using (var t = Till("PORT", printerVat))
		{
			// DEP = 5 − DEP swaps 2 and 3, so Caffe goes to department 3 + 89 = 92, which the
			// printer table "22,4,10" sets to 10 %. With rt_vat_id 5 at 0 % the department is 10.
			t.Till.DB.ExecuteScript(setup);
			// The till is selected again so it reads the changed tables.
			t.Till.DB.SelectTill(1);
			Assert.Contains(line, Sale(t, "login 1", article, "payment 1", "close"));
		}
	}

	// A sale with the printer refusing to open the receipt (1085): the driver gives up after three tries and the sale goes on.
	[Fact]
	public void ReceiptThePrinterWillNotOpenIsTriedThreeTimes()
	{
		using (var t = new TestTill("PORT", new PrinterOptions { Vat = "22,10,4", RefuseCommands = "1085" }))
		{
			string output = t.Run("login 1", "article 3", "payment 1", "close");
			Assert.Equal(3, Regex.Matches(output, "Errore stampante #17").Count);
			Assert.Single(t.Documents(DocKind.Sale));
		}
	}

	// With rt_max_vouchers = 2 the third meal ticket is refused and the sale closes with the two accepted ones; a
	// discount voucher missing from rt_payments_config is no meal ticket and is accepted.
	[Fact]
	public void MealTicketsBeyondTheLimitAreRefused()
	{
		using (var t = Till("PORT"))
		{
			// Payment 7 gets no rt_payments_config row, so it does not count as a meal ticket.
			t.Till.DB.ExecuteScript("insert into payments (id, code, description, payment_type) values (7, 'SCONTO', 'Buono sconto', 1)");
			// Article 5 costs 12,00 = 1,00 voucher + 2 × 5,00 tickets + 1,00 cash. The third
			// ticket is refused.
			string output = t.Run("login 1", "article 5", "payment 7 1", "payment 3 5", "payment 3 5", "payment 3 5", "payment 1", "close");
			string[] doc = Lines(t.Documents(DocKind.Sale).Last());
			Assert.Contains("Raggiunto il numero massimo di ticket", output);
			Assert.Equal(2, doc.Count(l => l == "Buono pasto [3/01]                  5,00"));
			Assert.Contains("Buono sconto [3/01]                 1,00", doc);
			Assert.Contains("Contanti [0/01]                     1,00", doc);
		}
	}

	// A negative programmable rounding article becomes the DL 50/2017 rounding payment (type 6, index 0).
	[Fact]
	public void RoundingArticleBecomesTheRoundingPayment()
	{
		using (var t = Till("PORT"))
		{
			// The receipt total stays 1,22. The −0,02 article becomes a 0,02 rounding payment, so
			// cash pays 1,20.
			string[] doc = Sale(t, "login 1", "article 1 1 1.22", "article 6 1 -0.02", "payment 1", "close");
			Assert.Contains("TOTALE COMPLESSIVO                  1,22", doc);
			Assert.Contains("Arro. DL N. 50/2017 [6/00]          0,02", doc);
			Assert.Contains("Contanti [0/01]                     1,20", doc);
		}
	}
}
