using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using FiscalPrinterEpsonFP90III;
using FP90IIIPrinter;
using Xunit;

public class LotteryTests
{
	// Plays the user on the next form T shown on this thread: the action types into its controls and clicks its buttons.
	static void OnForm<T>(Action<Control.ControlCollection> user) where T : Form
	{
		var timer = new System.Windows.Forms.Timer { Interval = 100 };
		timer.Tick += (s, e) =>
		{
			T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
			if (form == null)
				return;
			timer.Dispose();
			bool answered = false;
			try { user(form.Controls); answered = form.DialogResult != DialogResult.None; }
			finally { if (!answered) form.Close(); }   // a form left open would hang the test
			if (!answered)
				throw new InvalidOperationException(typeof(T).Name + " left open");
		};
		timer.Start();
	}

	static void Click(Control button) => ((Button)button).PerformClick();

	// What the action writes on the console (the host's messages).
	static string Output(Action action)
	{
		TextWriter console = Console.Out;
		var output = new StringWriter();
		Console.SetOut(output);
		try { action(); }
		finally { Console.SetOut(console); }
		return output.ToString();
	}

	static string Run(TestTill t, params string[] commands) => Output(() =>
	{
		foreach (string c in commands)
			t.Till.Execute(c);
		for (int i = 0; i < 100 && commands.Last() == "close" && t.Till.BL.CurrentTransaction != null; i++)   // a plug-in may close it again on its own thread
			Thread.Sleep(50);
	});

	static string LastSale(TestTill t) => t.Printer.Journal.Documents.Last(d => d.Kind == DocKind.Sale).Text;

	// J14: a too short code is refused by the form; a code typed in becomes the item and the field and is sent at close;
	// "Elimina Codice" takes both away again.
	[Theory]
	[InlineData("ADDRESS", false)]
	[InlineData("PORT", false)]
	[InlineData("PORT", true)]
	public void LotteryCodeTypedIntoTheFormIsPrinted(string transport, bool removed)
	{
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,4" }))
		{
			Run(t, "login 1", "article 1");
			OnForm<LotteryCode>(c => { c["tbLotteryCode"].Text = "X"; Click(c["btnConfirm"]); Click(c["btnCancel"]); });
			Assert.Contains("Il Codice Lotteria deve avere lunghezza compresa tra 2 e 15", Run(t, "key LotteryCode"));
			Assert.Null(t.Till.BL.CurrentTransaction.GetCustomField("RT_LOTTERY_CODE"));
			OnForm<LotteryCode>(c => { c["tbLotteryCode"].Text = "ABCD1234"; Click(c["btnConfirm"]); });
			Run(t, "key LotteryCode");
			if (removed)
			{
				OnForm<LotteryCode>(c => Click(c["btnCancCode"]));
				Run(t, "key LotteryCode");
			}
			var items = t.Till.BL.CurrentTransaction.GetTransactionItems<LotteryClass.TransLotteryCode>().Where(i => !i.Deleted);
			Assert.Equal(removed ? new string[0] : new[] { "LotteryCode: ABCD1234" }, items.Select(i => i.Description));
			Assert.Equal(removed ? null : "ABCD1234", t.Till.BL.CurrentTransaction.GetCustomField("RT_LOTTERY_CODE"));
			Run(t, "payment 1", "close");
			Assert.Equal(!removed, LastSale(t).Contains("CODICE LOTTERIA ABCD1234\n"));
		}
	}

	// J15: the printer refuses the code of the receipt just closed: the plug-in warns; the LotterySingleStatus form asks
	// for the missing data, then shows the printer's answer for the Z number, document number and date typed in.
	[Theory]
	[InlineData("ADDRESS")]
	[InlineData("PORT")]
	public void RefusedLotteryCodeIsReported(string transport)
	{
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,4", LotteryRefused = "00303" }))
		{
			Run(t, "login 1", "article 1");
			OnForm<LotteryCode>(c => { c["tbLotteryCode"].Text = "ABCD1234"; Click(c["btnConfirm"]); });
			Run(t, "key LotteryCode");
			Assert.Contains("Errore durante l'invio del Codice Lotteria: Rejected with code", Run(t, "payment 1", "close"));
			string[] shown = null;
			OnForm<LotterySingleStatus>(c =>
			{
				Click(c["posButton1"]);
				c["tbNumChiusura"].Text = "1";
				c["tbNumDoc"].Text = "1";
				c["tbDocDate"].Text = DateTime.Today.ToString("ddMMyy");
				Click(c["posButton1"]);
				shown = new[] { "tbResult", "tbErrCode", "tbIDAnsw", "tbTypeErr" }.Select(n => c[n].Text.Trim()).ToArray();
				Click(c["posButton2"]);
			});
			Assert.Contains("Dati Mancanti", Output(() => new LotterySingleStatus().OpenForm(t.Till.BL, FiscalDevice.MyInstance)));
			Assert.Equal(new[] { "Rejected with code", "Dispositivo non ‘IN SERVIZIO’", "99IEC12345600010001",
				"Error Blocked. It is needed that a technical person fix the trouble" }, shown);
		}
	}

	// J16: an invalid address is refused; an e-mail address or an Italian mobile number becomes the item and the field,
	// and the receipt is sent electronically to it.
	[Theory]
	[InlineData("ADDRESS", "mario.rossi@example.it", "email mario.rossi@example.it")]
	[InlineData("PORT", "+393471234567", "tel. +393471234567")]
	public void EReceiptTypedIntoTheFormIsSent(string transport, string address, string printed)
	{
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,4" }))
		{
			Run(t, "login 1", "article 1");
			OnForm<EReceiptForm>(c => { c["tbEReceipt"].Text = "mario.rossi@"; Click(c["btnConfirm"]); });
			Assert.Contains("Inserimento anomalo", Run(t, "key Ereceipt"));
			Assert.Null(t.Till.BL.CurrentTransaction.GetCustomField("RT_ERECEIPT"));
			OnForm<EReceiptForm>(c => { c["tbEReceipt"].Text = address; Click(c["btnConfirm"]); });
			Run(t, "key Ereceipt");
			Assert.Equal("EReceiptCode: " + address, t.Till.BL.CurrentTransaction.GetTransactionItems<EReceiptClass.TransEReceipt>().Single().Description);
			Assert.Equal(address, t.Till.BL.CurrentTransaction.GetCustomField("RT_ERECEIPT"));
			Run(t, "payment 1", "close");
			Assert.Contains("DOCUMENTO ELETTRONICO " + printed + "\n", LastSale(t));
		}
	}
}
