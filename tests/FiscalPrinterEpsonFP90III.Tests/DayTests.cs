// Login checks, day closing and firmware update through the example till and the printer stand-in.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using FiscalPrinterEpsonFP90III;
using FP90IIIPrinter;
using TCPOS.DbHelper;
using Xunit;

public class LoginTests
{
	/// <summary>
	/// This string has no where clause. Callers append further set clauses and their own where, so
	/// it has to end inside the set list.
	/// </summary>
	internal const string Technician = "update rt_setup set rt_vat_lab = '01234567890', rt_fiscal_code = 'RSSMRA80A01H501U'";

	// The printer's VAT table differs from rt_vats (4% there, 5% on the printer). Day closed: groups and departments
	// are re-programmed and the next check finds them equal; day open: the plug-in's warning, the printer is left as it is.
	[Theory]
	[InlineData("ADDRESS", false, "Tabelle IVA correttamente programmate", 4)]
	[InlineData("PORT", false, "Tabelle IVA correttamente programmate", 4)]
	[InlineData("ADDRESS", true, "Tabelle IVA incongruenti", 5)]
	[InlineData("PORT", true, "Tabelle IVA incongruenti", 5)]
	public void VatTableThatDiffersFromRtVats(string transport, bool dayOpen, string message, int group3)
	{
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,5", DayOpen = dayOpen }))
		{
			// The check can report while the driver starts or at login, so both outputs are
			// searched.
			Assert.Contains(message, t.Started + t.Run("login 1"));
			// Group 3 reads 4 only when the closed day let login re-program it. With the day open
			// it keeps the printer's 5.
			Assert.Equal(new[] { 22m, 10m, group3 }, new[] { 1, 2, 3 }.Select(g => t.Printer.State.VatRate[g]));
			// Departments 90 to 92 are bound to groups 1 to 3 (rt_vats.DEP + 89).
			Assert.Equal(new[] { 1, 2, 3 }, new[] { 90, 91, 92 }.Select(d => t.Printer.State.Departments[d].Group));
			// A second login must find the tables equal and not program them again.
			Assert.DoesNotContain("correttamente programmate", t.Run("login 1"));
		}
	}

	// Serial only (a printer not in service answers no RT class, so the network has no device for it): the service date
	// of shops.rt_service is programmed on the printer with the technician's data.
	[Fact]
	public void LoginProgramsTheServiceDate()
	{
		using (var t = new TestTill("PORT", new PrinterOptions { NotInService = true }))
		{
			// Service date is tomorrow, written as text in the 'yyyy-MM-dd 00:00:00' form.
			t.Till.DB.ExecuteScript(Technician + " where id = 1; update shops set rt_service = '" + DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") + " 00:00:00' where id = 1");
			t.Till.Execute("login 1");
			Assert.Equal(DateTime.Today.AddDays(1), t.Printer.State.ServiceDate);
			Assert.Equal("RSSMRA80A01H501U", t.Printer.State.ServiceFiscalCode);
		}
	}

	// A firmware not yet authenticated gets the OTP of rt_setup at login.
	[Theory]
	[InlineData("ADDRESS")]
	[InlineData("PORT")]
	public void LoginAuthenticatesTheFirmware(string transport)
	{
		using (var t = new TestTill(transport))
		{
			t.Till.DB.ExecuteScript(Technician + ", rt_otp_firmware = 'OTP-1234-5678' where id = 1");
			string output = t.Started + t.Run("login 1");
			Assert.True(t.Printer.State.FwAuthenticated);
			Assert.Contains("[INFO] firmware authenticated", output);
		}
	}
}

public class DayClosingTests
{
	// The values of the single row the query returns.
	static decimal[] Amounts(TestTill t, string sql) => t.Till.DB.ExecuteDataTable(sql).Rows.Cast<DataRow>().Single().ItemArray.Select(SafeConvert.ToDecimal).ToArray();

	// The host's day closing prints the Z, the printer's daily totals start again, the plug-in writes the
	// rt_status row and the shift's grand/void amounts; the next sale is the first of the new fiscal day.
	[Theory]
	[InlineData("ADDRESS")]
	[InlineData("PORT")]
	public void DayClosing(string transport)
	{
		using (var t = new TestTill(transport, new PrinterOptions { Vat = "22,10,4" }))
		{
			t.Run("login 1", "article 2", "payment 1", "close", "dayclose");
			Assert.Equal(new[] { DocKind.Sale, DocKind.ZReport }, t.Documents().Select(d => d.Kind).ToArray());
			// The turnover is the single Panino sale at 4,50.
			Assert.Equal(4.5m, t.Printer.State.ZReports.Single().Turnover);
			Assert.False(t.Printer.State.DayOpen);
			Assert.Empty(t.Printer.State.Daily);
			// One closure has been made and there are no voids, so the daily and grand totals are
			// both 4,50.
			Assert.Equal(new[] { 4.5m, 4.5m, 1m, 0m }, Amounts(t, "select daily_total_amount, grand_total_amount, number_fiscal_daily_closure, daily_void_amount from rt_status"));
			Assert.Equal(new[] { 4.5m, 4.5m, 0m, 0m }, Amounts(t, "select fiscal_turnover_amount, grand_turnover_amount, grand_voids_amount, fiscal_voids_amount from shifts"));
			t.Run("article 1", "payment 1", "close");
			// After Z 1 the next sale belongs to Z 2 and its document number starts again at 1.
			Assert.Equal(2, t.Documents().Last().Z);
			Assert.Equal(1, t.Documents().Last().Number);
		}
	}

	// A printer that answers neither the date read (4201) nor the grand total (2052) at the close: the date is left as
	// it is, the grand total is asked three times and once more, and the day is closed.
	[Fact]
	public void DayClosingWithoutDateAndGrandTotal()
	{
		using (var t = new TestTill("ADDRESS", new PrinterOptions { NoAnswer = "4201,2052" }))
		{
			Assert.Contains("day closed", t.Run("login 1", "dayclose"));
			Assert.Equal(new[] { DocKind.ZReport }, t.Documents().Select(d => d.Kind).ToArray());
		}
	}

	// An empty VAT table with the day open refuses the login and offers "RT Recover"; operator 2 lacks
	// FiscalManagement, operator 1 gets the Z (key 394: the plug-in's rt_status row, then the host's closing) and the rebuild.
	[Fact]
	public void RtRecover()
	{
		// Console input answers the operator prompts in order: operator 2 first, then operator 1.
		using (var t = new TestTill("PORT", new PrinterOptions { DayOpen = true }, "2\n1\n"))
		{
			string output = t.Started + t.Run("login 1");
			Assert.Contains("RT Table null", output);
			Assert.Contains("login refused", output);
			output += t.Run("buttons");
			Assert.Contains("CheckService \"RT Recover\"", output);
			output += t.Run("key CheckService");
			Assert.Contains("You are not allowed to execute this function", output);
			Assert.Empty(t.Documents());
			// The second key press reads operator 1, who has FiscalManagement.
			t.Run("key CheckService");
			Assert.Equal(new[] { DocKind.ZReport }, t.Documents().Select(d => d.Kind).ToArray());
			Assert.Equal(1L, t.Till.DB.ExecuteScalar("select count(*) from rt_status"));
			// The rebuild programs the printer with the rt_vats rates.
			Assert.Equal(new[] { 22m, 10m, 4m }, new[] { 1, 2, 3 }.Select(g => t.Printer.State.VatRate[g]));
		}
	}

	// A printer in a non-working period gets its Z when the login initialises it.
	[Fact]
	public void NonWorkingPeriodGetsAZAtLogin()
	{
		using (var t = new TestTill("PORT", new PrinterOptions { NonWorkingPeriod = true }))
		{
			t.Till.Execute("login 1");
			Assert.Equal(new[] { DocKind.ZReport }, t.Documents().Select(d => d.Kind).ToArray());
			Assert.False(t.Printer.State.NonWorkingPeriod);
		}
	}

	// A newer firmware scheduled for this till and now is installed by the update procedure (what the plug-in's
	// 5-minute timer runs; the Z closing runs it too): signature and firmware URLs (9010x), start (9011), operator logged
	// out. The driver then waits 5 minutes before it polls the printer (1074): the test interrupts that wait.
	[Fact]
	public void FirmwareUpdate()
	{
		using (var t = new TestTill("PORT"))
		{
			// The same file URL serves as both the signature URL and the firmware URL.
			string image = t.Till.DB.LocalDbDirectory + "fp90iii.fw", url = new Uri(image).AbsoluteUri;
			// Version 8.20 and build 0200 must match upd_new_version and upd_new_build below.
			File.WriteAllText(image, "8.20 0200");
			t.Till.DB.ExecuteScript(LoginTests.Technician + ", rt_retry_upd = 1, rt_timeout_upd = 15, rt_num_retry_upd = 3, rt_fp90IIIn_mot_url = '" + url
				+ "', rt_fp90IIIn_sig_url = '" + url + "' where id = 1; update tills set rt_till_frmw_update = 1;"
				+ "insert into rt_tills_upd (till_id, upd_date, upd_start, upd_end, upd_new_version, upd_new_build) values (1, '"
				+ DateTime.Today.ToString("yyyy-MM-dd") + " 00:00:00', 0, 1439, '8.20', 200)");
			t.Till.Execute("login 1");
			// The procedure blocks in its 5-minute wait, so it runs on its own thread for the test
			// to interrupt.
			var update = new Thread(() => FiscalDevice.MyInstance.UpdateFirmwareProcedure(t.Till.BL));
			update.Start();
			// Keep waiting until the printer reports 8.20 and the thread sleeps in the driver's
			// wait. If the thread ends before that, Join returns true and the test fails.
			while (t.Printer.State.Cpu != "8.20" || (update.ThreadState & ThreadState.WaitSleepJoin) == 0)
				Assert.False(update.Join(200), "no firmware update");
			// Interrupt wakes the sleeping thread with a ThreadInterruptedException. The Join
			// below checks that the procedure then ends.
			update.Interrupt();
			Assert.True(update.Join(10000));
			Assert.Equal(new[] { "AGGIORNAMENTO FIRMWARE DA " + url, "FIRMWARE 8.20 BUILD 200 INSTALLATO" }, t.Documents().Select(d => d.Title));
			Assert.Equal(url, t.Printer.State.SignatureUrl);
			Assert.Null(t.Till.BL.CurrentOperator);
		}
	}
}
