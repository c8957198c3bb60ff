// A sale made an invoice to a customer, typed into the example till.
using System.Linq;
using FP90IIIPrinter;
using Xunit;

public class InvoiceTests
{
	// After a receipt, a sale made an invoice prints as a direct invoice (serial 1089, network directInvoice) or as the indirect
	// invoice (1052) of its own commercial document, with nothing of the receipt before; the customer's fiscal data go with it
	// (on the network indirect path the driver does not send them).
	[Theory]
	[InlineData("PORT", "true", DocKind.DirectInvoice, true)]
	[InlineData("PORT", "false", DocKind.Invoice, true)]
	[InlineData("ADDRESS", "true", DocKind.DirectInvoice, true)]
	[InlineData("ADDRESS", "false", DocKind.Invoice, false)]
	public void InvoiceSalePrintsAsFiscalInvoice(string transport, string direct, DocKind kind, bool customerData)
	{
		// The trailing strings are the device settings; the empty string is the console input.
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,4" }, "", "PrintInvoices=true", "DirectInvoices=" + direct))
		{
			// The first sale (article 5, 12,00) is the receipt that comes before the invoice sale.
			t.Run("login 1", "article 5", "payment 1", "close", "article 3", "invoice 4", "payment 1", "close");
			string invoice = t.Documents(kind).Single().Text;
			Assert.Contains("\nFATTURA N. 1\n", invoice);
			Assert.Contains("Acqua 0.5l                R90       1,00", invoice);
			// Nothing of the earlier receipt, such as its 12,00 total, may show in the invoice.
			Assert.DoesNotContain("12,00", invoice);
			if (kind == DocKind.Invoice)
				Assert.Contains("RIF. DOCUMENTO COMMERCIALE 0001-0002", invoice);
			if (customerData)
				Assert.Contains("\nGiuseppe Verdi\nVia Roma 10 20121\nMilano (MI) Italia\nIT01234567890\nVRDGPP80A01F205X\n", invoice);
		}
	}

	// An invoice with the printer refusing the invoice query (4225) or the indirect invoice (1052): the sale still closes, with its
	// invoice only if the printer issued it.
	[Theory]
	[InlineData("4225", 1)]
	[InlineData("1052", 0)]
	public void InvoiceThePrinterRefusesStillClosesTheSale(string refused, int invoices)
	{
		using (var t = new TestTill("PORT", new PrinterOptions { Vat = "22,10,4", RefuseCommands = refused }, "", "PrintInvoices=true", "DirectInvoices=false"))
		{
			Assert.Contains("closed: transaction 1", t.Run("login 1", "article 3", "invoice 4", "payment 1", "close"));
			// The receipt is issued whichever command the printer refuses.
			Assert.Single(t.Documents(DocKind.Sale));
			// With 4225 refused the invoice is still issued. With 1052 refused there is none.
			Assert.Equal(invoices, t.Documents(DocKind.Invoice).Length);
		}
	}
}
