// Stand-in for the TCPOS host: base of the fiscal printer drivers (fiscal XML walker, slip renderer, helpers)
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.Utilities;

namespace TCPOS.FrontEnd.Devices.FiscalPrinters
{
	public abstract class FiscalPrinterBase
	{
		[Flags]
		public enum FontAttributes { NORMAL = 0, BOLD = 1, DOUBLE_HEIGHT = 2 }

		const int TabColumns = 8;

		protected DevManager Owner;
		protected string Name;
		protected int CharsPerLine = 40;
		protected int maxTextLength = 40;
		protected List<StringBuilder> pagesBuffer = new List<StringBuilder>();
		// The slip renderer measures in character cells: one character is FontWidth * WidthFactor wide.
		protected float CursorPosition;
		protected float FontWidth = 1f;
		protected float WidthFactor = 1f;

		protected FiscalPrinterBase(DevManager owner)
		{
			Owner = owner;
		}

		public string SerialNumber { get; set; }

		#region what the host asks the device

		public virtual bool CanInstantiate(IniValue param) => false;

		public virtual bool ManagesDirectInvoices => false;

		public virtual bool ManagesFiscalInvoices => false;

		public virtual int ReturnTransactionsDigits => 0;

		public virtual bool ManagesFunction(TCPOSFunctionsFiscalManagement functionManagement) => functionManagement.IsSupported;

		public virtual bool ManagesDeleteMode(DeleteOperationsFiscalManagement deleteOperationManagement) => deleteOperationManagement.IsSupported;

		#endregion

		#region fiscal document walker

		// Prints the fiscal document /transaction/fiscal-bill; voidCode is null for a sale, the fiscal return id for a storno.
		public virtual FiscalDocumentId PrintFiscal(string data, string voidCode)
		{
			var doc = new XmlDocument();
			doc.LoadXml(data);
			XmlNode node = doc.SelectSingleNode("/transaction/fiscal-bill") ?? throw new ArgumentException("The document has no /transaction/fiscal-bill");
			PreprocessFiscalNode(node);
			int transNum = (int)GetDecimalNodeValue(node, "transaction/trans-num");
			try
			{
				if (ManagesFiscalInvoices && GetDecimalNodeValue(node, "transaction/invoice-num") > 0)
					OpenFiscalInvoice(node, voidCode, transNum);
				else
					OpenFiscalBill(node, voidCode, transNum, -1);   // -1: no logo configured
				foreach (XmlNode child in node.ChildNodes.OfType<XmlElement>().ToList())
					PrintFiscalElement(child);
				return new FiscalDocumentId(CloseFiscalBill());
			}
			catch (Exception)
			{
				VoidOpenBills();
				throw;
			}
		}

		void PrintFiscalElement(XmlNode child)
		{
			switch (child.Name)
			{
				case "article":
					decimal quantity = GetDecimalNodeValue(child, "quantity");
					decimal unitPrice = GetDecimalNodeValue(child, "unit-price");
					string quantityDescription = Math.Abs(quantity) == 1 ? ""
						: string.Format(CultureInfo.InvariantCulture, "{0:0.###} x {1:0.00}", Math.Abs(quantity), unitPrice);
					decimal? taxable = child.SelectSingleNode("taxable-amount") != null ? GetDecimalNodeValue(child, "taxable-amount") : (decimal?)null;
					decimal total = GetDecimalNodeValue(child, "total-price");
					if (quantity >= 0)
						PrintArticle(child, GetStringNodeValue(child, "description"), quantityDescription, quantity, GetDecimalNodeValue(child, "weight"),
							unitPrice, total, GetDecimalNodeValue(child, "discount-amount"), taxable, GetDecimalNodeValue(child, "vat-percent"));
					else
						PrintReturnedArticle(child, GetStringNodeValue(child, "description"), quantityDescription, quantity, GetDecimalNodeValue(child, "weight"),
							unitPrice, Math.Abs(total), GetDecimalNodeValue(child, "discount-amount"), taxable.HasValue ? Math.Abs(taxable.Value) : (decimal?)null,
							GetDecimalNodeValue(child, "vat-percent"));
					break;
				case "discount":
					PrintDiscount(child, GetStringNodeValue(child, "description"), GetDecimalNodeValue(child, "total-price"));
					break;
				case "supplement":
					PrintSupplement(child, GetStringNodeValue(child, "description"), GetDecimalNodeValue(child, "total-price"));
					break;
				case "text":
					string attributes = child.Attributes["attributes"]?.Value;
					if (attributes == null)
						PrintText(child.InnerText);
					else
						PrintText(child.InnerText, (FontAttributes)int.Parse(attributes, CultureInfo.InvariantCulture));
					break;
				case "fiscal-barcode":
					PrintFiscalBarcode(ToNameValues(child.Attributes), child.InnerText);
					break;
				case "fiscal-vat-code":
					PrintVATCode(child.InnerText);
					break;
				case "tax":
					PrintTax(child, GetStringNodeValue(child, "description"), GetStringNodeValue(child, "article-tax") == "1", GetDecimalNodeValue(child, "percent"),
						GetDecimalNodeValue(child, "taxable-amount"), GetDecimalNodeValue(child, "tax-amount"), GetDecimalNodeValue(child, "manual-tax-amount"),
						GetDecimalNodeValue(child, "manual-tax-quantity"), GetDecimalNodeValue(child, "tax-amount-difference"));
					break;
				case "payment":
					PrintPayment(child, child.Attributes["type"]?.Value, GetStringNodeValue(child, "description"), GetDecimalNodeValue(child, "amount"));
					break;
			}
		}

		// Hooks of the walker: the base has no device behind it, so by itself it prepares and prints nothing.
		protected virtual void PreprocessFiscalNode(XmlNode node) { }

		protected virtual void OpenFiscalBill(XmlNode node, string voidCode, int transNum, int logoIndex) { }

		protected virtual void OpenFiscalInvoice(XmlNode node, string voidCode, int transNum) { }

		protected virtual void PrintArticle(XmlNode node, string description, string quantityDescription, decimal quantity, decimal weight, decimal unitAmount,
			decimal totalPrice, decimal discountAmount, decimal? taxableAmount, decimal vatPercent) { }

		protected virtual void PrintReturnedArticle(XmlNode node, string description, string quantityDescription, decimal quantity, decimal weight, decimal unitAmount,
			decimal absoluteTotalPrice, decimal discountAmount, decimal? absoluteTaxableAmount, decimal vatPercent) { }

		protected virtual void PrintDiscount(XmlNode node, string description, decimal totalPrice) { }

		protected virtual void PrintSupplement(XmlNode node, string description, decimal totalPrice) { }

		protected virtual void PrintText(string text) => PrintText(text, FontAttributes.NORMAL);

		protected virtual void PrintText(string text, FontAttributes attributes) { }

		protected virtual void PrintVATCode(string vatCode) { }

		protected virtual void PrintFiscalBarcode(NameValueCollection attributes, string barcode) { }

		protected virtual void PrintTax(XmlNode node, string description, bool isArticleTax, decimal taxPercent, decimal taxableAmt, decimal taxAmt,
			decimal manualTaxAmt, decimal manualTaxQty, decimal taxAmtDiff) { }

		protected virtual void PrintPayment(XmlNode node, string type, string description, decimal amount) { }

		protected virtual int CloseFiscalBill() => 0;

		protected virtual void VoidOpenBills() { }

		public virtual bool BeginFiscalReceipt(string comment) => false;

		#endregion

		#region other device operations (host menus, day closing)

		public virtual FiscalPrinterClosingData EndOfDayClosing() => new FiscalPrinterClosingData { SerialNumber = SerialNumber };

		public virtual bool OpenFiscalDay(DbOperator currentOperator) => false;

		protected virtual void InitFiscalMemory() { }

		protected virtual void SetBillHeader() { }

		protected virtual void SetDateTime() { }

		public virtual void PrintEJByDate(DateTime from, DateTime to) { }

		public virtual void PrintEJByClosureNumber(int from, int to) { }

		public virtual void PrintFiscalReportByDate(DateTime from, DateTime to) { }

		public virtual void PrintFiscalReportByClosureNum(int from, int to) { }

		protected virtual void PrintNonFiscalLines(string[] lines, int maxLen) { }

		// Host entry for a non-fiscal document: rendered by Decode, then printed page by page.
		public void PrintNonFiscal(string data)
		{
			Decode(data);
			foreach (var page in pagesBuffer)
				PrintNonFiscalLines(page.ToString().Split('\n'), CharsPerLine);
		}

		public void Close() => (this as IDisposable)?.Dispose();

		#endregion

		#region slip renderer

		// Renders slip text into pagesBuffer: '\f' starts a page, '\n' ends a line, '\t' moves to the next tab stop (every 8 columns).
		protected void Decode(string data)
		{
			pagesBuffer = new List<StringBuilder> { new StringBuilder() };
			CursorPosition = 0;
			foreach (string part in Regex.Split((data ?? "").Replace("\r", ""), "([\f\n\t])"))
			{
				string s = part;
				if (s == "\t")
					SetPosition(((int)(CursorPosition / (FontWidth * WidthFactor)) / TabColumns + 1) * TabColumns * FontWidth * WidthFactor);
				else if (s == "\n" || s == "\f")
				{
					if (s == "\n")
						pagesBuffer[pagesBuffer.Count - 1].Append('\n');
					else
						pagesBuffer.Add(new StringBuilder());
					CursorPosition = 0;
				}
				else if (s.Length > 0)
					AddString(ref s);
			}
			foreach (var page in pagesBuffer)   // a line end at the end of a page adds no empty line
				if (page.Length > 0 && page[page.Length - 1] == '\n')
					page.Length--;
		}

		// Moves the cursor to the given position (device-specific; the base writes blanks).
		protected virtual void SetPosition(float pixel)
		{
			int blanks = (int)Math.Ceiling((pixel - CursorPosition) / (FontWidth * WidthFactor));
			string s = new string(' ', Math.Max(0, blanks));
			AddString(ref s);
		}

		// Appends to the current line, cut at CharsPerLine (a <barcode …>…</barcode> line, read by ParseXml, stays whole); s returns what was written.
		protected void AddString(ref string s)
		{
			int free = CharsPerLine - (int)Math.Round(CursorPosition / (FontWidth * WidthFactor));
			if (s.Length > free && !s.StartsWith("<barcode"))
				s = s.Substring(0, Math.Max(0, free));
			pagesBuffer[pagesBuffer.Count - 1].Append(s);
			CursorPosition += s.Length * FontWidth * WidthFactor;
		}

		#endregion

		#region helpers

		protected string GetStringNodeValue(XmlNode node, string child) => node?.SelectSingleNode(child)?.InnerText;

		protected decimal GetDecimalNodeValue(XmlNode node, string child) =>
			decimal.TryParse(GetStringNodeValue(node, child), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v) ? v : 0m;

		// Reads a line such as <barcode type="ean" hri="1">CODE</barcode>: attributes by name ("type" always present) and the text.
		protected void ParseXml(string line, ref NameValueCollection attrs, ref string text)
		{
			var doc = new XmlDocument();
			doc.LoadXml(line);
			attrs = ToNameValues(doc.DocumentElement.Attributes);
			attrs["type"] = attrs["type"] ?? "";
			text = doc.DocumentElement.InnerText;
		}

		static NameValueCollection ToNameValues(XmlAttributeCollection attributes)
		{
			var nv = new NameValueCollection();
			foreach (XmlAttribute a in attributes)
				nv[a.Name] = a.Value;
			return nv;
		}

		// The printer charset is plain ASCII: accents are dropped, or written as an apostrophe after the letter (useAccent).
		protected string ConvertString(string line) => ConvertString(line, true);

		protected string ConvertString(string line, bool useAccent)
		{
			var sb = new StringBuilder();
			foreach (char c in (line ?? "").Normalize(NormalizationForm.FormD))
			{
				var category = CharUnicodeInfo.GetUnicodeCategory(c);
				if (category == UnicodeCategory.NonSpacingMark)
				{
					if (useAccent)
						sb.Append('\'');
				}
				else
					sb.Append(c < 128 ? c : '?');
			}
			return sb.ToString();
		}

		#endregion
	}
}
