// Example till: the host's part (on the TCPOS host stand-in) that loads the plug-in and its fiscal printer, then runs
// one typed command a line, each one host action.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using FiscalPrinterEpsonFP90III;
using TCPOS.DbHelper;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.Devices.FiscalPrinters;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.FrontEnd.LocalDatabase;
using TCPOS.FrontEnd.UserInterface;
using TCPOS.Utilities;

namespace Till
{
	/// <summary>
	/// Holds the database, the device manager, the business logic and the fiscal printer that the
	/// constructor wires together; Execute then hands each command line to one of them.
	/// </summary>
	public class Till
	{
		/// <summary>
		/// Printed by the help command; the argument forms match how Execute parses them: amounts
		/// take a comma or a dot, and dates are eight digits in ddMMyyyy.
		/// </summary>
		public const string Help = @"commands:
  login <operator id>                      log in (initialises the printer)
  article <article id> [quantity] [price]  add an article to the sale
  discount <discount id>                   add a discount on the subtotal
  customer <customer id>                   attach a customer card (a subsidy customer brings the subsidy)
  invoice <customer id>                    make the sale an invoice to the customer (its fiscal data)
  payment <payment id> [amount]            add a payment (amount: the rest)
  prepay <payment id> <amount>             top up the customer's card (a prepayment)
  delete <payment id>                      delete the last payment with that id
  key <KeyType> [parameter]                press a function key (Total, Return, LotteryCode, Ereceipt, CheckService, FunctionKey 394 ...)
  buttons                                  the buttons of the logo form
  close | cancel                           close (print the receipt) or cancel the sale
  storno <trans num> [DeleteType] | refund <trans num>   void or refund a stored transaction of today
  function <TCPOSFunction> [parameter]     ask before a till function (TotalRefund, Reversal, ReceiptOperationsExitWithVat)
  dayclose                                 close the day (Z report)
  ej <ddMMyyyy> <ddMMyyyy> | ej num <from> <to>   electronic journal by date or by closure number
  report date <ddMMyyyy> <ddMMyyyy> | report num <from> <to>   fiscal-memory report
  drawer [state]                           open the drawer, or read its state
  display <line 1>|<line 2>                customer display
  reprint <trans num>                      reprint the invoice of a transaction
  slip <line>|<line>...                    print an invoice slip
  nonfiscal <line>|<line>...               print non-fiscal text
  status                                   the printer read at login
  quit";

		public readonly LocalDB DB;
		public readonly DevManager Devices = new DevManager();
		public readonly BLogic BL;
		/// <summary>
		/// Set once in the constructor, which throws rather than leave it null, so commands use it
		/// without a null check.
		/// </summary>
		public readonly FiscalPrinterBase Printer;

		// Opens (or creates, with the schema and the sample data) the database, selects the fiscal printer of the ini
		// section, registers the plug-in and raises the start-up event.
		public Till(string dbFile, IniValue section)
		{
			var plugin = new PluginEpsonFP90III();
			DB = new LocalDB(dbFile);
			if (DB.Created)
			{
				string dir = AppDomain.CurrentDomain.BaseDirectory;
				// The scripts are read from beside the executable and run only when the database
				// file was just created; the schema runs first so that the sample data finds its
				// tables.
				DB.ExecuteScript(File.ReadAllText(Path.Combine(dir, "Database", "rt_tables.sql")));
				DB.ExecuteScript(File.ReadAllText(Path.Combine(dir, "sample.sql")));
			}
			DB.SelectTill(1);
			// If no printer answers for the ini section, start-up stops here with the section name
			// in the message, before the business logic is built.
			Printer = Devices.SelectFiscalPrinter(section) ?? throw new InvalidOperationException("No fiscal printer answers for section [" + section.Name + "]");
			BL = new BLogic(DB, Devices);
			// The plug-in and the close handler are both in place before BL.Start, so neither
			// misses the start-up event.
			BL.PM.Register(plugin, BL);
			// The close command prints nothing on success; this handler reports the closed
			// transaction and its fiscal document instead.
			BL.PM.OnAfterCloseTransaction += t => Console.WriteLine("closed: transaction {0}, fiscal document {1}-{2:0000}, {3}",
				t.TransNum, t.FiscalClosingNum, t.FiscalBillNum, t.GetCustomField("RT_DOCUMENT_NUMBER"));   // also when a plug-in closes it again
			BL.Start();
		}

		// Runs one command line; false on quit.
		public bool Execute(string line)
		{
			// Execute catches nothing, so a missing argument throws IndexOutOfRangeException and a
			// bad number throws FormatException to the caller; for example, "login" with no id
			// fails at w[1].
			string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (w.Length == 0)
				return true;
			// The text after the command word with its inner spaces kept, for the commands whose
			// argument is free text; "display Hello world|Total 5" gives "Hello world|Total 5".
			string rest = line.Trim().Substring(w[0].Length).Trim();
			// Only the command word is matched case-insensitively; the words "num" and "date"
			// below must be lower case.
			switch (w[0].ToLowerInvariant())
			{
				case "help": Console.WriteLine(Help); break;
				case "quit": return false;
				case "login":
					// The id goes through int.Parse before it is put into the query, so a
					// non-numeric id throws before any query runs.
					var op = DB.SelectObject<DbOperator>("select * from operators where id = " + int.Parse(w[1]), false);
					// Login is tried only when the operator row exists; the printer status is
					// printed either way.
					Console.WriteLine(op != null && BL.Login(op) ? "logged in: " + op.Description : "login refused");
					Status();
					break;
				case "status": Status(); break;
				case "buttons": Console.WriteLine(string.Join(", ", BL.LogoFormButtons().Select(b => b.FunctionCode + " \"" + b.KeyText + "\""))); break;
				case "article":
					DbArticle article = DB.GetArticleByID(int.Parse(w[1]));
					// A fourth word overrides the article's price column, and the third word is
					// the quantity (1 when absent); "article 5 2 1,50" adds 2 at 1.50, with the
					// VAT looked up for the bookkeeping date.
					decimal price = w.Length > 3 ? Amount(w[3]) : SafeConvert.ToDecimal(article["price"]);
					var item = BL.AddArticle(article, w.Length > 2 ? Amount(w[2]) : 1, price, DB.GetVatByID(SafeConvert.ToInt32(article["vat_id"]), BL.BookkeepingDate));
					Console.WriteLine(item == null ? "article refused" : string.Format("{0} {1}  total {2}", item.Description, item.TotalPrice, BL.CurrentTransaction.Total));
					break;
				case "discount":
					var discount = BL.AddDiscount(DB.SelectObject<DbDiscount>("select * from discounts where id = " + int.Parse(w[1]), false));
					Console.WriteLine("{0} {1}  total {2}", discount.Description, -discount.Amount, BL.CurrentTransaction.Total);
					break;
				case "customer":
					var customer = BL.AddCustomer(DB.SelectObject<DbCustomer>("select * from customers where id = " + int.Parse(w[1]), false));
					Console.WriteLine("{0}  total {1}", customer.Data.Description, BL.CurrentTransaction.Total);
					break;
				case "invoice":
					customer = BL.AddInvoiceCustomer(DB.SelectObject<DbCustomer>("select * from customers where id = " + int.Parse(w[1]), false));
					Console.WriteLine("invoice {0} to {1}  total {2}", BL.CurrentTransaction.InvoiceNum, customer.Data.Description, BL.CurrentTransaction.Total);
					break;
				case "payment":
					// A payment opens a new transaction when none is open; with no amount it pays
					// what ToPay leaves, so a total of 10 with 4 already paid gives a payment of
					// 6.
					Transaction t = BL.CurrentTransaction ?? BL.NewTransaction();
					var payment = BL.AddPayment(t, DB.SelectObject<DbPayment>("select * from payments where id = " + int.Parse(w[1]), false), w.Length > 2 ? Amount(w[2]) : ToPay(t));
					Console.WriteLine(payment == null ? "payment refused" : string.Format("{0} {1}  to pay {2}", payment.Description, payment.Amount, ToPay(t)));
					break;
				case "prepay":
					t = BL.CurrentTransaction ?? BL.NewTransaction();
					var prepayment = BL.AddPrepayment(t, DB.SelectObject<DbPayment>("select * from payments where id = " + int.Parse(w[1]), false), Amount(w[2]));
					Console.WriteLine("{0} {1}  total {2}", prepayment.Description, prepayment.Amount, t.Total);
					break;
				case "delete":
					t = BL.CurrentTransaction;
					// LastOrDefault picks the most recently added payment with that id; with no
					// open transaction t is null, deleted stays null and ToPay is never reached.
					TransPayment deleted = t?.GetPayments().LastOrDefault(p => p.Data.ID == int.Parse(w[1]));
					if (deleted != null)
						BL.DeleteItem(deleted);
					Console.WriteLine(deleted == null ? "no such payment" : string.Format("deleted {0} {1}  to pay {2}", deleted.Description, deleted.Amount, ToPay(t)));
					break;
				case "key":
					// The key name is parsed case-insensitively from KeyType, and the parameter is
					// 0 when absent, as in "key FunctionKey 394".
					var key = new KeyData((KeyType)Enum.Parse(typeof(KeyType), w[1], true), w.Length > 2 ? int.Parse(w[2]) : 0);
					Console.WriteLine(BL.ProcessKey(key) ? "key processed by the plug-in" : "key done");
					break;
				case "close":
					t = BL.CurrentTransaction;
					// The short circuit keeps CloseTransaction from being called when no
					// transaction is open.
					if (t == null || !BL.CloseTransaction(t))
						Console.WriteLine("not closed");
					break;
				case "cancel": BL.CancelTransaction(); Console.WriteLine("cancelled"); break;
				case "storno":
				case "refund":
					// The operator is 0 when nobody is logged in and the transaction is looked up
					// for today; refund always uses RefundOrUnreversableZTransaction, while storno
					// takes the DeleteType named by the third word or StornoTransaction.
					var storno = BL.DeleteTransaction(int.Parse(w[1]), BL.CurrentOperator?.ID ?? 0, BL.SystemTime, DateTime.Today,
						w[0].ToLowerInvariant() == "refund" ? TransactionResumeData.DeleteTypes.RefundOrUnreversableZTransaction
						: w.Length > 2 ? (TransactionResumeData.DeleteTypes)Enum.Parse(typeof(TransactionResumeData.DeleteTypes), w[2], true) : TransactionResumeData.DeleteTypes.StornoTransaction, true);
					if (storno != null)
						DB.SaveTransaction(storno, true, BL.Training);
					Console.WriteLine(storno == null ? "refused" : string.Format("done: fiscal document {0}-{1:0000}", storno.FiscalClosingNum, storno.FiscalBillNum));
					break;
				case "function":
					Console.WriteLine(BL.CanExecuteFunction((TCPOSFunction)Enum.Parse(typeof(TCPOSFunction), w[1], true), w.Length > 2 ? int.Parse(w[2]) : 0) ? "function allowed" : "function refused");
					break;
				case "dayclose":
					Console.WriteLine(BL.CloseShift(new DbShift { Level = DbShift.ShiftLevel.Day, BookkeepingDate = BL.BookkeepingDate }, false) ? "day closed" : "day not closed");
					break;
				case "ej":
					// "ej num <from> <to>" selects by closure number, and any other second word is
					// read as the first of two dates.
					if (w[1] == "num")
						Printer.PrintEJByClosureNumber(int.Parse(w[2]), int.Parse(w[3]));
					else
						Printer.PrintEJByDate(Date(w[1]), Date(w[2]));
					break;
				case "report":
					// Here the keyword "date" selects dates, and any other word selects closure
					// numbers; this is the reverse of the ej default.
					if (w[1] == "date")
						Printer.PrintFiscalReportByDate(Date(w[2]), Date(w[3]));
					else
						Printer.PrintFiscalReportByClosureNum(int.Parse(w[2]), int.Parse(w[3]));
					break;
				case "drawer":
					// Any word after "drawer" reads the state; a bare "drawer" calls
					// Drawer.Open(1).
					if (w.Length > 1)
						Console.WriteLine("drawer open: " + Devices.Drawer.IsOpen());
					else
						Devices.Drawer.Open(1);
					break;
				case "display":
					string[] lines = rest.Split('|');
					// A missing second line becomes blank; PadRight only pads, so a line longer
					// than 20 characters is passed on whole.
					Devices.Display.Display(lines[0].PadRight(20), (lines.Length > 1 ? lines[1] : "").PadRight(20));   // two 20-character lines
					break;
				case "reprint":
					// When no stored transaction of today has that number, the event is still
					// raised, with a null transaction.
					string file = DB.FindTransaction(int.Parse(w[1]), false, false, DateTime.Today);
					bool abort = false;
					// abort starts false and is passed by ref; the message treats true as the
					// plug-in's printer having done the reprint.
					BL.PM.RaiseBeforeReprintTransaction(file == null ? null : DB.LoadTransactionFile(file, BL), BLogic.ReprintTransDocType.Invoice, ref abort);
					Console.WriteLine(abort ? "reprinted by the printer" : "reprint left to the host");
					break;
				case "slip":
					// The Any() check guards the [0] index; only the first slip printer is used,
					// and '|' becomes a line break.
					bool printed = Devices.SlipPrinters.Any() && Devices.SlipPrinters[0].Print(new SlipPrinterPrinterData { Data = rest.Replace('|', '\n') });
					Console.WriteLine(printed ? "slip printed" : "slip not printed");
					break;
				// Goes straight to the printer without the business logic and prints no result.
				case "nonfiscal": Printer.PrintNonFiscal(rest.Replace('|', '\n')); break;
				default: Console.WriteLine("unknown command; type help"); break;
			}
			return true;
		}

		/// <summary>
		/// Prints the values held in FiscalDevice.MyInstance with the class name of the selected
		/// printer; it sends no printer command of its own.
		/// </summary>
		void Status()
		{
			var d = FiscalDevice.MyInstance;
			Console.WriteLine("printer: {0} {1}, serial number {2}, firmware {3}, RT type {4}, status {5}/{6}",
				Printer.GetType().Name, d.DeviceName, d.SerialNumber, d.CpuSwRelease, d.TRType, d.MainStatus, d.SubStatus);
		}

		// What is left to pay: the prepayments are booked on the card, they do not pay the sale.
		static decimal ToPay(Transaction t) => t.Total - t.GetPayments().Where(p => !p.IsPrepayment).Sum(p => p.Amount);

		/// <summary>
		/// A comma becomes a dot and the text is parsed with the invariant culture, so "1,50" gives
		/// 1.50; a number with a thousands separator, such as "1.234,50", throws FormatException.
		/// </summary>
		static decimal Amount(string s) => decimal.Parse(s.Replace(',', '.'), CultureInfo.InvariantCulture);

		/// <summary>
		/// Only exactly eight digits in day, month, year order are accepted; anything else throws
		/// FormatException.
		/// </summary>
		static DateTime Date(string s) => DateTime.ParseExact(s, "ddMMyyyy", CultureInfo.InvariantCulture);
	}
}
