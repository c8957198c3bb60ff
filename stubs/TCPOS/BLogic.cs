// Stand-in for the TCPOS host: the business logic (current transaction, host flows that raise the plug-in events, console prompts)
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using TCPOS.DbHelper;
using TCPOS.Debug;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.Devices.FiscalPrinters;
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

		// Before a till function: the fiscal printer tells whether it manages it, and why not.
		public bool CanExecuteFunction(TCPOSFunction function, int parameter)
		{
			var f = new TCPOSFunctionsFiscalManagement((int)function, parameter);
			if (Devices.FiscalPrinter == null || Devices.FiscalPrinter.ManagesFunction(f))
				return true;
			if (f.ErrorMessageNotManaged != null)
				MsgWarning(f.ErrorMessageNotManaged);
			return false;
		}

		// A key of the till: the plug-ins see it first; returns whether one of them processed it. Of the host's own keys
		// only function 394 is here: the fiscal closing of the printer (its Z report), without closing the shift.
		public bool ProcessKey(KeyData key)
		{
			if (CurrentTransaction == null)
				NewTransaction();   // the keys of the sale screen work on the current transaction
			bool processed = false;
			PM.RaiseBeforeKeyPress(key, ref processed);
			if (!processed && key.FunctionCode == KeyType.FunctionKey && key.FunctionParameter == 394)
				Devices.FiscalPrinter?.EndOfDayClosing();
			return processed;
		}

		// Adds an article to the current transaction (a new one if none); null when a plug-in refuses it. An article with a
		// causal gives the transaction its causal; a subsidy of the transaction is spread again.
		public TransArticle AddArticle(DbArticle article, decimal quantity, decimal unitPrice, DbVat vat, BarcodeInfo barcode = null)
		{
			Transaction t = CurrentTransaction ?? NewTransaction();
			var item = new TransArticle { Data = article, Quantity = quantity, UnitPrice = unitPrice, TotalPrice = quantity * unitPrice, VatID = vat.ID, VatPercent = vat.Percent,
				Subsidized = article.Subsidized, Entered = article.Programmable ? TransItem.EnterMode.Programmable : TransItem.EnterMode.Manual };
			t.AddItem(item);
			bool remove = false;
			PM.RaiseAfterAddArticle(item, barcode, ref remove);
			if (remove)
			{
				t.RemoveItem(item);
				item = null;
			}
			else
			{
				if (article.CausalID != 0)
					t.ArticleCausal = new TransArticleCausal { Causal = DB.SelectObject<DbArticleCausal>("select * from article_causals where id = " + article.CausalID, false) };
				PM.RaiseAfterAddItem(item);
			}
			t.Subsidy?.DistributeSubsidy();
			t.CalculateTransTotal();
			return item;
		}

		// Attaches a customer card to the current transaction (a new one if none). A subsidy customer brings the subsidy: it
		// charges its fixed-share article (entered automatically, an item of the subsidy) and pays for the subsidized articles.
		public TransCustomer AddCustomer(DbCustomer customer)
		{
			Transaction t = CurrentTransaction ?? NewTransaction();
			var item = new TransCustomer { Data = customer, CardType = customer.CardType };
			DbSubsidy data = DB.SelectObject<DbSubsidy>("select * from subsidies where id = " + customer.SubsidyID, false);
			if (data != null)
			{
				var subsidy = new TransSubsidy { Data = data, Amount = data.Amount };
				DbArticle share = DB.GetArticleByID(data.FixedShareArticleID);
				if (share != null)
				{
					decimal price = SafeConvert.ToDecimal(share["price"]);
					DbVat vat = DB.GetVatByID(SafeConvert.ToInt32(share["vat_id"]), BookkeepingDate);
					subsidy.AddItem(new TransArticle { Data = share, Quantity = 1, UnitPrice = price, TotalPrice = price, VatID = vat.ID, VatPercent = vat.Percent,
						Entered = TransItem.EnterMode.Automatic });
				}
				item.AddItem(subsidy);
			}
			t.AddItem(item);
			t.Subsidy?.DistributeSubsidy();
			t.CalculateTransTotal();
			return item;
		}

		// Makes the sale an invoice to the customer (attached as its customer): the till's next invoice number, direct when
		// the fiscal printer issues direct invoices.
		public TransCustomer AddInvoiceCustomer(DbCustomer customer)
		{
			TransCustomer item = AddCustomer(customer);
			Transaction t = CurrentTransaction;
			t.InvoiceNum = SafeConvert.ToInt32(DB.ExecuteScalar("select coalesce(max(invoice_num), 0) + 1 from transactions where till_id = " + t.TillID));
			t.InvoiceIsDirect = Devices.FiscalPrinter?.ManagesDirectInvoices == true;
			return item;
		}

		// Tops up the card of the transaction's customer: a prepayment (its cash part the whole amount), sold as the shop's
		// VAT-collection article at the customer's recharge VAT (an item of the prepayment). The prepayment is booked on the
		// card, so it is among the transaction's payments but it does not pay the receipt.
		public TransPrepayment AddPrepayment(Transaction t, DbPayment payment, decimal amount)
		{
			var item = new TransPrepayment { Data = payment, Amount = amount, CashAmount = amount };
			DbArticle vatCollection = DB.GetArticleByID(DB.Shop.PrecollectedPrepaymentArticleId);
			if (vatCollection != null)
			{
				DbVat vat = DB.Vats.FirstOrDefault(v => v.Percent == t.Customer?.Data.PrepayRechargeVat) ?? DB.GetVatByID(DB.Shop.PrepayRechargeVatID, BookkeepingDate);
				item.AddItem(new TransArticle { Data = vatCollection, Quantity = 1, UnitPrice = amount, TotalPrice = amount, VatID = vat.ID, VatPercent = vat.Percent,
					Entered = TransItem.EnterMode.Automatic });
			}
			t.AddItem(item);
			PM.RaiseAfterAddItem(item);
			t.CalculateTransTotal();
			return item;
		}

		// A discount on the subtotal: its percent of what the articles cost now, spread over them in proportion (the last one
		// takes the rounding).
		public TransDiscount AddDiscount(DbDiscount discount)
		{
			Transaction t = CurrentTransaction ?? NewTransaction();
			var articles = t.GetTransactionItems<TransArticle>(true).Where(a => !a.Deleted && !a.Excluded && a.OwnerMenu == null).ToList();
			decimal subtotal = articles.Sum(a => a.TotalDiscountedPriceWithSubitems);
			var item = new TransDiscount { Data = discount, Amount = Math.Round(subtotal * discount.Percent / 100, 2) };
			decimal left = item.Amount;
			for (int i = 0; i < articles.Count; i++)
			{
				decimal share = i == articles.Count - 1 ? left : Math.Round(item.Amount * articles[i].TotalDiscountedPriceWithSubitems / subtotal, 2);
				articles[i].DiscountValues.Add(share);
				left -= share;
			}
			t.AddItem(item);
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
			if (t.Total < 0 && string.IsNullOrEmpty(t.FiscalReturnID))   // a return with no source transaction: the host makes up its fiscal return id
				t.FiscalReturnID = string.Format(CultureInfo.InvariantCulture, "0#0#{0}#{1:yyyyMMddHHmmss}", (int)TransactionResumeData.DeleteTypes.RefundOrUnreversableZTransaction, t.TransDate);
			if (t.ManualPrintoutSelected != DbPayment.PrintoutType.NoOutput)
			{
				string xml = TransformXmlData(SerializeToPrinter(t), DB.GetTemplateByIDOrFile(DB.Till.FiscalBillTemplateID, "FiscalBillTemplate.xslt"));
				var id = (FiscalDocumentId)CoordinEvent(BLogicEvents.PrintFiscalBill, xml);
				t.FiscalBillNum = id.DocumentNumber;
				t.FiscalClosingNum = id.FiscalClosingNumber;
			}
			return true;
		}

		// The storno of a saved transaction, in the host's order: the plug-ins check the source (and may write on it), the
		// copy with its fiscal return id as the void code is printed, the plug-ins are told; returns it for the caller to
		// save, or null when not found or refused.
		public Transaction DeleteTransaction(int transNum, int operatorId, DateTime systemTime, DateTime transDate, TransactionResumeData.DeleteTypes deleteType, bool interactive)
		{
			var mode = new DeleteOperationsFiscalManagement(deleteType, null);
			if (Devices.FiscalPrinter != null && !Devices.FiscalPrinter.ManagesDeleteMode(mode))
			{
				MsgWarning(mode.ErrorMessageNotManaged);   // the fiscal printer refuses this delete mode
				return null;
			}
			string file = DB.FindTransaction(transNum, false, false, transDate);
			Transaction source = file == null ? null : DB.LoadTransactionFile(file, this);
			if (source == null)
				return null;
			Transaction previous = CurrentTransaction;
			CurrentTransaction = source;
			try
			{
				bool abort = false;
				PM.RaiseBeforeDeleteModifyTransaction(source, deleteType, interactive, ref abort);
				if (abort)
					return null;
				var storno = (Transaction)source.GetACopy(true, false, true);
				storno.TransNum = storno.FiscalBillNum = storno.FiscalClosingNum = 0;
				storno.TransDate = systemTime;
				storno.BookkeepingDate = BookkeepingDate;
				storno.OperatorID = storno.CashierID = operatorId;
				storno.AutomaticallySetFiscalReturnComponents(source, deleteType);
				storno.ChangeSign();
				storno.ResumeInformation.Add(new TransactionResumeData { DeleteType = deleteType });
				CurrentTransaction = storno;
				if (!PrintFiscalDocument(storno))
					return null;
				source.DeleteType = deleteType;
				source.DeleteCashierID = operatorId;
				source.TransDeleteTimestamp = systemTime;
				DB.SerializeTransactionToFile(source, file);
				PM.RaiseAfterDeleteModifyTransaction(storno, deleteType, interactive);
				return storno;
			}
			finally { CurrentTransaction = previous; }
		}

		#endregion

		#region printer documents

		// The printer image of the transaction: its header and total, the articles, the discounts and the payments (type = the
		// host's payment type; not the prepayments, booked on the customer's card); plug-ins add their elements inside the
		// transaction, each article and each payment. The fiscal-bill template turns it into the fiscal document.
		public string SerializeToPrinter(Transaction t)
		{
			var w = new XmlStringWriter();
			w.WriteStartElement("transaction");
			w.WriteElement("trans-num", t.TransNum);
			w.WriteElement("split-num", t.SplitNum);
			w.WriteElement("invoice-num", t.InvoiceNum);
			w.WriteElement("total", t.Total);
			if (t.InvoiceNum > 0)   // an invoice: who issues it and the customer's fiscal data
			{
				w.WriteStartElement("lender-lines");
				w.WriteElement("line", DB.Shop.Description);
				w.WriteEndElement();
				DbCustomer c = t.Customer?.Data;
				w.WriteStartElement("trans-item");
				w.WriteAttribute("type", "customer-fiscal-data");
				w.WriteElement("name", c?.Name);
				w.WriteElement("surname", c?.Surname);
				w.WriteElement("resid-street", c?.ResidStreet);
				w.WriteElement("resid-zip", c?.ResidZip);
				w.WriteElement("resid-city", c?.ResidCity);
				w.WriteElement("resid-district", c?.ResidDistrict);
				w.WriteElement("resid-country", c?.ResidCountry);
				w.WriteElement("fiscal-vat-number", c?.FiscalVatNumber);
				w.WriteElement("fiscal-code", c?.FiscalCode);
				w.WriteEndElement();
			}
			PM.RaiseSerializeToPrinterTransItemInElement(w, t);
			foreach (TransArticle a in t.GetTransactionItems<TransArticle>(true).Where(a => !a.Deleted && !a.Excluded))
			{
				w.WriteStartElement("article");
				w.WriteElement("description", a.Description);
				w.WriteElement("quantity", a.Quantity);
				w.WriteElement("unit-price", a.UnitPrice);
				w.WriteElement("total-price", a.TotalPrice);
				w.WriteElement("discount-amount", a.DiscountedAmount - a.TotalPrice);   // the adjustment: negative for a discount
				w.WriteElement("taxable-amount", a.DiscountedAmount);
				w.WriteElement("vat-percent", a.VatPercent);
				w.WriteElement("vat-code", DB.GetVatByID(a.VatID, t.BookkeepingDate)?.Code);
				w.WriteElement("hash-code", a.GetHashCode());
				PM.RaiseSerializeToPrinterTransItemInElement(w, a);
				w.WriteEndElement();
			}
			foreach (TransDiscount d in t.GetTransactionItems<TransDiscount>().Where(d => !d.Deleted))
			{
				w.WriteStartElement("discount");
				w.WriteElement("description", d.Description);
				w.WriteElement("total-price", d.Amount);
				w.WriteStartElement("applied-on");
				w.WriteAttribute("numeric-value", (int)d.Data.AppliedOn);
				w.WriteEndElement();
				w.WriteEndElement();
			}
			foreach (TransPayment p in t.GetPayments().Where(p => !p.IsPrepayment))
			{
				w.WriteStartElement("payment");
				w.WriteAttribute("type", p.Data.Type);
				w.WriteElement("code", p.Data.Code);
				w.WriteElement("description", p.Description);
				w.WriteElement("amount", p.Amount);
				PM.RaiseSerializeToPrinterTransItemInElement(w, p);
				w.WriteEndElement();
			}
			w.WriteEndElement();
			return w.ToString();
		}

		// Applies the template's XSLT (e.g. FiscalBillTemplate.xslt); without one the XML is used as it is.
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

		// Device events go to the DevManager, traced with what they carry; a fiscal bill carries the current transaction's
		// fiscal return id (storno).
		public object CoordinEvent(BLogicEvents ev, object arg)
		{
			Trace.Trc("{0}: {1}", ev, arg);
			return Devices.CoordinEvent(ev, arg, CurrentTransaction?.FiscalReturnID);
		}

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
