// Stand-in for the Epson FP-90III printer: the documents it prints and the readable journal they are written to.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace FP90IIIPrinter
{
	public enum DocKind { Sale, Refund, Void, DirectInvoice, Invoice, NonFiscal, Aborted, ZReport, Report, Reprint, Event }

	public sealed class Payment
	{
		public int Type, Index;
		public string Description;
		public decimal Amount;
	}

	public sealed class Counter
	{
		public long Count;
		public decimal Amount;
	}

	/// <summary>One document, first while the printer has it open, then as issued in the journal.</summary>
	public sealed class FiscalDocument
	{
		public DocKind Kind = DocKind.Sale;
		public string Title;                 // reports and events
		public int Z, Number, Invoice;       // Z period (last Z + 1), document number in the period, invoice number
		public DateTime Date;
		public readonly List<string> Head = new List<string>();       // invoice header/customer lines, additional header
		public readonly List<string> Lines = new List<string>();      // body in print order
		public readonly List<string> Trailer = new List<string>();    // lines after the payments
		public readonly List<Payment> Payments = new List<Payment>();
		public readonly Dictionary<int, decimal> ByDepartment = new Dictionary<int, decimal>();
		public readonly Dictionary<string, Counter> Extra = new Dictionary<string, Counter>();  // 1090 buckets 70DD/71DD/72DD
		public decimal Signed;               // sales - refund lines +/- adjustments - 1090 amounts
		public decimal Discounts, DocumentAmount;
		public int DiscountCount;
		public string Lottery, EReceipt, Customer;
		public string Reference;             // "REFUND|VOID zzzz nnnn ddMMyyyy serial"
		public bool Voided;
		public decimal Refunded;
		public string Text;                  // as printed

		public bool IsReturn => Kind == DocKind.Refund || Kind == DocKind.Void;
		public decimal Total => Kind == DocKind.Invoice && DocumentAmount != 0 ? DocumentAmount : IsReturn ? -Signed : Signed;
		public decimal Paid => Payments.Sum(p => p.Amount);
		public decimal Remaining => Math.Max(0, Total - Paid);
		public bool IsFiscal => Kind == DocKind.Sale || Kind == DocKind.Refund || Kind == DocKind.Void || Kind == DocKind.DirectInvoice;
	}

	public sealed class ZSummary
	{
		public int Number, Documents;
		public DateTime Date;
		public decimal Turnover, GrandTotal;
	}

	/// <summary>Everything the printer printed, in order; echoed to a writer (stdout) and appended to a file.</summary>
	public sealed class Journal
	{
		readonly object gate = new object();
		readonly TextWriter output;
		readonly string file;
		readonly List<FiscalDocument> documents = new List<FiscalDocument>();

		public Journal(TextWriter output, string file)
		{
			this.output = output;
			this.file = file;
		}

		public IReadOnlyList<FiscalDocument> Documents { get { lock (gate) return documents.ToList(); } }

		public string Text { get { lock (gate) return string.Concat(documents.Select(d => d.Text)); } }

		public void Add(FiscalDocument document)
		{
			lock (gate)
			{
				documents.Add(document);
				if (output != null) { output.Write(document.Text); output.Flush(); }
				if (file != null) File.AppendAllText(file, document.Text, new UTF8Encoding(false));
			}
		}
	}

	static class Fmt
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		public static string Money(decimal value) => value.ToString("0.00", Inv).Replace('.', ',');

		public static string Rate(decimal value) => value.ToString("0.00", Inv).Replace('.', ',') + "%";

		public static decimal Dec(string text) => decimal.Parse(text.Trim().Replace(',', '.'), NumberStyles.Number, Inv);

		public static decimal Cents(string digits) => decimal.Parse(digits, NumberStyles.AllowLeadingSign, Inv) / 100;

		/// <summary>Fixed-width digits; a negative value keeps the width with a leading minus.</summary>
		public static string Num(decimal value, int width)
		{
			long n = (long)Math.Round(value);
			return n < 0 ? "-" + (-n).ToString("D" + (width - 1)) : n.ToString("D" + width);
		}

		public static string CentsField(decimal amount, int width) => Num(amount * 100, width);

		public static string Row(string left, string right, int width = 40)
		{
			left = left ?? "";
			int room = Math.Max(1, width - right.Length - 1);
			if (left.Length > room) left = left.Substring(0, room);
			return left.PadRight(room) + " " + right;
		}

		public static DateTime Date(string text, string format) => DateTime.ParseExact(text, format, Inv);
	}
}
