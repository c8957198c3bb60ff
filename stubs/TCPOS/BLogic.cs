// Stand-in for the TCPOS host: the business logic (current transaction, host flows that raise the plug-in events, console prompts)
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using TCPOS.DbHelper;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.FrontEnd.LocalDatabase;
using TCPOS.FrontEnd.UserInterface;

namespace TCPOS.FrontEnd.BusinessLogic
{
	public static class SettingsProviders
	{
		public enum SupportedCountry { IT = 380 }
		public enum FiscalPrinterSendDataMethod { Xml }
	}

	public class PrepayManager
	{
		public bool UsePrepayCountrySpecialRules { get; set; }

		// Payments made with a customer card whose VAT was collected when the card was charged.
		public decimal CalculatePreCollectedVatPaymentAmount(Transaction t) =>
			t.Customer != null && t.Customer.IsPreCollected ? t.GetPayments().Where(p => p.IsPrepayment).Sum(p => p.Amount) : 0m;
	}

	public class BLogic
	{
		public enum BLogicEvents { PrintFiscalBill, PrintTransactionVoucher, BarcodeReaderCommand }
		public enum ReprintTransDocType { Receipt, Invoice }
		public enum GetOperatorLoginResult { Valid, Invalid, Cancelled }

		public BLogic(LocalDB db, DevManager devices)
		{
			DB = db;
			Devices = devices;
		}

		public LocalDB DB { get; }
		public DevManager Devices { get; }
		public PluginManager PM { get; } = new PluginManager();
		public PrepayManager PPM { get; } = new PrepayManager();
		public Transaction CurrentTransaction { get; set; }
		public DbOperator CurrentOperator { get; private set; }
		public DateTime SystemTime => DateTime.Now;
		public DateTime BookkeepingDate { get; set; } = DateTime.Today;
		public bool Training { get; set; }
		public bool InitializeApplicationInProgress { get; private set; }
		public bool LoginInProgress { get; private set; }
		public bool IsCloseShiftInProgress { get; private set; }

		#region messages and prompts (console, through the DevManager)

		public void MsgWarning(string text) => Devices.MsgWarning(text);

		public void MsgWarning(string text, int timeoutSec) => Devices.MsgWarning(text, timeoutSec);

		public void MsgInfo(string text, int timeoutSec) => Devices.MsgInfo(text);

		public bool MsgQuestion(string text, int timeoutSec) => Devices.MsgQuestion(text);

		public void WarningInformation(string text) => Devices.WarningInformation(text);

		public void WarningClose(bool immediately) => Devices.WarningClose();

		public bool NumericKeypad(KeypadParameters parameters, out KeypadResult result) => Keypad(parameters, true, out result);

		public bool AlphaKeypad(KeypadParameters parameters, out KeypadResult result) => Keypad(parameters, false, out result);

		bool Keypad(KeypadParameters parameters, bool numeric, out KeypadResult result)
		{
			result = null;
			string text = Devices.Prompt(parameters.Title)?.Trim();
			if (text == null || text.Length > parameters.MaxLength || numeric && !text.All(char.IsDigit))
				return false;
			result = new KeypadResult(text);
			return true;
		}

		#endregion

		#region operators

		// Start-up: the database is ready.
		public void Start()
		{
			InitializeApplicationInProgress = true;
			try { PM.RaiseDataAvailable(); }
			finally { InitializeApplicationInProgress = false; }
		}

		public bool Login(DbOperator op)
		{
			LoginInProgress = true;
			try
			{
				bool valid = true;
				PM.RaiseBeforeOperatorLogin(op, ref valid);
				if (!valid)
					return false;
				CurrentOperator = op;
				Devices.FiscalPrinter?.OpenFiscalDay(op);
				return true;
			}
			finally { LoginInProgress = false; }
		}

		public void OperatorLogout() => CurrentOperator = null;

		// Asks for an operator code and looks it up in the operators table.
		public GetOperatorLoginResult GetOperatorLogin(out DbOperator op, out string operatorName)
		{
			op = null;
			operatorName = null;
			string code = Devices.Prompt("Operator code")?.Trim();
			if (code == null)
				return GetOperatorLoginResult.Cancelled;
			op = DB.SelectObject<DbOperator>("select * from operators where code = " + SqlHelper.Quote(code), false);
			operatorName = op?.Description;
			return op != null ? GetOperatorLoginResult.Valid : GetOperatorLoginResult.Invalid;
		}

		public bool CheckPermission(DbOperator op, string right) =>
			SafeConvert.ToInt32(DB.ExecuteScalar(string.Format("select count(*) from operator_rights where operator_id = {0} and right_name = {1}", op.ID, SqlHelper.Quote(right)))) > 0;

		// The buttons of the logo (login) form, completed by the plug-ins.
		public KeyData[] LogoFormButtons(params KeyData[] buttons)
		{
			PM.RaiseAddLogoFormButton(ref buttons);
			return buttons;
		}

		#endregion

		#region sale

		public Transaction NewTransaction()
		{
			CurrentTransaction = new Transaction(this);
			PM.RaiseAfterInitTransaction();
			return CurrentTransaction;
		}

		public void CancelTransaction()
		{
			CurrentTransaction = null;
			PM.RaiseAfterCancelTransaction();
		}

		// A key of the till: the plug-ins see it first; returns whether one of them processed it. Of the host's own keys
		// only function 394 is here: the fiscal closing of the printer (its Z report), without closing the shift.
		public bool ProcessKey(KeyData key)
		{
			bool processed = false;
			PM.RaiseBeforeKeyPress(key, ref processed);
			if (!processed && key.FunctionCode == KeyType.FunctionKey && key.FunctionParameter == 394)
				Devices.FiscalPrinter?.EndOfDayClosing();
			return processed;
		}

		// Adds an article to the current transaction (a new one if none); null when a plug-in refuses it.
		public TransArticle AddArticle(DbArticle article, decimal quantity, decimal unitPrice, DbVat vat, BarcodeInfo barcode = null)
		{
			Transaction t = CurrentTransaction ?? NewTransaction();
			var item = new TransArticle { Data = article, Quantity = quantity, UnitPrice = unitPrice, TotalPrice = quantity * unitPrice, VatID = vat.ID, VatPercent = vat.Percent };
			t.AddItem(item);
			bool remove = false;
			PM.RaiseAfterAddArticle(item, barcode, ref remove);
			if (remove)
			{
				t.RemoveItem(item);
				item = null;
			}
			else
				PM.RaiseAfterAddItem(item);
			t.CalculateTransTotal();
			return item;
		}

		// Adds a payment; null when a plug-in discards it.
		public TransPayment AddPayment(Transaction t, DbPayment payment, decimal amount)
		{
			bool discard = false;
			PM.RaiseBeforeAddPayment(payment, ref discard);
			if (discard)
				return null;
			var item = new TransPayment { Data = payment, Amount = amount };
			t.AddItem(item);
			PM.RaiseAfterAddItem(item);
			return item;
		}

		public void DeleteItem(TransItem item)
		{
			CurrentTransaction.DeleteItem(item);
			CurrentTransaction.CalculateTransTotal();
			PM.RaiseAfterDeleteItem(item);
		}

		public void RefreshTransactionItems() => CurrentTransaction?.CalculateTransTotal();

		public DbPayment.PrintoutType GetCurrentPrintout(Transaction t) => t.ManualPrintoutSelected;

		// Closes the transaction: plug-in checks, fiscal receipt, save, notification. False when a plug-in stops it;
		// a transaction that is not closed stays the current one.
		public bool CloseTransaction(Transaction t)
		{
			Transaction previous = CurrentTransaction;
			CurrentTransaction = t;
			bool closed = false;
			try
			{
				bool stop = false;
				PM.RaiseBeforeCheckVoucherDifference(t, ref stop);
				if (stop || !PrintFiscalDocument(t))
					return false;
				DB.SaveTransaction(t, true, Training);
				PM.RaiseAfterCloseTransaction(t);
				closed = true;
				return true;
			}
			finally
			{
				CurrentTransaction = closed && previous == t ? null : previous;
			}
		}

		// The plug-ins' last check, the transaction number and the fiscal receipt (unless NoOutput); false when a plug-in stops it.
		bool PrintFiscalDocument(Transaction t)
		{
			bool abort = false;
			PM.RaiseBeforeCloseTransaction(t, ref abort);
			if (abort)
				return false;
			t.CalculateTransTotal();
			if (t.TransNum == 0)
				t.TransNum = SafeConvert.ToInt32(DB.ExecuteScalar("select coalesce(max(trans_num), 0) + 1 from transactions where till_id = " + t.TillID));
			if (t.ManualPrintoutSelected != DbPayment.PrintoutType.NoOutput)
			{
				string xml = TransformXmlData(SerializeToPrinter(t), DB.GetTemplateByIDOrFile(DB.Till.FiscalBillTemplateID, "FiscalBillTemplate.xslt"));
				var id = (FiscalDocumentId)CoordinEvent(BLogicEvents.PrintFiscalBill, xml);
				t.FiscalBillNum = id.DocumentNumber;
				t.FiscalClosingNum = id.FiscalClosingNumber;
			}
			return true;
		}

		// Builds and prints the storno of a saved transaction and returns it (the caller saves it); null when not found or refused.
		public Transaction DeleteTransaction(int transNum, int operatorId, DateTime systemTime, DateTime transDate, TransactionResumeData.DeleteTypes deleteType, bool interactive)
		{
			string file = DB.FindTransaction(transNum, false, false, transDate);
			Transaction source = file == null ? null : DB.LoadTransactionFile(file, this);
			if (source == null)
				return null;
			var storno = (Transaction)source.GetACopy(true, false, true);
			storno.TransNum = storno.FiscalBillNum = storno.FiscalClosingNum = 0;
			storno.TransDate = systemTime;
			storno.BookkeepingDate = BookkeepingDate;
			storno.OperatorID = storno.CashierID = operatorId;
			Transaction previous = CurrentTransaction;
			CurrentTransaction = storno;
			try
			{
				bool abort = false;
				PM.RaiseBeforeDeleteModifyTransaction(source, deleteType, interactive, ref abort);
				if (abort)
					return null;
				storno.AutomaticallySetFiscalReturnComponents(source, deleteType);
				storno.ChangeSign();
				storno.ResumeInformation.Add(new TransactionResumeData { DeleteType = deleteType });
				if (source.ManualPrintoutSelected == DbPayment.PrintoutType.NoOutput)
					storno.ManualPrintoutSelected = DbPayment.PrintoutType.NoOutput;   // a plug-in printed it already
				if (!PrintFiscalDocument(storno))
					return null;
				source.DeleteType = deleteType;
				source.DeleteCashierID = operatorId;
				source.TransDeleteTimestamp = systemTime;
				DB.SerializeTransactionToFile(source, file);
				PM.RaiseAfterDeleteModifyTransaction(source, deleteType, interactive);
				return storno;
			}
			finally { CurrentTransaction = previous; }
		}

		#endregion

		#region printer documents

		// The printer image of the transaction: <transaction><total/><fiscal-bill>…</fiscal-bill></transaction>, the shape the
		// fiscal walker reads; plug-ins add their elements inside fiscal-bill, each article and each payment.
		public string SerializeToPrinter(Transaction t)
		{
			var w = new XmlStringWriter();
			w.WriteStartElement("transaction");
			w.WriteElement("total", t.Total);
			w.WriteStartElement("fiscal-bill");
			PM.RaiseSerializeToPrinterTransItemInElement(w, t);
			w.WriteStartElement("transaction");
			w.WriteElement("trans-num", t.TransNum);
			w.WriteElement("split-num", t.SplitNum);
			w.WriteElement("invoice-num", t.InvoiceNum);
			w.WriteEndElement();
			foreach (TransArticle a in t.GetTransactionItems<TransArticle>(true).Where(a => !a.Deleted && !a.Excluded))
			{
				w.WriteStartElement("article");
				w.WriteElement("description", a.Description);
				w.WriteElement("quantity", a.Quantity);
				w.WriteElement("unit-price", a.UnitPrice);
				w.WriteElement("total-price", a.TotalPrice);
				w.WriteElement("discount-amount", a.TotalPrice - a.DiscountedAmount);
				w.WriteElement("taxable-amount", a.DiscountedAmount);
				w.WriteElement("vat-percent", a.VatPercent);
				w.WriteElement("vat-code", DB.GetVatByID(a.VatID, t.BookkeepingDate)?.Code);
				w.WriteElement("hash-code", a.GetHashCode());
				PM.RaiseSerializeToPrinterTransItemInElement(w, a);
				w.WriteEndElement();
			}
			foreach (TransPayment p in t.GetPayments())
			{
				w.WriteStartElement("payment");
				w.WriteAttribute("type", PaymentTypeName(p.Data.Type));
				w.WriteElement("code", p.Data.Code);
				w.WriteElement("description", p.Description);
				w.WriteElement("amount", p.Amount);
				PM.RaiseSerializeToPrinterTransItemInElement(w, p);
				w.WriteEndElement();
			}
			w.WriteEndElement();
			w.WriteEndElement();
			return w.ToString();
		}

		static string PaymentTypeName(DbPayment.PaymentType type)
		{
			switch (type)
			{
				case DbPayment.PaymentType.Cash: return "cash";
				case DbPayment.PaymentType.SubsidyProvisioning: return "subsidy";
				case DbPayment.PaymentType.PosPrepaidSale: return "customercard";
				default: return "voucher";
			}
		}

		// Applies the template's XSLT; without one the XML is already the document.
		public string TransformXmlData(string xml, DbTemplate template)
		{
			if (string.IsNullOrEmpty(template?.Xslt))
				return xml;
			var xslt = new XslCompiledTransform();
			using (var reader = XmlReader.Create(new StringReader(template.Xslt)))
				xslt.Load(reader);
			var output = new StringWriter();
			using (var input = XmlReader.Create(new StringReader(xml)))
				xslt.Transform(input, null, output);
			return output.ToString();
		}

		// Device events go to the DevManager; a fiscal bill carries the current transaction's fiscal return id (storno).
		public object CoordinEvent(BLogicEvents ev, object arg) => Devices.CoordinEvent(ev, arg, CurrentTransaction?.FiscalReturnID);

		#endregion

		#region day closing

		// Closes a shift (or the day): plug-in checks, the printer's Z report for a day, save, notification, new fiscal day.
		public bool CloseShift(DbShift shift, bool isForced)
		{
			IsCloseShiftInProgress = true;
			try
			{
				bool abort = false;
				PM.RaiseBeforeShiftClose(shift, isForced, false, ref abort);
				if (abort)
					return false;
				if (shift.Level == DbShift.ShiftLevel.Day && Devices.FiscalPrinter != null)
				{
					var data = Devices.FiscalPrinter.EndOfDayClosing();
					shift.FiscalTurnoverAmount = data.TurnoverAmount;
					shift.FiscalReturnTransactionsAmount = data.ReturnTransactionsAmount;
				}
				DB.ChangeShiftAndSerialize(shift, false, false);
				PM.RaiseAfterShiftClosing(shift, false);
				if (shift.Level == DbShift.ShiftLevel.Day && CurrentOperator != null)
					Devices.FiscalPrinter?.OpenFiscalDay(CurrentOperator);
				return true;
			}
			finally { IsCloseShiftInProgress = false; }
		}

		#endregion
	}
}
