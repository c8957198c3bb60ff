// Stand-in for the TCPOS host: data records (public fields mapped to columns with [DbField]; other columns kept by name)
using System;
using System.Collections.Generic;

namespace TCPOS.FrontEnd.DataClasses
{
	[AttributeUsage(AttributeTargets.Class)]
	public class DbTableAttribute : Attribute
	{
		public DbTableAttribute(string name) { Name = name; }

		public string Name { get; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class DbFieldAttribute : Attribute
	{
		public DbFieldAttribute(string name) { Name = name; }

		public string Name { get; }

		public bool Nullable { get; set; }
	}

	public class NonStandardField
	{
		public NonStandardField(string name, object value) { Name = name; Value = value; }

		public string Name { get; }

		public object Value { get; }
	}

	public class LocalDBClassBase
	{
		internal readonly Dictionary<string, object> OtherFields = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public object this[string name]
		{
			get { return OtherFields.TryGetValue(name, out object v) ? v : null; }
			set { OtherFields[name] = value; }
		}

		public NonStandardField GetOtherFieldByname(string name) => OtherFields.TryGetValue(name, out object v) ? new NonStandardField(name, v) : null;
	}

	public class DbGenericRecord : LocalDBClassBase
	{
		public string TableName { get; private set; }

		public void SetTableName(string name) => TableName = name;
	}

	public class DbComplexRecord
	{
		public List<string> PreStatements = new List<string>();
	}

	[DbTable("vats")]
	public class DbVat : LocalDBClassBase
	{
		[DbField("id")] public int ID;
		[DbField("code")] public string Code;
		[DbField("description")] public string Description;
		[DbField("percent")] public decimal Percent;
	}

	[DbTable("tills")]
	public class DbTill : LocalDBClassBase
	{
		public enum Types { FiscalPrinter, FiscalDrawer }

		[DbField("id")] public int ID;
		[DbField("code")] public string Code;
		[DbField("till_type")] public Types TillType;
		[DbField("fiscal_bill_template_id")] public int FiscalBillTemplateID;
		[DbField("bill_template_id")] public int BillTemplateID;
		[DbField("invoice_template_id")] public int InvoiceTemplateID;
		[DbField("default_pricelevel_id")] public int DefaultPricelevelID;
	}

	[DbTable("shops")]
	public class DbShop : LocalDBClassBase
	{
		[DbField("id")] public int ID;
		[DbField("description")] public string Description;
		[DbField("prepay_recharge_vat_id")] public int PrepayRechargeVatID;
		[DbField("exempted_article_vat_id")] public int ExemptedArticleVatID;
		[DbField("precollected_prepayment_article_id")] public int PrecollectedPrepaymentArticleId;
	}

	[DbTable("shifts")]
	public class DbShift : LocalDBClassBase
	{
		public enum ShiftLevel { Shift, Day }

		[DbField("id")] public int ID;
		[DbField("level")] public ShiftLevel Level;
		[DbField("bookkeeping_date")] public DateTime BookkeepingDate;
		[DbField("fiscal_turnover_amount")] public decimal FiscalTurnoverAmount;
		[DbField("fiscal_return_transactions_amount")] public decimal FiscalReturnTransactionsAmount;
		[DbField("grand_turnover_amount")] public decimal GrandTurnoverAmount;
		[DbField("grand_refunds_amount")] public decimal GrandRefundsAmount;
	}

	[DbTable("payments")]
	public class DbPayment : LocalDBClassBase
	{
		public enum PaymentType { Cash, DiscountVoucher, PosPrepaidSale, SubsidyProvisioning, CreditCard }
		public enum PrintoutType { Default, NoOutput, Invoice }

		[DbField("id")] public int ID;
		[DbField("code")] public string Code;
		[DbField("description")] public string Description;
		[DbField("payment_type")] public PaymentType Type;
	}

	public class DbPaymentWay : LocalDBClassBase
	{
		[DbField("ignore_to_rt")] public bool IgnoreToRT;
	}

	[DbTable("articles")]
	public class DbArticle : LocalDBClassBase
	{
		[DbField("id")] public int ID;
		[DbField("description")] public string Description;
		[DbField("programmable")] public bool Programmable;   // price entered at the till (e.g. a rounding)
		[DbField("subsidized")] public bool Subsidized;       // a subsidy (convenzione) pays for it
		[DbField("causal_id")] public int CausalID;           // its article causal (article_causals), 0 for none
	}

	public enum PrepayMode { None, PrepaidRecharging, ShowOnCopyOfReceipt, PrecollectedValue }

	// A customer card (customers): its type, the subsidy it brings, how the VAT of its prepayments is collected and its fiscal data (invoices).
	public class DbCustomer : LocalDBClassBase
	{
		public enum Types { Standard, DEBITOR, VoucherCardPlus, Subsidy }

		[DbField("description")] public string Description;
		[DbField("card_type")] public Types CardType;
		[DbField("subsidy_id")] public int SubsidyID;
		[DbField("current_prepay_mode")] public PrepayMode CurrentPrepayMode;
		[DbField("prepay_recharge_vat")] public decimal? PrepayRechargeVat;
		[DbField("name")] public string Name;
		[DbField("surname")] public string Surname;
		[DbField("resid_street")] public string ResidStreet;
		[DbField("resid_zip")] public string ResidZip;
		[DbField("resid_city")] public string ResidCity;
		[DbField("resid_district")] public string ResidDistrict;
		[DbField("resid_country")] public string ResidCountry;
		[DbField("fiscal_vat_number")] public string FiscalVatNumber;
		[DbField("fiscal_code")] public string FiscalCode;
	}

	// An article causal (article_causals): what selling the article means, e.g. issuing a credit voucher.
	public class DbArticleCausal : LocalDBClassBase
	{
		public enum Types { Standard, CreditVoucher }

		[DbField("causal_type")] public Types CausalType;
	}

	// A subsidy (subsidies): what it pays of the subsidized articles of a sale; the fixed-share article is charged with it.
	public class DbSubsidy : LocalDBClassBase
	{
		[DbField("id")] public int ID;
		[DbField("amount")] public decimal Amount;
		[DbField("fixed_share_article_id")] public int FixedShareArticleID;
	}

	[DbTable("discounts")]
	public class DbDiscount : LocalDBClassBase
	{
		public enum ApplicationType { Total, Subtotal, SelectedArticle, Key }

		[DbField("id")] public int ID;
		[DbField("description")] public string Description;
		[DbField("percent")] public decimal Percent;
		[DbField("application_type")] public ApplicationType AppliedOn;
	}

	[DbTable("operators")]
	public class DbOperator : LocalDBClassBase
	{
		[DbField("id")] public int ID;
		[DbField("code")] public string Code;
		[DbField("description")] public string Description;
	}

	public class DbPricelevel : LocalDBClassBase
	{
		[DbField("id")] public int ID;
		[DbField("description")] public string Description;
	}

	// A document template: the XSLT text applied by BLogic.TransformXmlData (empty: the XML is used as it is).
	public class DbTemplate : LocalDBClassBase
	{
		[DbField("id")] public int ID;
		[DbField("xslt")] public string Xslt;
	}

	public class DbSystemParameters : LocalDBClassBase
	{
		public enum RoundingMethod { PayWhenRounded, DiscountWhenRounded, RevenueWhenRounded }

		// Used both as a named country and as its ISO 3166 number.
		public struct CountryCodes
		{
			public static readonly CountryCodes Italy = new CountryCodes(380), C380_ITALY = Italy;

			readonly int code;

			public CountryCodes(int code) { this.code = code; }

			public static implicit operator int(CountryCodes c) => c.code;

			public override string ToString() => code.ToString();
		}

		public CountryCodes Country = CountryCodes.Italy;
		public RoundingMethod PayRoundingMethod;
		public string TransactionIDBarcodePrefix = "";
	}
}
