// Stand-in for the TCPOS host: the transaction model (a tree of items: articles, payments, customer, subsidy)
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TCPOS.FrontEnd.DataClasses;

namespace TCPOS.FrontEnd.BusinessLogic
{
	public class TransItem
	{
		public enum ItemTypes { Other, Transaction, Article }
		public enum EnterMode { Manual, Automatic, Programmable }

		List<TransItem> items = new List<TransItem>();
		Dictionary<string, object> customFields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public TransItem Owner { get; private set; }

		public Transaction OwnerTransaction
		{
			get
			{
				for (TransItem o = Owner; o != null; o = o.Owner)
					if (o is Transaction t)
						return t;
				return null;
			}
		}

		public virtual BLogic BL => OwnerTransaction?.BL;

		public virtual ItemTypes ItemType => ItemTypes.Other;

		public virtual string Description => "";

		public EnterMode Entered { get; set; }

		// Deleted items stay in the transaction (journal); excluded items are not charged.
		public bool Deleted { get; set; }

		public bool Excluded { get; set; }

		// The transaction this one refers to (source of a storno or refund).
		public Transaction AdditionalTransaction { get; set; }

		public int SubItemsCount => items.Count;

		public TransItem this[int index] => items[index];

		internal IDictionary<string, object> CustomFields => customFields;

		public object GetCustomField(string name) => customFields.TryGetValue(name, out object v) ? v : null;

		public void SetCustomField(string name, object value) => customFields[name] = value;

		public void DeleteCustomField(string name) => customFields.Remove(name);

		public void AddItem(TransItem item)
		{
			item.Owner?.items.Remove(item);
			item.Owner = this;
			items.Add(item);
		}

		// Marks the item deleted; an equal item (same type and description) stands for it when it is not in the tree.
		public void DeleteItem(TransItem item)
		{
			var all = GetItems(typeof(TransItem), true).Cast<TransItem>().ToList();
			TransItem found = all.Contains(item) ? item : all.FirstOrDefault(i => !i.Deleted && i.GetType() == item.GetType() && i.Description == item.Description);
			if (found != null)
				found.Deleted = true;
		}

		// Takes the item out of this subtree.
		public virtual void RemoveItem(TransItem item)
		{
			if (items.Remove(item))
				item.Owner = null;
			else
				foreach (TransItem child in items)
					child.RemoveItem(item);
		}

		public ArrayList GetItems(Type type) => GetItems(type, false);

		public ArrayList GetItems(Type type, bool recursive) => new ArrayList(Walk(recursive).Where(type.IsInstanceOfType).ToList());

		public ArrayList GetItems(ItemTypes type, bool recursive) => new ArrayList(Walk(recursive).Where(i => i.ItemType == type).ToList());

		public List<T> GetTransactionItems<T>() => GetTransactionItems<T>(false);

		public List<T> GetTransactionItems<T>(bool recursive) => Walk(recursive).OfType<T>().ToList();

		IEnumerable<TransItem> Walk(bool recursive)
		{
			foreach (TransItem child in items.ToList())
			{
				yield return child;
				if (recursive)
					foreach (TransItem sub in child.Walk(true))
						yield return sub;
			}
		}

		// Deep copy of the item and its subtree.
		internal TransItem CopyTree(bool withItems, bool withCustomFields)
		{
			var copy = (TransItem)MemberwiseClone();
			copy.Owner = null;
			copy.customFields = new Dictionary<string, object>(withCustomFields ? customFields : new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
			copy.items = new List<TransItem>();
			copy.CopyOwnState();
			if (withItems)
				foreach (TransItem child in items)
					copy.AddItem(child.CopyTree(true, withCustomFields));
			return copy;
		}

		// Gives a fresh copy the lists it must not share with the original.
		protected virtual void CopyOwnState() { }
	}

	public class Transaction : TransItem
	{
		public class SignatureData { }

		internal BLogic bl;

		public Transaction() { }

		public Transaction(BLogic bl)
		{
			this.bl = bl;
			BeginningTimestamp = TransDate = bl.SystemTime;
			BookkeepingDate = bl.BookkeepingDate;
			TillID = bl.DB.Till?.ID ?? 0;
			OperatorID = CashierID = bl.CurrentOperator?.ID ?? 0;
		}

		public override BLogic BL => bl ?? base.BL;

		public override ItemTypes ItemType => ItemTypes.Transaction;

		public string GUID { get; set; } = Guid.NewGuid().ToString();
		public int TillID { get; set; }
		public int TransNum { get; set; }
		public int SplitNum { get; set; }
		public int DestinationSplitNum { get; set; }
		public int InvoiceNum { get; set; }
		public bool InvoiceIsDirect { get; set; }
		public int ReceiptNum { get; set; }
		public int FiscalBillNum { get; set; }
		public int FiscalClosingNum { get; set; }
		public string FiscalReturnID { get; set; }
		public int OperatorID { get; set; }
		public int CashierID { get; set; }
		public int DeleteCashierID { get; set; }
		public int GuestsNum { get; set; }
		public int PrintCount { get; set; }
		public int PreprintCount { get; set; }
		public DateTime BeginningTimestamp { get; set; }
		public DateTime TransDate { get; set; }
		public DateTime BookkeepingDate { get; set; }
		public DateTime TransDeleteTimestamp { get; set; }
		public TransactionResumeData.DeleteTypes DeleteType { get; set; }
		public DbPayment.PrintoutType ManualPrintoutSelected { get; set; }
		public DbPricelevel Pricelevel { get; set; }
		public TransArticleCausal ArticleCausal { get; set; }
		public StornoDetail StornoDetails { get; set; }
		public List<SignatureData> PrePrintSignatures { get; set; }
		public List<SignatureData> RePrintSignatures { get; set; }
		public List<SignatureData> ExpNoteSignatures { get; set; }
		public SignatureData SignatureDataInvoice { get; set; }
		public List<VatDetail> VatDetails { get; private set; } = new List<VatDetail>();
		public List<TaxDetail> TransactionTaxes { get; private set; } = new List<TaxDetail>();
		public List<TransactionResumeData> ResumeInformation { get; private set; } = new List<TransactionResumeData>();
		public decimal Total { get; private set; }
		public decimal? TaxTotal { get; set; }

		public bool HasDataDefined => SubItemsCount > 0;

		public TransCustomer Customer => GetTransactionItems<TransCustomer>().FirstOrDefault(c => !c.Deleted);

		public TransSubsidy Subsidy => Customer?.Subsidy;

		public decimal SubsidizedAmount => LiveArticles.Where(a => a.Subsidized).Sum(a => a.SubsidizedAmount);

		IEnumerable<TransArticle> LiveArticles => GetTransactionItems<TransArticle>(true).Where(a => !a.Deleted && !a.Excluded && a.OwnerMenu == null);

		public TransPayment[] GetPayments() => GetTransactionItems<TransPayment>(true).Where(p => !p.Deleted).ToArray();

		// Rebuilds the VAT summary from the articles, then the totals.
		public void CalculateTransTotal()
		{
			VatDetails = LiveArticles.GroupBy(a => new { a.VatID, a.VatPercent })
				.Select(g => new VatDetail { VatID = g.Key.VatID, Percent = g.Key.VatPercent, GrossAmount = g.Sum(a => a.TotalDiscountedPriceWithSubitems) })
				.ToList();
			CalculateAndOverwriteTransTotalsWithoutRecalc();
		}

		// Totals from the articles and the VAT summary as they are.
		public void CalculateAndOverwriteTransTotalsWithoutRecalc()
		{
			Total = LiveArticles.Sum(a => a.TotalDiscountedPriceWithSubitems);
			TaxTotal = VatDetails.Sum(v => Math.Round(v.GrossAmount * v.Percent / (100 + v.Percent), 2));
		}

		// paymentId is a row of the payments table; this host has one currency and no payment ways.
		public void AddPayment(int paymentId, int currencyId, int paymentWayId, decimal amount)
		{
			DbPayment payment = BL.DB.SelectObject<DbPayment>("select * from payments where id = " + paymentId, false)
				?? throw new ArgumentException("No payment with id " + paymentId);
			BL.AddPayment(this, payment, amount);
		}

		public void ChangeSign()
		{
			foreach (TransArticle a in GetTransactionItems<TransArticle>(true))
				a.ChangeSign();
			foreach (TransPayment p in GetTransactionItems<TransPayment>(true))
				p.Amount = -p.Amount;
			foreach (TransDiscount d in GetTransactionItems<TransDiscount>(true))
				d.Amount = -d.Amount;
		}

		// A partial storno reverses only what is still charged: deleted and excluded items are dropped.
		public void PrepareForPartialStorno()
		{
			foreach (TransItem item in GetItems(typeof(TransItem), true).Cast<TransItem>().Where(i => i.Deleted || i.Excluded).ToList())
				RemoveItem(item);
			ChangeSign();
		}

		// withItems: copy the items too; keepIdentity: same GUID (false gives the copy a new one); withCustomFields: copy them too.
		public object GetACopy(bool withItems, bool keepIdentity, bool withCustomFields)
		{
			var copy = (Transaction)CopyTree(withItems, withCustomFields);
			if (!keepIdentity)
				copy.GUID = Guid.NewGuid().ToString();
			return copy;
		}

		protected override void CopyOwnState()
		{
			VatDetails = VatDetails.Select(v => new VatDetail { VatID = v.VatID, Percent = v.Percent, GrossAmount = v.GrossAmount }).ToList();
			TransactionTaxes = TransactionTaxes.Select(t => new TaxDetail { TaxableAmount = t.TaxableAmount, TaxAmount = t.TaxAmount, TaxQuantity = t.TaxQuantity }).ToList();
			ResumeInformation = new List<TransactionResumeData>(ResumeInformation);
		}

		// Fiscal return id: "closing#bill#deleteType#yyyyMMddHHmmss" of the source document.
		public void AutomaticallySetFiscalReturnComponents(Transaction source, TransactionResumeData.DeleteTypes deleteType)
		{
			FiscalReturnID = string.Format(CultureInfo.InvariantCulture, "{0}#{1}#{2}#{3:yyyyMMddHHmmss}",
				source.FiscalClosingNum, source.FiscalBillNum, (int)deleteType, source.TransDate);
			DeleteType = deleteType;
			AdditionalTransaction = source;
		}

		// Reads "closing#bill#(deleteType|serial)#(yyyyMMddHHmmss|ddMMyyyy)"; returns the parts, or null when the id is not valid.
		public static object ParseFiscalReturnComponents(string voidCode, ref int closingNum, ref int billNum,
			ref TransactionResumeData.DeleteTypes deleteType, ref DateTime date)
		{
			string[] parts = (voidCode ?? "").Split('#');
			if (parts.Length < 4 || !int.TryParse(parts[0], out int closing) || !int.TryParse(parts[1], out int bill)
				|| !DateTime.TryParseExact(parts[3], parts[3].Length > 8 ? "yyyyMMddHHmmss" : "ddMMyyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime when))
				return null;
			closingNum = closing;
			billNum = bill;
			date = when;
			if (int.TryParse(parts[2], out int type))
				deleteType = (TransactionResumeData.DeleteTypes)type;
			return parts;
		}
	}

	public class TransArticle : TransItem
	{
		public DbArticle Data { get; set; }
		public decimal Quantity { get; set; }
		public decimal UnitPrice { get; set; }
		public decimal TotalPrice { get; set; }
		public int VatID { get; set; }
		public decimal VatPercent { get; set; }
		public bool Offered { get; set; }
		public bool Discarded { get; set; }
		public bool Subsidized { get; set; }
		public decimal SubsidizedAmount { get; set; }
		// Amounts taken off TotalPrice.
		public List<decimal> DiscountValues { get; private set; } = new List<decimal>();
		public List<decimal> PromotionValues { get; private set; } = new List<decimal>();

		public override ItemTypes ItemType => ItemTypes.Article;

		public override string Description => Data?.Description ?? "";

		public TransArticle OwnerMenu => Owner as TransArticle;

		public decimal DiscountedAmount => TotalPrice - DiscountValues.Sum() - PromotionValues.Sum();

		public decimal TotalDiscountedPriceWithSubitems =>
			DiscountedAmount + GetTransactionItems<TransArticle>(true).Where(a => !a.Deleted && !a.Excluded).Sum(a => a.DiscountedAmount);

		internal void ChangeSign()
		{
			Quantity = -Quantity;
			TotalPrice = -TotalPrice;
			SubsidizedAmount = -SubsidizedAmount;
			DiscountValues = DiscountValues.Select(d => -d).ToList();
			PromotionValues = PromotionValues.Select(d => -d).ToList();
		}

		protected override void CopyOwnState()
		{
			DiscountValues = new List<decimal>(DiscountValues);
			PromotionValues = new List<decimal>(PromotionValues);
		}
	}

	// A discount on the subtotal; its amount is taken off the articles (their DiscountValues).
	public class TransDiscount : TransItem
	{
		public DbDiscount Data { get; set; }
		public decimal Amount { get; set; }

		public override string Description => Data?.Description ?? "";
	}

	public class TransPayment : TransItem
	{
		public DbPayment Data { get; set; }
		public decimal Amount { get; set; }
		public DbPaymentWay Way { get; set; }

		public bool IsPrepayment => this is TransPrepayment;

		public override string Description => Data?.Description ?? "";
	}

	// A prepaid amount booked on the customer card (cash and voucher parts).
	public class TransPrepayment : TransPayment
	{
		public DbPayment.PaymentType Type => Data.Type;
		public decimal CashAmount { get; set; }
		public decimal VoucherAmount { get; set; }
	}

	public class TransCustomer : TransItem
	{
		public DbCustomer Data { get; set; }
		public DbCustomer.Types CardType { get; set; }

		public PrepayMode PrepayMode => Data?.CurrentPrepayMode ?? PrepayMode.None;

		public bool IsPreCollected => PrepayMode == PrepayMode.PrecollectedValue;

		public TransSubsidy Subsidy => GetTransactionItems<TransSubsidy>().FirstOrDefault(s => !s.Deleted);

		// Its items: its subtree, and the prepayments of its transaction (items of the transaction booked on this card).
		public TransItem GetItem(TransItem item) => GetItems(typeof(TransItem), true).Contains(item) || IsPrepaymentOnCard(item) ? item : null;

		// Taking a prepayment off the card takes it out of the transaction.
		public override void RemoveItem(TransItem item)
		{
			if (IsPrepaymentOnCard(item))
				OwnerTransaction.RemoveItem(item);
			else
				base.RemoveItem(item);
		}

		bool IsPrepaymentOnCard(TransItem item) => item is TransPrepayment && item.Owner != null && item.Owner == OwnerTransaction;

		// Reverses the amounts booked on the card by its prepayments.
		public bool DoStornoAmounts()
		{
			foreach (TransPrepayment p in OwnerTransaction.GetTransactionItems<TransPrepayment>())
			{
				p.CashAmount = -p.CashAmount;
				p.VoucherAmount = -p.VoucherAmount;
			}
			return true;
		}
	}

	public class TransSubsidy : TransItem
	{
		public DbSubsidy Data { get; set; }
		// Amount the subsidy pays for the subsidized articles.
		public decimal Amount { get; set; }

		public int ID => Data?.ID ?? 0;

		// Spreads Amount over the subsidized articles of the transaction, in order.
		public void DistributeSubsidy()
		{
			decimal left = Amount;
			foreach (TransArticle a in OwnerTransaction.GetTransactionItems<TransArticle>(true).Where(a => a.Subsidized && !a.Deleted && !a.Excluded))
			{
				a.SubsidizedAmount = Math.Min(left, a.DiscountedAmount);
				left -= a.SubsidizedAmount;
			}
		}
	}

	public class TransArticleCausal
	{
		public DbArticleCausal Causal { get; set; }
	}

	public class TransactionResumeData
	{
		public enum DeleteTypes
		{
			None, Delete, RemoveItems, ArticleRemoved, ArticleQuantityRemoved, ArticleQuantityDecrement, DiscountSupplementRemoved,
			TransactionExceedingPaidAmount, AllTransactionExcludeds, AllItemsInCurrentBill, AllItemsInCurrentTransaction, RemoveArticle,
			TransactionRestored, DeleteTransaction, StornoPartialTransaction, StornoTransaction, RefundOrUnreversableZTransaction
		}

		public DeleteTypes DeleteType { get; set; }

		public string PaymentsHash { get; set; }
	}

	public class StornoDetail
	{
		public enum TransactionStornoType { SourceTransaction, StornoTransaction }

		public StornoDetail(TransactionStornoType type, DateTime date, int tillId, string tillCode, int transNum, int splitNum)
		{
			Type = type;
			Date = date;
			TillID = tillId;
			TillCode = tillCode;
			TransNum = transNum;
			SplitNum = splitNum;
		}

		public TransactionStornoType Type { get; }
		public DateTime Date { get; }
		public int TillID { get; }
		public string TillCode { get; }
		public int TransNum { get; }
		public int SplitNum { get; }
	}

	public class VatDetail
	{
		public int VatID { get; set; }
		public decimal Percent { get; set; }
		public decimal GrossAmount { get; set; }
	}

	public class TaxDetail
	{
		public decimal TaxableAmount { get; set; }
		public decimal TaxAmount { get; set; }
		public decimal TaxQuantity { get; set; }
	}
}
