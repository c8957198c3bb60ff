// Stand-in for the Epson FP-90III printer: the open document, its issue, the Z report, the reports and the FP-mate XML documents.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;

namespace FP90IIIPrinter
{
	public sealed partial class PrinterState
	{
		public FiscalDocument Open;          // the document the printer has open (1074[19], printerStatus[3])
		FiscalDocument pending;              // what arrives before a document opens: e-receipt, invoice lines, lottery code
		FiscalDocument Cur => Open ?? (pending ?? (pending = new FiscalDocument()));
		public readonly List<ZSummary> ZReports = new List<ZSummary>();
		FiscalDocument lastIssued;
		FiscalDocument invoiceToFollow;      // 1052: the indirect invoice of the next commercial document
		bool voidIssued;                     // a VOID of a journal document was issued at once: what follows until the close is not printed

		int Begin(DocKind kind, int invoice = 0, decimal amount = 0)
		{
			if (Open != null) return 17;
			Open = Cur;
			pending = null;
			Open.Kind = kind;
			Open.Invoice = invoice;
			Open.DocumentAmount = amount;
			return 0;
		}

		int ForItems()
		{
			if (Open == null) Begin(DocKind.Sale);
			if (!Open.IsFiscal) return 17;
			return Open.Payments.Count > 0 ? 24 : 0;
		}

		int Item(string description, decimal quantity, decimal unitPrice, int department, bool refund)
		{
			if (voidIssued) return 0;
			int e = ForItems();
			if (e != 0) return e;
			if (department < 1 || department > 99) return 13;
			decimal amount = Math.Round(quantity * unitPrice, 2), signed = refund ? -amount : amount;
			Open.Signed += signed;
			Open.ByDepartment[department] = Open.ByDepartment.TryGetValue(department, out var v) ? v + signed : signed;
			string tag = refund && !Open.IsReturn ? "RESO " : "";
			Open.Lines.Add(Fmt.Row(tag + description.Trim(), "R" + department.ToString("00") + " " + Fmt.Money(refund && !Open.IsReturn ? -amount : amount).PadLeft(10)));
			if (quantity != 1) Open.Lines.Add("  " + quantity.ToString("0.###", Inv) + " x " + Fmt.Money(unitPrice));
			return 0;
		}

		// adjustment types 0-4 discount, 5-9 surcharge; department 0 = on the subtotal (spread over the departments)
		int Adjust(int type, string description, decimal amount, int department)
		{
			if (voidIssued) return 0;
			int e = ForItems();
			if (e != 0) return e;
			amount = Math.Abs(amount);
			decimal signed = type < 5 ? -amount : amount;
			if (Open.IsReturn) signed = -signed;
			Open.Signed += signed;
			if (type < 5) { Open.Discounts += amount; Open.DiscountCount++; }
			if (department > 0) Open.ByDepartment[department] = Open.ByDepartment.TryGetValue(department, out var v) ? v + signed : signed;
			else Spread(signed);
			Open.Lines.Add(Fmt.Row((type < 5 ? "SCONTO " : "MAGGIORAZIONE ") + description.Trim(), Fmt.Money(type < 5 ? -amount : amount).PadLeft(10)));
			return 0;
		}

		void Spread(decimal signed)
		{
			var deps = Open.ByDepartment.Where(p => p.Value != 0).ToList();
			decimal basis = deps.Sum(p => p.Value), left = signed;
			for (int i = 0; i < deps.Count; i++)
			{
				decimal share = i == deps.Count - 1 ? left : Math.Round(signed * deps[i].Value / basis, 2);
				Open.ByDepartment[deps[i].Key] += share;
				left -= share;
			}
		}

		// 1090: amount taken off what is to be paid (type 00 deposit, 01 free of charge, 02 single-use voucher), per department
		int Prepaid(int type, int department, decimal amount)
		{
			if (voidIssued) return 0;
			int e = ForItems();
			if (e != 0) return e;
			Open.Signed += Open.IsReturn ? amount : -amount;
			string key = (70 + type).ToString("00") + department.ToString("00");
			if (!Open.Extra.TryGetValue(key, out var c)) Open.Extra[key] = c = new Counter();
			c.Count++;
			c.Amount += amount;
			Open.Lines.Add(Fmt.Row((type == 0 ? "ACCONTO" : type == 1 ? "OMAGGIO" : "BUONO MONOUSO") + " R" + department.ToString("00"), Fmt.Money(-amount).PadLeft(10)));
			return 0;
		}

		// additional text: 1 header, 2/3/7/8 trailer, 4 body (REFUND/VOID opens the return document; a VOID of a sale in the
		// journal, with no lines open, issues its void document at once), 5/6 invoice header/customer
		int Message(int rowType, int index, string text)
		{
			text = text.TrimEnd();
			var original = rowType == 4 && text.StartsWith("VOID ") && (Open == null || Open.Lines.Count == 0) ? Original(text) : null;
			if (original != null && original.Kind == DocKind.Sale && !original.Voided)
			{
				if (Open == null) Begin(DocKind.Void);
				var doc = Open;
				Open = null;
				doc.Kind = DocKind.Void;
				doc.Reference = text;
				doc.Lines.AddRange(original.Lines);
				foreach (var p in original.ByDepartment) doc.ByDepartment[p.Key] = -p.Value;
				foreach (var p in original.Extra) doc.Extra[p.Key] = p.Value;
				doc.Payments.AddRange(original.Payments);
				doc.Signed = -original.Signed;
				doc.Discounts = original.Discounts;
				doc.DiscountCount = original.DiscountCount;
				Issue(doc);
				voidIssued = true;
				return 0;
			}
			if (voidIssued) return 0;
			if (rowType == 4 && (text.StartsWith("REFUND ") || text.StartsWith("VOID ")))
			{
				if (Open != null && (Open.Signed != 0 || Open.IsReturn)) return 17;
				if (Open == null) Begin(text.StartsWith("VOID ") ? DocKind.Void : DocKind.Refund);
				else Open.Kind = text.StartsWith("VOID ") ? DocKind.Void : DocKind.Refund;
				Open.Reference = text;
				return 0;
			}
			switch (rowType)
			{
				case 1: case 5: case 6: Cur.Head.Add(text); break;
				case 4: Cur.Lines.Add(text); break;
				default: Cur.Trailer.Add(text); break;
			}
			return 0;
		}

		// payment types 0 cash, 1 cheque, 2 card, 3 ticket, 5 not collected, 6 discount to pay; amount 0 = the rest
		int Pay(int type, int index, string description, decimal amount)
		{
			if (voidIssued) return 0;
			if (Open == null || !Open.IsFiscal) return 17;
			Settle();
			if (amount <= 0) amount = Open.Remaining;
			if (amount == 0 && Open.Payments.Count > 0) return 0;
			Open.Payments.Add(new Payment { Type = type, Index = index, Description = description.Trim(), Amount = amount });
			return 0;
		}

		// a sale that ends below zero (refund lines only, as after the driver's SwitchToCreditNote) is issued as a return document
		void Settle()
		{
			if (Open.Kind == DocKind.Sale && Open.Signed < 0)
			{
				Open.Kind = DocKind.Refund;
				for (int i = 0; i < Open.Lines.Count; i++)
					if (Open.Lines[i].StartsWith("RESO ") && Open.Lines[i].Length == 40) Open.Lines[i] = Fmt.Row(Open.Lines[i].Substring(5, 20).TrimEnd(), Open.Lines[i].Substring(26).Replace('-', ' '));
			}
		}

		int Close()
		{
			if (voidIssued) { voidIssued = false; pending = null; return 0; }
			if (Open == null || !Open.IsFiscal) return 0;
			if (RefuseCloses > 0) { RefuseCloses--; return 17; }
			Settle();
			if (Open.Remaining > 0) return 24;
			var doc = Open;
			Open = null;
			Issue(doc);
			return 0;
		}

		int Abort()
		{
			if (Open == null) return 17;
			var doc = Open;
			Open = null;
			doc.Kind = DocKind.Aborted;
			doc.Z = LastZ + 1;
			doc.Date = Now;
			Print(doc);
			return 0;
		}

		// 1088: the printer leaves an open non-fiscal document and forgets pending raw bytes
		int Reset()
		{
			PendingRaw = 0;
			return Open != null && Open.Kind == DocKind.NonFiscal ? CloseNonFiscal() : 0;
		}

		int Line(string text)
		{
			if (Open == null) return 17;
			Open.Lines.Add(text);
			return 0;
		}

		int CloseNonFiscal()
		{
			if (Open == null || Open.Kind != DocKind.NonFiscal) return 0;
			var doc = Open;
			Open = null;
			doc.Date = Now;
			Print(doc);
			return 0;
		}

		int CloseInvoice()
		{
			var doc = Open;
			Open = null;
			doc.Invoice = InvoiceNext++;
			doc.Z = LastZ + 1;
			doc.Number = doc.Invoice;
			doc.Date = Now;
			AddDaily("2200", 1, doc.Total);
			DayOpen = true;
			lastIssued = doc;
			Print(doc);
			return 0;
		}

		// 1052: indirect invoice, with the invoice lines received before it; answered at once ([16..19] = invoice number) and
		// printed after the next commercial document the printer issues, which it refers to
		string IndirectInvoice(string op, int number)
		{
			var doc = new FiscalDocument { Kind = DocKind.Invoice, Date = Now, Invoice = number > 0 ? number : InvoiceNext };
			doc.Number = doc.Invoice;
			InvoiceNext = doc.Invoice + 1;
			if (pending != null) { doc.Head.AddRange(pending.Head); pending.Head.Clear(); }
			invoiceToFollow = doc;
			return "1052" + op + doc.Date.ToString("ddMMyyHHmm", Inv) + doc.Invoice.ToString("0000");
		}

		void PrintInvoiceOf(FiscalDocument sale)
		{
			var doc = invoiceToFollow;
			invoiceToFollow = null;
			doc.Z = sale.Z;
			doc.Lines.Add("RIF. DOCUMENTO COMMERCIALE " + sale.Z.ToString("0000") + "-" + sale.Number.ToString("0000") + " DEL " + sale.Date.ToString("dd/MM/yyyy", Inv));
			doc.Lines.AddRange(sale.Lines);
			doc.DocumentAmount = sale.Total;
			AddDaily("2200", 1, sale.Total);
			Print(doc);
		}

		void AddDaily(string key, long count, decimal amount)
		{
			if (!Daily.TryGetValue(key, out var c)) Daily[key] = c = new Counter();
			c.Count += count;
			c.Amount += amount;
		}

		static string PaymentBucket(Payment p) =>
			p.Type == 0 ? "29" + p.Index.ToString("00") : p.Type == 1 ? "17" + p.Index.ToString("00") : p.Type == 2 ? "18" + p.Index.ToString("00")
			: p.Type == 3 ? "19" + p.Index.ToString("00") : p.Type == 5 ? (73 + p.Index).ToString("00") + "00" : p.Type == 6 ? (79 + p.Index).ToString("00") + "00"
			: "12" + p.Index.ToString("00");

		/// <summary>A fiscal document is issued: number, daily and grand totals, marks on the original of a void/refund, journal.</summary>
		void Issue(FiscalDocument doc)
		{
			doc.Z = LastZ + 1;
			doc.Number = ++DocNo;
			doc.Date = Now;
			if (doc.Kind == DocKind.DirectInvoice) { if (doc.Invoice == 0) doc.Invoice = InvoiceNext; InvoiceNext = doc.Invoice + 1; }
			DayOpen = true;
			decimal total = doc.Total, change = doc.Paid - total;
			int sign = doc.IsReturn ? -1 : 1;
			AddDaily("2400", 1, 0);
			AddDaily("2800", 1, sign * total);
			if (doc.Kind == DocKind.Refund) { AddDaily("0200", 1, total); AddDaily("3100", 1, total); GtRefunds += total; }
			else if (doc.Kind == DocKind.Void) { AddDaily("3700", 1, total); GtVoids += total; }
			else { AddDaily("0100", 1, total); GtSales += total; }
			if (doc.Kind == DocKind.DirectInvoice) AddDaily("2200", 1, total);
			if (doc.DiscountCount > 0) AddDaily("0600", doc.DiscountCount, sign * doc.Discounts);
			foreach (var p in doc.Extra) AddDaily(p.Key, p.Value.Count, sign * p.Value.Amount);
			var changePayment = doc.Payments.LastOrDefault(p => p.Type == 0) ?? doc.Payments.LastOrDefault();
			foreach (var p in doc.Payments) AddDaily(PaymentBucket(p), sign > 0 ? 1 : 0, sign * (p.Amount - (p == changePayment && change > 0 ? change : 0)));
			foreach (var p in doc.ByDepartment) DailyByDepartment[p.Key] = (DailyByDepartment.TryGetValue(p.Key, out var v) ? v : 0) + p.Value;
			if (doc.IsReturn && doc.Reference != null) MarkOriginal(doc);
			lastIssued = doc;
			Print(doc);
			if (invoiceToFollow != null && doc.Kind == DocKind.Sale) PrintInvoiceOf(doc);
		}

		// "REFUND|VOID zzzz nnnn ddMMyyyy serial": the document in this printer's journal it names, if any
		FiscalDocument Original(string reference)
		{
			var part = reference.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (part.Length < 4 || (part.Length > 4 && part[4] != SerialNumber) || !DateTime.TryParseExact(part[3], "ddMMyyyy", Inv, System.Globalization.DateTimeStyles.None, out var date)) return null;
			return Find(Int(part[1]), Int(part[2]), date);
		}

		void MarkOriginal(FiscalDocument doc)
		{
			var original = Original(doc.Reference);
			if (original == null) return;
			if (doc.Kind == DocKind.Void) original.Voided = true;
			else original.Refunded += doc.Total;
		}

		// 3001 Z / 3002 Z with financial report
		int ZReport(bool financial)
		{
			if (Open != null) return 17;
			var z = new FiscalDocument { Kind = DocKind.ZReport, Z = ++LastZ, Number = LastZ, Date = Now };
			Daily.TryGetValue("2800", out var turnover);
			z.Lines.Add(Fmt.Row("DOCUMENTI COMMERCIALI", DocNo.ToString()));
			foreach (var (key, label) in new[] { ("0100", "VENDITE"), ("0200", "RESI"), ("3700", "ANNULLI"), ("2200", "FATTURE"), ("0600", "SCONTI") })
				if (Daily.TryGetValue(key, out var c)) z.Lines.Add(Fmt.Row(label + " (" + c.Count + ")", Fmt.Money(c.Amount)));
			foreach (var p in DailyByDepartment.OrderBy(p => p.Key))
				z.Lines.Add(Fmt.Row("REPARTO " + p.Key.ToString("00") + " IVA " + Fmt.Rate(VatRate[Departments[p.Key].Group]), Fmt.Money(p.Value)));
			z.Lines.AddRange(VatLines(DailyByDepartment));
			foreach (var p in Daily.Where(p => IsXml7(p.Key)).OrderBy(p => p.Key))
				z.Lines.Add(Fmt.Row(BucketName(p.Key) + " " + p.Key, Fmt.Money(p.Value.Amount)));
			z.Lines.Add(Fmt.Row("CORRISPETTIVO GIORNALIERO", Fmt.Money(turnover?.Amount ?? 0)));
			if (financial)
			{
				z.Lines.Add("RAPPORTO FINANZIARIO");
				foreach (var p in Daily.Where(p => BucketName(p.Key) != null && !IsXml7(p.Key)).OrderBy(p => p.Key))
					z.Lines.Add(Fmt.Row(BucketName(p.Key) + " " + p.Key + " (" + p.Value.Count + ")", Fmt.Money(p.Value.Amount)));
			}
			z.Lines.Add(Fmt.Row("GRAN TOTALE", Fmt.Money(GtSales)));
			ZReports.Add(new ZSummary { Number = LastZ, Date = z.Date, Documents = DocNo, Turnover = turnover?.Amount ?? 0, GrandTotal = GtSales });
			Daily.Clear();
			DailyByDepartment.Clear();
			DocNo = 0;
			DayOpen = false;
			NonWorkingPeriod = false;
			Print(z);
			return 0;
		}

		// 70..80: the "XML7" daily buckets (deposits, free of charge, vouchers, not collected, discount to pay)
		static bool IsXml7(string key) => string.CompareOrdinal(key, "70") >= 0 && string.CompareOrdinal(key, "81") < 0;

		static string BucketName(string key)
		{
			switch (key.Substring(0, 2))
			{
				case "29": return "CONTANTI";
				case "17": return "ASSEGNI";
				case "18": return "CARTE";
				case "19": return "TICKET";
				case "12": return "VALUTA";
				case "70": return "ACCONTI";
				case "71": return "OMAGGI";
				case "72": return "BUONI MONOUSO";
				case "73": return "NON RISCOSSO";
				case "74": return "NON RISCOSSO BENI";
				case "75": return "NON RISCOSSO SERVIZI";
				case "76": return "NON RISCOSSO SEGUE FATTURA";
				case "77": return "NON RISCOSSO FATTURE DIRETTE";
				case "78": return "NON RISCOSSO SSN";
				case "79": return "SCONTO A PAGARE";
				case "80": return "SCONTO A PAGARE MULTIUSO";
				default: return null;
			}
		}

		IEnumerable<string> VatLines(Dictionary<int, decimal> byDepartment, string prefix = "")
		{
			foreach (var g in byDepartment.GroupBy(p => Departments[p.Key].Group).OrderBy(g => g.Key))
			{
				decimal gross = g.Sum(p => p.Value), rate = VatRate[g.Key];
				if (rate == 0) { if (prefix.Length == 0) yield return Fmt.Row("GRUPPO IVA " + g.Key.ToString("00") + " (0%)", Fmt.Money(gross)); continue; }
				decimal vat = Math.Round(gross * rate / (100 + rate), 2);
				yield return Fmt.Row(prefix + "IVA " + Fmt.Rate(rate) + " SU " + Fmt.Money(gross - vat), Fmt.Money(vat));
			}
		}

		int FiscalReport(int from, int to) => Report("LETTURA MEMORIA FISCALE DA Z " + from.ToString("0000") + " A Z " + to.ToString("0000"), ZReports.Where(z => z.Number >= from && z.Number <= to));

		int FiscalReport(DateTime from, DateTime to) => Report("LETTURA MEMORIA FISCALE DAL " + from.ToString("dd/MM/yyyy", Inv) + " AL " + to.ToString("dd/MM/yyyy", Inv), ZReports.Where(z => z.Date.Date >= from && z.Date.Date <= to));

		int Report(string title, IEnumerable<ZSummary> zs)
		{
			var doc = new FiscalDocument { Kind = DocKind.Report, Title = title, Date = Now };
			foreach (var z in zs) doc.Lines.Add(Fmt.Row("Z " + z.Number.ToString("0000") + " " + z.Date.ToString("dd/MM/yyyy", Inv) + " DOC. " + z.Documents, Fmt.Money(z.Turnover)));
			doc.Lines.Add(Fmt.Row("TOTALE", Fmt.Money(zs.Sum(z => z.Turnover))));
			Print(doc);
			return 0;
		}

		int ElectronicJournal(DateTime from, DateTime to)
		{
			var doc = new FiscalDocument { Kind = DocKind.Report, Title = "GIORNALE ELETTRONICO DAL " + from.ToString("dd/MM/yyyy", Inv) + " AL " + to.ToString("dd/MM/yyyy", Inv), Date = Now };
			foreach (var d in Journal.Documents.Where(x => x.Kind != DocKind.Event && x.Kind != DocKind.Report && x.Date.Date >= from && x.Date.Date <= to))
				doc.Lines.Add(Fmt.Row(d.Date.ToString("dd/MM/yyyy HH:mm", Inv) + " " + Title(d) + " " + Number(d),
					d.IsFiscal || d.Kind == DocKind.Invoice ? Fmt.Money(d.Total) : "", 60).TrimEnd());
			Print(doc);
			return 0;
		}

		int Reprint()
		{
			var last = Journal.Documents.LastOrDefault(x => x.IsFiscal || x.Kind == DocKind.Invoice);
			if (last == null) return 12;
			var doc = new FiscalDocument { Kind = DocKind.Reprint, Title = "RISTAMPA " + Title(last), Z = last.Z, Number = last.Number, Date = last.Date };
			doc.Lines.AddRange(last.Text.Split('\n').Skip(1).Where(l => l.Length > 0 && !l.StartsWith("SN ")));
			Print(doc);
			return 0;
		}

		void Event(string text) => Print(new FiscalDocument { Kind = DocKind.Event, Title = text, Date = Now });

		/// <summary>Raw ESC/POS bytes (serial after 1099, or printGraphicCoupon): the barcodes they print.</summary>
		public void Escpos(byte[] data, string source)
		{
			lock (gate)
			{
				var lines = DecodeEscpos(data).ToList();
				if (Open != null) Open.Lines.AddRange(lines);
				else Event(source + (lastIssued != null ? " DOPO IL DOCUMENTO " + lastIssued.Z.ToString("0000") + "-" + lastIssued.Number.ToString("0000") : "") + ": " + string.Join(" ", lines));
			}
		}

		/// <summary>
		/// Only GS k barcodes and GS ( k QR store-data blocks are picked out of the bytes here.
		/// Plain text and every other ESC/POS command are dropped, whereas an ESC/POS printer
		/// prints the text and carries out the commands.
		/// </summary>
		static IEnumerable<string> DecodeEscpos(byte[] b)
		{
			for (int i = 0; i + 2 < b.Length; i++)
			{
				if (b[i] == 0x1D && b[i + 1] == 0x6B)
				{
					int m = b[i + 2], start = i + 3, n;
					if (m <= 6) { n = 0; while (start + n < b.Length && b[start + n] != 0) n++; }
					else { n = start < b.Length ? b[start] : 0; start++; }
					n = Math.Max(0, Math.Min(n, b.Length - start));
					yield return "[BARCODE 0x" + m.ToString("X2") + " " + Encoding.ASCII.GetString(b, start, n) + "]";
					i = start + n - 1;
				}
				else if (b[i] == 0x1D && b[i + 1] == 0x28 && b[i + 2] == 0x6B && i + 7 < b.Length && b[i + 5] == 0x31 && b[i + 6] == 0x50)
				{
					int n = Math.Min(b[i + 3] + b[i + 4] * 256 - 3, b.Length - i - 8);
					yield return "[QRCODE " + Encoding.ASCII.GetString(b, i + 8, Math.Max(0, n)) + "]";
					i += 7 + Math.Max(0, n);
				}
			}
		}

		static string Title(FiscalDocument d)
		{
			switch (d.Kind)
			{
				case DocKind.Sale: return "DOCUMENTO COMMERCIALE";
				case DocKind.Refund: return "DOCUMENTO COMMERCIALE DI RESO";
				case DocKind.Void: return "DOCUMENTO COMMERCIALE DI ANNULLO";
				case DocKind.DirectInvoice: return "FATTURA DIRETTA";
				case DocKind.Invoice: return "FATTURA";
				case DocKind.NonFiscal: return "DOCUMENTO GESTIONALE";
				case DocKind.Aborted: return "SCONTRINO ANNULLATO";
				case DocKind.ZReport: return "CHIUSURA GIORNALIERA Z";
				default: return d.Title;
			}
		}

		static string Number(FiscalDocument d) => d.Kind == DocKind.ZReport ? d.Z.ToString("0000") : d.Number > 0 ? d.Z.ToString("0000") + "-" + d.Number.ToString("0000") : "";

		/// <summary>Renders the document as printed and writes it to the journal.</summary>
		void Print(FiscalDocument doc)
		{
			var s = new StringBuilder();
			string when = doc.Date.ToString("dd/MM/yyyy HH:mm", Inv);
			if (doc.Kind == DocKind.Event) { doc.Text = "--- " + doc.Title + " " + when + " ---\n\n"; Journal.Add(doc); return; }
			string number = Number(doc);
			s.Append("=== ").Append(Title(doc)).Append(' ').Append(number).Append(number.Length > 0 ? " " : "").Append(when).Append(" ===\n");
			if (doc.IsFiscal || doc.Kind == DocKind.Invoice || doc.Kind == DocKind.Aborted)
				foreach (var h in Header.Where(h => !string.IsNullOrWhiteSpace(h))) s.Append(h.Trim()).Append('\n');
			if (doc.Kind == DocKind.DirectInvoice || doc.Kind == DocKind.Invoice) s.Append("FATTURA N. ").Append(doc.Invoice).Append('\n');
			foreach (var l in doc.Head) s.Append(l).Append('\n');
			foreach (var l in doc.Lines) s.Append(l).Append('\n');
			if (doc.IsFiscal || doc.Kind == DocKind.Invoice)
			{
				s.Append(Fmt.Row("TOTALE COMPLESSIVO", Fmt.Money(doc.Total))).Append('\n');
				int sign = doc.IsReturn ? -1 : 1;
				foreach (var l in VatLines(doc.ByDepartment.ToDictionary(p => p.Key, p => sign * p.Value), "DI CUI ")) s.Append(l).Append('\n');
				foreach (var p in doc.Payments) s.Append(Fmt.Row(p.Description + " [" + p.Type + "/" + p.Index.ToString("00") + "]", Fmt.Money(p.Amount))).Append('\n');
				if (doc.Paid > doc.Total) s.Append(Fmt.Row("RESTO", Fmt.Money(doc.Paid - doc.Total))).Append('\n');
			}
			foreach (var l in doc.Trailer) s.Append(l).Append('\n');
			if (doc.Customer != null) s.Append("CODICE CLIENTE ").Append(doc.Customer).Append('\n');
			if (doc.Lottery != null) s.Append("CODICE LOTTERIA ").Append(doc.Lottery).Append('\n');
			if (doc.EReceipt != null) s.Append("DOCUMENTO ELETTRONICO ").Append(doc.EReceipt).Append('\n');
			if (doc.Reference != null) s.Append("RIF. ").Append(doc.Reference).Append('\n');
			s.Append("SN ").Append(SerialNumber).Append("\n\n");
			doc.Text = s.ToString();
			Journal.Add(doc);
		}

		/// <summary>Runs an FP-mate document (printerFiscalReceipt, printerNonFiscal, printerFiscalDocument) element by element.</summary>
		public DocumentResult RunDocument(XmlElement root)
		{
			lock (gate)
			{
				var result = new DocumentResult();
				var issuedBefore = lastIssued;
				foreach (var e in root.ChildNodes.OfType<XmlElement>())
				{
					try { result.Error = Element(e, ref result.LastCommand); }
					catch (Exception x) when (x is FormatException || x is ArgumentException || x is OverflowException) { result.Error = 13; }
					if (Trace) Console.Error.WriteLine("<- " + e.OuterXml + (result.Error != 0 ? "\n-> ERROR" + result.Error : ""));
					if (result.Error != 0) break;
				}
				if (lastIssued != issuedBefore) result.Issued = lastIssued;
				result.Status = StatusDigits();
				return result;
			}
		}

		int Element(XmlElement e, ref string last)
		{
			string A(string name) => e.GetAttribute(name);
			int I(string name) => Int(A(name));
			switch (e.Name)
			{
				case "beginFiscalReceipt": last = "85"; return Begin(DocKind.Sale);
				case "printRecItem": last = "80"; return Item(A("description"), Fmt.Dec(A("quantity")), Fmt.Dec(A("unitPrice")), I("department"), false);
				case "printRecRefund": last = "81"; return Item(A("description"), Fmt.Dec(A("quantity")), Fmt.Dec(A("unitPrice")), I("department"), true);
				case "printRecMessage": last = "78"; return Message(I("messageType"), I("index"), A("message"));
				case "printRecSubtotalAdjustment": last = "83"; return Adjust(I("adjustmentType"), A("description"), Fmt.Dec(A("amount")), 0);
				case "printRecItemAdjustment": last = "83"; return Adjust(I("adjustmentType"), A("description"), Fmt.Dec(A("amount")), I("department"));
				case "printRecTotal": last = "84"; return Pay(I("paymentType"), I("index"), A("description"), Fmt.Dec(A("payment")));
				case "endFiscalReceipt": last = "87"; return Close();
				case "beginNonFiscal": last = "63"; return Begin(DocKind.NonFiscal);
				case "printNormal": last = "64"; return Line(A("message").TrimEnd());
				case "endNonFiscal": last = "65"; return CloseNonFiscal();
				case "printBarCode": last = "75"; return Line("[BARCODE " + A("codeType") + " " + A("code") + "]");
				case "printGraphicCoupon": last = "99"; Escpos(Convert.FromBase64String(e.InnerText.Trim()), "ESC/POS"); return 0;
				case "beginFiscalDocument":
					last = "95";
					return A("documentType") == "directInvoice" ? Begin(DocKind.DirectInvoice, I("documentNumber")) : Begin(DocKind.Invoice, 0, Fmt.Dec(A("documentAmount")));
				case "printFiscalDocumentLine": last = "64"; return Line(A("documentLine").TrimEnd());
				case "endFiscalDocument": last = "97"; return Open != null && Open.Kind == DocKind.Invoice ? CloseInvoice() : 0;
				case "directIO":
					last = A("command").Length >= 4 ? A("command").Substring(2, 2) : A("command");
					string answer = Execute(A("command") + A("data"));
					return answer.StartsWith("ERR") ? Int(answer.Substring(5)) : 0;
			}
			return 0;
		}
	}

	public sealed class DocumentResult
	{
		public int Error;
		public string LastCommand = "", Status;
		public FiscalDocument Issued;
	}
}
