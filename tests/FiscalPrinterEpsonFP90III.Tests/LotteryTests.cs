using System;
using System.Linq;
using FiscalPrinterEpsonFP90III;
using FP90IIIPrinter;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using Xunit;
using static TestTill;

public class LotteryTests
{
	static string LastSale(TestTill t) => t.Documents(DocKind.Sale).Last().Text;

	// A too short code is refused by the form; a code typed in becomes the item and the field and is sent at close;
	// a code changed replaces it, and the form opened again shows the new one; "Elimina Codice" takes both away again.
	// The storno of an earlier sale, made meanwhile, is stored without the open sale's code.
	[Theory]
	[InlineData("ADDRESS", false)]
	[InlineData("PORT", false)]
	[InlineData("PORT", true)]
	public void LotteryCodeTypedIntoTheFormIsPrinted(string transport, bool removed)
	{
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,4" }))
		{
			// The first sale is closed so that the later storno has an earlier sale to reverse.
			t.Run("login 1", "article 3", "payment 1", "close", "article 1");
			// OnForm handles the next opening of the form. "X" is one character, below the minimum
			// of 2, so Cancel has to close the form after the error.
			OnForm<LotteryCode>(c => { c["tbLotteryCode"].Text = "X"; Click(c["btnConfirm"]); Click(c["btnCancel"]); });
			Assert.Contains("Il Codice Lotteria deve avere lunghezza compresa tra 2 e 15", t.Run("key LotteryCode"));
			Assert.Null(t.Till.BL.CurrentTransaction.GetCustomField("RT_LOTTERY_CODE"));
			// The second code replaces the first in both the item and the field.
			foreach (string code in new[] { "AAAA1111", "BBBB2222" })
			{
				OnForm<LotteryCode>(c => { c["tbLotteryCode"].Text = code; Click(c["btnConfirm"]); });
				t.Run("key LotteryCode");
			}
			t.Run("storno 1");
			// Transaction 2 is the storno, stored with no lottery code.
			Assert.Equal(DBNull.Value, t.Till.DB.ExecuteScalar("select rt_lottery_code from transactions where trans_num = 2"));
			string shown = null;
			// "btnCancCode" is the "Elimina Codice" button.
			OnForm<LotteryCode>(c => { shown = c["tbLotteryCode"].Text; Click(c[removed ? "btnCancCode" : "btnConfirm"]); });
			t.Run("key LotteryCode");
			Assert.Equal("BBBB2222", shown);
			// Removed codes stay in the transaction flagged Deleted, so they are filtered out.
			var items = t.Till.BL.CurrentTransaction.GetTransactionItems<LotteryClass.TransLotteryCode>().Where(i => !i.Deleted);
			Assert.Equal(removed ? new string[0] : new[] { "LotteryCode: BBBB2222" }, items.Select(i => i.Description));
			Assert.Equal(removed ? null : "BBBB2222", t.Till.BL.CurrentTransaction.GetCustomField("RT_LOTTERY_CODE"));
			t.Run("payment 1", "close");
			Assert.Equal(removed ? null : "CODICE LOTTERIA BBBB2222", Lines(t.Documents(DocKind.Sale).Last()).SingleOrDefault(l => l.StartsWith("CODICE LOTTERIA")));
		}
	}

	// The printer refuses the code of the receipt just closed: the plug-in warns; the LotterySingleStatus form asks
	// for the missing data, then shows the printer's answer for the Z number, document number and date typed in. The
	// barcode of a credit voucher, stored with no fiscal document, fills in nothing.
	[Theory]
	[InlineData("ADDRESS")]
	[InlineData("PORT")]
	public void RefusedLotteryCodeIsReported(string transport)
	{
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,4", LotteryRefused = "00303" }))
		{
			t.Run("login 1", "article 1");
			OnForm<LotteryCode>(c => { c["tbLotteryCode"].Text = "ABCD1234"; Click(c["btnConfirm"]); });
			t.Run("key LotteryCode");
			Assert.Contains("Errore durante l'invio del Codice Lotteria: Rejected with code", t.Run("payment 1", "close"));
			string[] shown = null;
			OnForm<LotterySingleStatus>(c =>
			{
				// The first Find runs with empty fields and gives the "Dati Mancanti" message
				// checked below. The second runs with the data typed in.
				Click(c["btnFind"]);
				c["tbNumChiusura"].Text = "1";
				c["tbNumDoc"].Text = "1";
				c["tbDocDate"].Text = DateTime.Today.ToString("ddMMyy");
				Click(c["btnFind"]);
				shown = new[] { "tbResult", "tbErrCode", "tbIDAnsw", "tbTypeErr" }.Select(n => c[n].Text.Trim()).ToArray();
				Click(c["btnExit"]);
			});
			Assert.Contains("Dati Mancanti", Output(() => new LotterySingleStatus().OpenForm(t.Till.BL, FiscalDevice.MyInstance)));
			// The answer ID joins the serial 99IEC123456 with Z 0001 and document 0001.
			Assert.Equal(new[] { "Rejected with code", "Dispositivo non ‘IN SERVIZIO’", "99IEC12345600010001",
				"Error Blocked. It is needed that a technical person fix the trouble" }, shown);
			t.Run("article 8", "payment 1", "close");
			// The barcode ends with the days since 1 January 2009 as four digits, for example 5000
			// days gives "5000".
			int days = (t.Till.BL.BookkeepingDate.Date - new DateTime(2009, 1, 1)).Days;
			Assert.False(new LotterySingleStatus().ProcessBarcode(new BarcodeInfo("000020001" + days.ToString("0000"))));
		}
	}

	// An invalid address is refused; an e-mail address or an Italian mobile number becomes the item and the field,
	// and the receipt is sent electronically to it; an address changed replaces the one typed first. On the serial line
	// the printer refuses (NAK) an address with a letter out of its set: the driver gives up after its tries and the
	// receipt is only marked electronic.
	[Theory]
	[InlineData("ADDRESS", "anna.neri@esempio.it|+393471234567", "tel. +393471234567")]
	[InlineData("PORT", "3471234567|mario.rossi@example.it", "email mario.rossi@example.it")]
	[InlineData("PORT", "andrè.neri@esempio.it", "richiesto")]
	public void EReceiptTypedIntoTheFormIsSent(string transport, string addresses, string printed)
	{
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,4" }))
		{
			t.Run("login 1", "article 1");
			// An address cut off after "@" is invalid.
			OnForm<EReceiptForm>(c => { c["tbEReceipt"].Text = "mario.rossi@"; Click(c["btnConfirm"]); });
			Assert.Contains("Inserimento anomalo", t.Run("key Ereceipt"));
			Assert.Null(t.Till.BL.CurrentTransaction.GetCustomField("RT_ERECEIPT"));
			string[] typed = addresses.Split('|');
			foreach (string each in typed)
			{
				OnForm<EReceiptForm>(c => { c["tbEReceipt"].Text = each; Click(c["btnConfirm"]); });
				t.Run("key Ereceipt");
			}
			// The last address typed is the one kept.
			string address = typed.Last(), shown = null;
			OnForm<EReceiptForm>(c => { shown = c["tbEReceipt"].Text; Click(c["btnConfirm"]); });
			t.Run("key Ereceipt");
			Assert.Equal(address, shown);
			Assert.Equal("EReceiptCode: " + address, t.Till.BL.CurrentTransaction.GetTransactionItems<EReceiptClass.TransEReceipt>().Single(i => !i.Deleted).Description);
			Assert.Equal(address, t.Till.BL.CurrentTransaction.GetCustomField("RT_ERECEIPT"));
			t.Run("payment 1", "close");
			// When the printer refuses the address, the receipt only shows "richiesto".
			Assert.Contains("DOCUMENTO ELETTRONICO " + printed + "\n", LastSale(t));
		}
	}
}
