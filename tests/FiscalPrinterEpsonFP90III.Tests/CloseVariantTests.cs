using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using FP90IIIPrinter;
using TCPOS.DbHelper;
using Xunit;
using static TestTill;

// The sale variants the plug-in handles when a sale closes: subsidy, card top-up, credit voucher.
public class CloseVariantTests
{
	/// <summary>
	/// The printer's VAT table is given as 22, 10 and 4, the same as rt_vats, so login has nothing
	/// to re-program.
	/// </summary>
	static TestTill Till(string transport) => new TestTill(transport, new PrinterOptions { Vat = "22,10,4" });

	// A subsidy customer pays with the subsidy and cash: the receipt has what the customer pays, a second document the
	// subsidized part; trans_rt_fiscal_docs links each payment to its document, the stored transaction has RT_DOCUMENT_NUMBER_PLUS.
	[Theory]
	[InlineData("ADDRESS")]
	[InlineData("PORT")]
	public void SubsidizedPartGetsASecondDocument(string transport)
	{
		using (var t = Till(transport))
		{
			t.Run("login 1", "customer 1", "article 2", "article 1", "article 3", "payment 4 5", "payment 1", "close");
			FiscalDocument[] docs = t.Documents(DocKind.Sale);
			// Caffe costs 1,20 and is split: the customer pays 0,70 here and the subsidy pays 0,50
			// in the second document. The receipt total is 1,00 + 0,70 + 1,00 = 2,70.
			Assert.Equal(new[] { "Quota fissa               R91       1,00", "Caffe                     R91       0,70", "Acqua 0.5l                R90       1,00",
				"TOTALE COMPLESSIVO                  2,70" }, Lines(docs[0]).Skip(1).Take(4));
			Assert.Contains("Contanti [0/01]                     2,70", Lines(docs[0]));
			Assert.Equal(new[] { "Panino                    R91       4,50", "Caffe                     R91       0,50", "TOTALE COMPLESSIVO                  5,00" },
				Lines(docs[1]).Skip(1).Take(3));
			Assert.Contains("Convenzione [5/03]                  5,00", Lines(docs[1]));
			var rows = t.Till.DB.ExecuteDataTable("select payment_id, amount, rt_document_number, status from trans_rt_fiscal_docs order by payment_id").Rows;
			// Each payment points to its own document: cash 2,70 goes to 1-0001 and the subsidy's
			// 5,00 to 1-0002, the next number in the same Z.
			Assert.Equal(new[] { "1 2.70 1-0001 1", "4 5.00 1-0002 1" },
				rows.Cast<DataRow>().Select(r => string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00} {2} {3}", r.ItemArray)));
			// Only one sale was closed, so exactly one transaction file must exist.
			string file = Directory.GetFiles(t.Till.DB.LocalDbDirectory, "trans_*.xml").Single();
			Assert.Equal("1-0002", t.Till.DB.LoadTransactionFile(file, t.Till.BL).GetCustomField("RT_DOCUMENT_NUMBER_PLUS"));
		}
	}

	// A card top-up is sold as the VAT-collection article and the printer image carries <rt-prepayment>; with VAT
	// pre-collected, deleting a payment rewrites the VAT-collection article.
	[Fact]
	public void CardTopUpIsSoldAsVatCollection()
	{
		using (var t = Till("PORT"))
		{
			t.Run("login 1", "customer 3", "prepay 6 20", "payment 1");
			Assert.Contains("<rt-prepayment><code>22</code><percent>22</percent><description>VAT collection</description><amount>20</amount></rt-prepayment>",
				t.Till.BL.SerializeToPrinter(t.Till.BL.CurrentTransaction));
			t.Run("close");
			string[] doc = Lines(t.Documents(DocKind.Sale).Last());
			Assert.Contains("VAT collection            R90      20,00", doc);
			Assert.Contains("Contanti [0/01]                    20,00", doc);
			t.Run("customer 2", "prepay 6 20", "payment 1", "delete 1", "payment 1", "close");
			// Rows are ordered by id, so row 0 is the first sale's VAT-collection article and row
			// 1 is the rewritten one of the second sale.
			DataRow article = t.Till.DB.ExecuteDataTable("select description, unit_price from trans_articles order by id").Rows[1];
			Assert.Equal("VAT collection (Precollected): Ricarica carta", article["description"]);
			Assert.Equal(20m, SafeConvert.ToDecimal(article["unit_price"]));
		}
	}

	// An article with a credit-voucher causal: the voucher is printed through the host's bill template and no fiscal
	// receipt is issued.
	[Fact]
	public void CreditVoucherIsPrintedInsteadOfAReceipt()
	{
		using (var t = Till("PORT"))
		{
			t.Run("login 1", "article 8", "payment 1", "close");
			Assert.DoesNotContain(t.Documents(), d => d.IsFiscal);
			Assert.Equal(new[] { "Buono acquisto                     10,00", "TOTALE                             10,00", "Contanti                           10,00" },
				Lines(t.Documents(DocKind.NonFiscal).Last()).Skip(1).Take(3));
			// The voucher sale is stored without a fiscal document number, and it is the only
			// transaction stored.
			Assert.Equal(1L, t.Till.DB.ExecuteScalar("select count(*) from transactions where rt_document_number is null"));
		}
	}
}
