// Stand-in for the Epson FP-90III printer: command line entry point.
using System;
using System.Threading;

namespace FP90IIIPrinter
{
	static class Program
	{
		const string Usage = @"FP90IIIPrinter --http 127.0.0.1:8090 --serial 127.0.0.1:8091 [--journal FILE] [options]
  --not-rt              no valid 1138 answer (a printer that is not an RT)
  --non-working-period  1138 reports a non-working period: the driver runs a Z at start-up/login
  --day-open            the fiscal day is already open (documents issued since the last Z): no VAT programming until a Z
  --not-in-service      1138 MainStatus 01 (not in service, sub-status 08 RT programmed): waiting for its service date
  --paper-near-end      paper near end in 1074 and in every document answer; on the serial line the close of a
                        fiscal document (1087) is done and answered ERROR02 (receipt paper low)
  --refuse-closes N     refuse the next N closes (1087 / endFiscalReceipt) with error 17
  --no-answer LIST      no answer to the frames / directIO commands with these codes (e.g. 3217 or 4201,2052): over
                        FP-mate the request's connection is closed unanswered, on the serial line neither ACK nor answer comes
  --open-document       start with a receipt left open
  --dgfe-full           the electronic journal (DGFE) must be formatted (1077), until a 1097 formats it
  --ventilation         VAT ventilation on (4205 98)
  --vat LIST            starting VAT table, e.g. 22,10,5,4 (groups 1..n; suffix S = services); default empty
  --serial-number DDDDDD  registration digits (default 123456 -> SN 99IEC123456)
  --lottery-refused NNNNN  the lottery codes sent are refused with this error (e.g. 00303)
  --refuse-commands LIST  the frames / directIO commands with these codes (e.g. 1085,1065) are refused with error 17
  --trace               every command and answer on stderr
A body line (1078 type 4 / printRecMessage) VOID zzzz nnnn ddMMyyyy serial that names a sale of this printer's journal,
not yet voided, with no document lines open, issues that sale's void document at once; the lines, payments, text and
close the driver sends after it, up to that close, are accepted and not printed.";

		static int Main(string[] args)
		{
			PrinterOptions options;
			try { options = PrinterOptions.Parse(args); }
			catch (Exception e) when (e is ArgumentException || e is FormatException)
			{
				Console.Error.WriteLine(e.Message + "\n" + Usage);
				return 2;
			}
			var stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			using (var printer = new Printer(options))
			{
				printer.Start();
				stop.WaitOne();
			}
			return 0;
		}
	}
}
