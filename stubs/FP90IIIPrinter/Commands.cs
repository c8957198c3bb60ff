// Stand-in for the Epson FP-90III printer: its state and the answer to every command the driver sends (directIO or serial frame).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;

namespace FP90IIIPrinter
{
	public sealed class Department
	{
		public string Name, Prices = new string('0', 27), Single = "0", Limit = new string('0', 9), Groups = "0000", Unit = "  ", RtFields = "00000";
		public int Group;
	}

	public sealed partial class PrinterState
	{
		static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
		readonly object gate = new object();
		public readonly Journal Journal;
		public bool Trace;

		// identity
		public string SerialDigits = "123456", Model = "EC", RtType = "I", Cpu = "8.10", Mf = "4.00";
		public int Build = 100, MainStatus = 2, SubStatus = 8, LastFwResult;
		public bool Rt = true, NonWorkingPeriod, PaperNearEnd, Ventilation, FwAuthenticated;
		public DateTime CertExpiry, CaExpiry;
		public string SerialNumber => "99" + RtType + Model + SerialDigits;
		public string LanAddress = "127.0.0.1";

		// counters: the current Z period and the totals that are never reset
		public int LastZ, DocNo, InvoiceNext = 1, RefuseCloses, PendingRaw;
		public string LotteryRefused;     // error code of the refusal of every lottery code sent (null: sent codes wait to be sent)
		public string RefuseCommands;     // codes of the commands refused with error 17, e.g. "1085,1065" (null: none)
		public bool DayOpen;
		public decimal GtSales, GtRefunds, GtVoids;
		public readonly Dictionary<string, Counter> Daily = new Dictionary<string, Counter>();      // 2050 IIPP
		public readonly Dictionary<int, decimal> DailyByDepartment = new Dictionary<int, decimal>();

		// programming
		public readonly decimal[] VatRate = new decimal[15];
		public readonly Department[] Departments = Enumerable.Range(0, 100).Select(i => new Department { Name = "REPARTO " + i.ToString("00") }).ToArray();
		public readonly Dictionary<string, string> Flags = new Dictionary<string, string>();       // 4014NN / 4214NN
		public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();    // 4015NN
		public readonly string[] Operators = new string[13];
		public readonly string[] Header = new string[7];
		public readonly int[] HeaderFont = new int[7];
		public string InvoiceParams = "99051" + new string(' ', 14);
		public bool RtMemoryLoggedIn, KeyboardLocked;
		public string RtMemoryPassword = "12345", RtMemoryTimeout = "0";
		public DateTime ServiceDate;
		public string ServiceFiscalCode = "", ServiceVatLab = "", ServiceCustomerVat = "01234567890";
		public string FirmwareUrl = "", SignatureUrl = "";
		public TimeSpan ClockOffset;
		public DateTime DrawerOpenUntil;
		public char DgfeStatus = '0';   // 1077[6]: 0 ok, 1 nearly full, 2 to be formatted
		public DateTime Now => DateTime.Now + ClockOffset;

		public PrinterState(Journal journal)
		{
			Journal = journal;
			var today = DateTime.Today;
			CertExpiry = today.AddYears(2);
			CaExpiry = today.AddYears(5);
			ServiceDate = today;
		}

		/// <summary>The answer the driver gets for one command (frame without framing): "CCCC..." or "ERRORnn".</summary>
		public string Execute(string frame)
		{
			lock (gate)
			{
				string answer;
				try { answer = RefuseCommands != null && frame.Length >= 4 && RefuseCommands.Split(',').Contains(frame.Substring(0, 4)) ? Err(17) : Dispatch(frame.Length >= 4 ? frame.Substring(0, 4) : frame, frame.Length > 4 ? frame.Substring(4) : "", frame); }
				catch (Exception e)
				{
					if (!(e is FormatException || e is ArgumentException || e is IndexOutOfRangeException || e is OverflowException)) Console.Error.WriteLine(e);
					answer = Err(13);   // malformed data: "valore errato"
				}
				if (Trace) Console.Error.WriteLine("<- " + frame + "\n-> " + answer);
				return answer;
			}
		}

		internal T Locked<T>(Func<T> f) { lock (gate) return f(); }

		static string Err(int code) => "ERROR" + code.ToString("00");
		static string Op(string d) => d.Length >= 2 ? d.Substring(0, 2) : "01";
		static string R(int error, string ok) => error == 0 ? ok : Err(error);
		static int Int(string s) => int.Parse(s.Trim(), Inv);

		string Dispatch(string code, string d, string frame)
		{
			string op = Op(d), echo = code + op;
			switch (code)
			{
				// identity and status
				case "1074": return echo + Cpu.PadLeft(5) + Mf.PadLeft(5) + StatusDigits();
				case "3217": return echo + SerialDigits + Model + "99";
				case "1138": return Rt ? echo + RtStatus() : Err(16);
				case "1077": return echo + DgfeStatus + (99 - Math.Min(99, Journal.Documents.Count / 100)).ToString("00");
				case "1070": return echo + (DocNo + 1).ToString("0000");
				case "2052": return code + Fmt.CentsField(GtSales, 14) + LastZ.ToString("0000");
				case "2050": return DailyCounter(d);
				case "2051": return GrandCounter(d);
				case "1134": return LotteryStatus(frame);
				case "1131": return EReceiptStatus(frame);
				case "9224": return code + "0000" + (FwAuthenticated ? "1" : "0") + Cpu.PadLeft(5) + Build.ToString("0000");
				case "4219": return code + d.Substring(0, 3) + LanValue(d.Substring(1, 2));
				case "4201": return code + Now.ToString("ddMMyyHHmm", Inv);
				case "4001":
					// The clock is kept only as an offset from the host clock, rounded to whole
					// minutes, so it shifts whenever the host clock changes; a real printer keeps
					// its own clock.
					ClockOffset = TimeSpan.FromMinutes(Math.Round((Fmt.Date(d.Substring(0, 10), "ddMMyyHHmm") - DateTime.Now).TotalMinutes));
					return code;
				case "4238": return code + d.Substring(0, 2) + (RtMemoryLoggedIn ? "0" : "1");
				case "4038": return RtMemory(d.Substring(0, 2), d.Substring(2).Trim());

				// programming
				case "4205":
					if (d.Substring(0, 2) == "98") return code + "98" + (Ventilation ? "1" : "0") + "000";
					return code + d.Substring(0, 2) + Fmt.Num(VatRate[Int(d.Substring(0, 2))] * 100, 4);
				case "4005":
					if (DayOpen) return Err(17);
					VatRate[Int(d.Substring(0, 2))] = Int(d.Substring(2, 4)) / 100m;
					return code;
				case "4002": return R(SetDepartment(Int(d.Substring(0, 2)), d.Substring(2)), code);
				case "4202": return DepartmentAnswer(Int(d.Substring(0, 2)));
				case "4014": Flags[d.Substring(0, 2)] = d.Substring(2); return code;
				case "4214": return code + d.Substring(0, 2) + (Flags.TryGetValue(d.Substring(0, 2), out var flag) ? flag : "0");
				case "4015": Settings[d.Substring(0, 2)] = d.Substring(2); return code;
				case "4013": Operators[Int(d.Substring(0, 2))] = d.Substring(2, 20).TrimEnd(); return code;
				case "3016":
					if (d.Substring(0, 2) != "99") Header[Int(d.Substring(0, 2))] = d.Substring(2).TrimEnd();
					return code;
				case "4016": HeaderFont[Int(d.Substring(0, 1))] = Int(d.Substring(1, 1)); return code;
				case "1055": KeyboardLocked = true; return echo;
				case "1056": KeyboardLocked = false; return echo;
				case "4225": return Open != null && Open.Kind == DocKind.Invoice ? Err(16) : code + InvoiceNext.ToString("0000") + InvoiceParams;
				case "4025": InvoiceNext = Int(d.Substring(0, 4)); InvoiceParams = d.Substring(4); return code;
				case "9202": return d == "03000" ? frame + "0" + ServiceDate.ToString("ddMMyyHHmmss", Inv) + ServiceFiscalCode.PadRight(16) + ServiceVatLab.PadRight(30) + ServiceCustomerVat.PadRight(30) : Err(13);
				case "9002":
					ServiceFiscalCode = d.Substring(2, 16).Trim();
					ServiceVatLab = d.Substring(18, 30).Trim();
					ServiceCustomerVat = d.Substring(48, 30).Trim();
					ServiceDate = Fmt.Date(d.Substring(78, 12), "ddMMyyHHmmss");
					return code;

				// firmware
				case "4020": return code + d + "0";
				case "9010":
					if (d[0] == '1') SignatureUrl = d.Substring(1).Trim(); else FirmwareUrl = d.Substring(1).Trim();
					return code + d[0];
				case "9011": return Firmware(d);

				// documents the printer already keeps
				case "9205": return code + Voidable(d);
				case "9218": return LotterySingle(frame);
				case "1047": return R(Reprint(), echo);

				// peripherals
				case "1050":
					// The drawer reads as open for two seconds after 1050 and then as closed
					// without being shut; a real drawer reports open until it is closed.
					DrawerOpenUntil = DateTime.Now.AddSeconds(2);
					Event("CASSETTO APERTO");
					return echo;
				case "1062":
					string shown = d.Substring(3, Math.Max(0, d.Length - 5));
					Event("DISPLAY: " + (shown.Length == 40 ? shown.Substring(0, 20).Trim() + " / " + shown.Substring(20).Trim() : shown.Trim()));
					return echo;

				// fiscal receipt
				case "1085": return R(Begin(DocKind.Sale), echo);
				case "1080":
				case "1081": return R(Item(d.Substring(2, 32), Int(d.Substring(34, 7)) / 1000m, Fmt.Cents(d.Substring(41, 9)), Int(d.Substring(50, 2)), code == "1081"), echo);
				case "1083": return R(Adjust(Int(d.Substring(43, 1)), d.Substring(2, 32), Fmt.Cents(d.Substring(34, 9)), Int(d.Substring(44, 2))), echo);
				case "1090": return R(Prepaid(Int(d.Substring(49, 2)), Int(d.Substring(51, 2)), Fmt.Cents(d.Substring(40, 9))), echo);
				case "1078": return R(Message(Int(d.Substring(2, 1)), Int(d.Substring(3, 2)), d.Length > 7 ? d.Substring(7) : ""), echo);
				case "1060":
				case "1061": Cur.Customer = d.Substring(2).Trim(); return echo;
				case "1067": Cur.Trailer.Add(d.Substring(3).TrimEnd()); return echo;
				case "1135": Cur.Lottery = d.Substring(2, 16).Trim(); return echo;
				case "1133": Cur.EReceipt = Cur.EReceipt ?? "richiesto"; return code + d.Substring(0, 2);
				case "1132":
					Cur.EReceipt = (d.Substring(2, 2) == "01" ? "email " : d.Substring(2, 2) == "02" ? "tel. " : "id ") + d.Substring(4).Trim();
					return code + d.Substring(0, 2);
				case "1084": return R(Pay(Int(d.Substring(43, 1)), Int(d.Substring(44, 2)), d.Substring(2, 32), Fmt.Cents(d.Substring(34, 9))), echo);
				case "1069": return R(Pay(0, Int(d.Substring(2, 2)), "CONTANTI", Fmt.Cents(d.Substring(4, 9))), echo);
				case "1051": return Open != null && Open.IsFiscal ? echo + Fmt.CentsField(Open.Remaining, 9) : Err(17);
				case "1028": return Open != null && Open.IsFiscal && Open.Payments.Count > 0 ? Err(11) : R(Abort(), echo);
				case "1087": return R(Close(), echo);
				case "1088": return R(Reset(), echo);
				case "1099": PendingRaw = Int(d.Substring(2, 6)); return echo;

				// non-fiscal document, barcodes
				case "1063": return R(Begin(DocKind.NonFiscal), echo);
				case "1064": return R(Line(d.Substring(3).TrimEnd()), echo);
				case "1065": return R(CloseNonFiscal(), echo);
				case "1071": return R(Line("[BARCODE tipo " + d.Substring(2, 1) + " " + d.Substring(3) + "]"), echo);
				case "1075": return R(Line("[BARCODE/QR " + d.Substring(2) + "]"), echo);

				// invoices
				case "1095": return R(Begin(DocKind.Invoice, 0, Fmt.Cents(d.Substring(2, 9))), code + d.Substring(0, 2));
				case "1096": return R(Line(Fmt.Row("TOTALE FATTURA", Fmt.Money(Open?.Total ?? 0))), echo);
				case "1097":
					if (Open != null && Open.Kind == DocKind.Invoice) return R(CloseInvoice(), echo);
					if (d.Length == 2) { DgfeStatus = '0'; Event("GIORNALE ELETTRONICO (DGFE) INIZIALIZZATO"); }
					return echo;
				case "1089": return R(Begin(DocKind.DirectInvoice, Int(d.Substring(2))), echo);
				case "1052": return IndirectInvoice(op, Int(d.Substring(2)));

				// closing and reports
				case "3001":
				case "3002": return R(ZReport(code == "3002"), echo);
				case "3012": return R(FiscalReport(Int(d.Substring(2, 4)), Int(d.Substring(6, 4))), echo);
				case "3013": return R(FiscalReport(Fmt.Date(d.Substring(2, 6), "ddMMyy"), Fmt.Date(d.Substring(8, 6), "ddMMyy")), echo);
				case "3099": return R(ElectronicJournal(Fmt.Date(d.Substring(2, 6), "ddMMyy"), Fmt.Date(d.Substring(8, 6), "ddMMyy")), echo);
			}
			return Err(16);
		}

		// 1074[16..20] and printerStatus: printer, DGFE, drawer (0 open / 1 closed), document, operative state
		public string StatusDigits() => (PaperNearEnd ? "2" : "0") + "0" + (DateTime.Now < DrawerOpenUntil ? "0" : "1") + DocumentState() + "0";

		char DocumentState()
		{
			if (Open == null) return '1';
			switch (Open.Kind)
			{
				case DocKind.NonFiscal: return '2';
				case DocKind.Invoice: return '8';
				default: return Open.Payments.Count == 0 ? '0' : Open.Remaining > 0 ? '3' : '7';
			}
		}

		string RtStatus() => RtType + MainStatus.ToString("00") + SubStatus.ToString("00") + (DayOpen ? "1" : "0") + (NonWorkingPeriod ? "1" : "0")
			+ "0000" + "0000" + "0000" + CertExpiry.ToString("ddMMyy", Inv) + CaExpiry.ToString("ddMMyy", Inv) + Build.ToString("0000")
			+ "0" + "0" + LastFwResult + "0000" + "0" + "0";

		string LanValue(string what)
		{
			string ip = what == "10" ? LanAddress : what == "20" ? "255.0.0.0" : "0.0.0.0";
			return string.Join(".", ip.Split('.').Select(p => int.Parse(p).ToString("000")));
		}

		// 2050 IIPP: count(10) at [8..17], amount in cents(10) at [18..27]; 24 and 27 are counters read at [18..27]
		string DailyCounter(string d)
		{
			string ii = d.Substring(0, 2), pp = d.Length >= 4 ? d.Substring(2, 2) : "00";
			Daily.TryGetValue(ii + pp, out var c);
			long count = c?.Count ?? 0;
			decimal amount = (c?.Amount ?? 0) * 100;
			if (ii == "27") count = LastZ;
			if (ii == "27" || ii == "24") amount = count;
			return "2050" + ii + pp + Fmt.Num(count, 10) + Fmt.Num(amount, 10);
		}

		// 2051 IIPP: grand totals, amount in cents(14) at [18..31]
		string GrandCounter(string d)
		{
			string ii = d.Substring(0, 2), pp = d.Length >= 4 ? d.Substring(2, 2) : "00";
			decimal amount = ii == "38" ? GtRefunds : ii == "39" ? GtVoids : ii == "01" ? GtSales : 0;
			long count = Journal.Documents.Count(x => ii == "38" ? x.Kind == DocKind.Refund : ii == "39" ? x.Kind == DocKind.Void : ii == "01" && x.Kind == DocKind.Sale);
			return "2051" + ii + pp + Fmt.Num(count, 10) + Fmt.CentsField(amount, 14);
		}

		IEnumerable<FiscalDocument> Issued => Journal.Documents.Where(x => x.IsFiscal && x.Number > 0);

		// 1134: echo of the 26-char request, then to send/old/rejected/in array/in folder/ok/rejected (4 digits each)
		string LotteryStatus(string frame)
		{
			int z = Int(frame.Substring(14, 4));
			int toSend = Issued.Count(x => x.Z == z && !string.IsNullOrEmpty(x.Lottery));
			return frame.Substring(0, 26) + toSend.ToString("0000") + "0000" + "0000" + "0000" + toSend.ToString("0000") + "0000" + "0000";
		}

		// 1131: [14..17] Z, [18..23] date, [24..25] kind, then to send/sent/rejected
		string EReceiptStatus(string frame)
		{
			int z = Int(frame.Substring(14, 4));
			int toSend = Issued.Count(x => x.Z == z && !string.IsNullOrEmpty(x.EReceipt));
			return frame.Substring(0, 26) + toSend.ToString("0000") + "0000" + "0000";
		}

		// 9218 00000000 ZZZZ NNNN ddMMyy 00: echo(26) + result(2) + error(5) + id(50); a refusal carries the answer id of the document
		string LotterySingle(string frame)
		{
			int z = Int(frame.Substring(12, 4)), n = Int(frame.Substring(16, 4));
			var doc = Issued.LastOrDefault(x => x.Z == z && x.Number == n && !string.IsNullOrEmpty(x.Lottery));
			if (doc != null && LotteryRefused != null)
				return frame.Substring(0, 26) + "03" + LotteryRefused.PadLeft(5, '0') + (SerialNumber + z.ToString("0000") + n.ToString("0000")).PadRight(50);
			return frame.Substring(0, 26) + (doc != null ? "01" : "05") + "00000" + new string(' ', 50);
		}

		// 9205 T serial(11) ddMMyyyy doc(4) Z(4): can the document be voided (T=2) or refunded (T=1)
		string Voidable(string d)
		{
			char kind = d[0];
			string serial = d.Substring(1, 11).Trim();
			if (serial == "POS" || serial == "VR" || serial == "ND" || serial == "99999999999") return "0";
			if (serial != SerialNumber) return "2";
			if (!DateTime.TryParseExact(d.Substring(12, 8), "ddMMyyyy", Inv, DateTimeStyles.None, out var date)) return "2";
			int n = Int(d.Substring(20, 4)), z = Int(d.Substring(24, 4));
			var doc = Find(z, n, date);
			if (doc == null) return "2";
			if (doc.Kind == DocKind.Refund) return "5";
			if (doc.Kind == DocKind.Void) return "6";
			if (doc.Voided) return "4";
			if (doc.Refunded > 0 && (kind == '2' || doc.Refunded >= doc.Total)) return "3";
			return "0";
		}

		FiscalDocument Find(int z, int n, DateTime date) => Issued.LastOrDefault(x => x.Z == z && x.Number == n && x.Date.Date == date.Date);

		string RtMemory(string what, string value)
		{
			if (what == "02")
			{
				if (value != RtMemoryPassword) return Err(18);
				RtMemoryLoggedIn = true;
			}
			else if (!RtMemoryLoggedIn) return Err(17);
			else if (what == "04") RtMemoryTimeout = value;
			else if (what == "01") RtMemoryPassword = value;
			else return Err(13);
			return "4038" + what;
		}

		// 9011: firmware authentication (…0E01 + OTP(256) + version(5) + build(4)) or start of a firmware update (…user pwd "0   ")
		string Firmware(string d)
		{
			if (d.Length >= 269 && d.Substring(d.Length - 269, 4) == "0E01")
			{
				if (d.Substring(d.Length - 265, 256).Trim().Length == 0) return Err(13);
				FwAuthenticated = true;
				return "9011";
			}
			if (FirmwareUrl.Length == 0 || SignatureUrl.Length == 0) return Err(17);
			Event("AGGIORNAMENTO FIRMWARE DA " + FirmwareUrl);
			// download and install: the image reads "version build"; 1138[43] keeps the result (1 download, 2 signature error)
			LastFwResult = !Download(FirmwareUrl, out string image) ? 1 : !Download(SignatureUrl, out _) ? 2 : 0;
			if (LastFwResult != 0) return "9011";
			string[] fw = image.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			Cpu = fw[0];
			Build = Int(fw[1]);
			Event("FIRMWARE " + Cpu + " BUILD " + Build + " INSTALLATO");
			return "9011";
		}

		static bool Download(string url, out string text)
		{
			text = null;
			try { using (var web = new WebClient()) text = web.DownloadString(url); }
			catch (Exception e) when (e is WebException || e is ArgumentException || e is NotSupportedException) { return false; }
			return true;
		}

		// 4002 DD name price(9)x3 single(1) group(2) limit(9) printGroup(2) productGroup(2) unit(2) [rt(5)]; the name may exceed 20 chars
		int SetDepartment(int number, string rest)
		{
			if (DayOpen) return 17;
			var dep = new Department();
			if (!rest.EndsWith("  ") && rest.Length >= 50) { dep.RtFields = rest.Substring(rest.Length - 5); rest = rest.Substring(0, rest.Length - 5); }
			int f = rest.Length - 45;
			if (f < 0) return 13;
			dep.Name = rest.Substring(0, f).Trim();
			dep.Prices = rest.Substring(f, 27);
			dep.Single = rest.Substring(f + 27, 1);
			dep.Group = Int(rest.Substring(f + 28, 2));
			dep.Limit = rest.Substring(f + 30, 9);
			dep.Groups = rest.Substring(f + 39, 4);
			dep.Unit = rest.Substring(f + 43, 2);
			Departments[number] = dep;
			return 0;
		}

		string DepartmentAnswer(int number)
		{
			var dep = Departments[number];
			return "4202" + number.ToString("00") + dep.Name.PadRight(20).Substring(0, 20) + dep.Prices + dep.Single + dep.Group.ToString("00")
				+ dep.Limit + dep.Groups + dep.Unit + dep.RtFields;
		}

		/// <summary>Programs VAT groups 1..n and departments 89+n the way the driver's own rebuild does ("22,10S,4": S = services).</summary>
		public void ProgramVat(string table)
		{
			var items = table.Split(',');
			for (int g = 1; g <= items.Length && g < 10; g++)
			{
				string item = items[g - 1].Trim();
				bool services = item.EndsWith("S", StringComparison.OrdinalIgnoreCase);
				decimal rate = Fmt.Dec(services ? item.Substring(0, item.Length - 1) : item);
				VatRate[g] = rate;
				if (rate == 0) continue;
				Departments[89 + g] = new Department { Name = "Dep. VAT " + rate.ToString("0.##", Inv) + "%" + (services ? " Servizi" : " Beni"), Group = g, RtFields = services ? "10000" : "00000" };
			}
			for (int dep = 10; dep <= 14; dep++) Departments[dep] = new Department { Name = "Dep. VAT 0%", Group = dep };
		}
	}
}
