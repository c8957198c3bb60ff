// Stand-in for the Epson FP-90III printer: the two ways the driver reaches it, FP-mate SOAP over HTTP and the serial frame protocol over TCP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml;

namespace FP90IIIPrinter
{
	public sealed class PrinterOptions
	{
		public string Http = "127.0.0.1:0";      // FP-mate web service host:port (port 0 = a free port, null = off)
		public string Serial = "127.0.0.1:0";    // serial line carried over TCP host:port (port 0 = a free port, null = off)
		public string JournalFile;               // journal appended here too
		public TextWriter Output = Console.Out;  // journal echoed here (null = nowhere)
		public bool NotRt, NonWorkingPeriod, PaperNearEnd, OpenDocument, DgfeFull, Ventilation, Trace, DayOpen, NotInService;
		public int RefuseCloses;
		public string NoAnswer;                  // frames / directIO commands with these codes get no answer (e.g. 4201,2052)
		public string Vat;                       // starting VAT table "22,10,5,4" (groups 1..n, suffix S = services); null = empty
		public string SerialDigits = "123456";
		public string LotteryRefused;            // 9218 answers receipts with a lottery code "rejected with code" and this error (e.g. 00303)
		public string RefuseCommands;            // frames / directIO commands with these codes are refused with error 17 (e.g. 1085,1065)

		/// <summary>
		/// A real printer is not configured from command-line switches; in this stub conditions
		/// such as paper near end, a full DGFE, refused closes, unanswered commands or refused
		/// lottery codes exist only when set through these options. Parse also starts with both
		/// transports off, so only the ones named run, and it falls back to HTTP on port 8090 when
		/// neither is given.
		/// </summary>
		public static PrinterOptions Parse(string[] args)
		{
			var o = new PrinterOptions { Http = null, Serial = null };
			for (int i = 0; i < args.Length; i++)
			{
				string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value after " + args[i]);
				switch (args[i])
				{
					case "--http": o.Http = Next(); break;
					case "--serial": o.Serial = Next(); break;
					case "--journal": o.JournalFile = Next(); break;
					case "--not-rt": o.NotRt = true; break;
					case "--non-working-period": o.NonWorkingPeriod = true; break;
					case "--day-open": o.DayOpen = true; break;
					case "--not-in-service": o.NotInService = true; break;
					case "--paper-near-end": o.PaperNearEnd = true; break;
					case "--refuse-closes": o.RefuseCloses = int.Parse(Next()); break;
					case "--no-answer": o.NoAnswer = Next(); break;
					case "--open-document": o.OpenDocument = true; break;
					case "--dgfe-full": o.DgfeFull = true; break;
					case "--ventilation": o.Ventilation = true; break;
					case "--vat": o.Vat = Next(); break;
					case "--serial-number": o.SerialDigits = Next(); break;
					case "--lottery-refused": o.LotteryRefused = Next(); break;
					case "--refuse-commands": o.RefuseCommands = Next(); break;
					case "--trace": o.Trace = true; break;
					default: throw new ArgumentException("unknown option " + args[i]);
				}
			}
			if (o.Http == null && o.Serial == null) o.Http = "127.0.0.1:8090";
			return o;
		}
	}

	/// <summary>The printer: its state, its journal and its two listeners. Start() binds them, Stop() releases them.</summary>
	public sealed class Printer : IDisposable
	{
		public readonly PrinterOptions Options;
		public readonly Journal Journal;
		public readonly PrinterState State;
		public int HttpPort { get; private set; }
		public int SerialPort { get; private set; }
		public string HttpAddress => "127.0.0.1:" + HttpPort;      // the driver's ini ADDRESS
		public string SerialAddress => "127.0.0.1:" + SerialPort;  // the serial port's init string (ini PORT)

		TcpListener http, serial;
		readonly List<TcpClient> clients = new List<TcpClient>();
		volatile bool running;

		public Printer(PrinterOptions options = null)
		{
			Options = options ?? new PrinterOptions();
			Journal = new Journal(Options.Output, Options.JournalFile);
			State = new PrinterState(Journal) { SerialDigits = Options.SerialDigits, Rt = !Options.NotRt, NonWorkingPeriod = Options.NonWorkingPeriod,
				PaperNearEnd = Options.PaperNearEnd, Ventilation = Options.Ventilation, DgfeStatus = Options.DgfeFull ? '2' : '0', RefuseCloses = Options.RefuseCloses, LotteryRefused = Options.LotteryRefused, RefuseCommands = Options.RefuseCommands, Trace = Options.Trace,
				DayOpen = Options.DayOpen, MainStatus = Options.NotInService ? 1 : 2 };
			if (!string.IsNullOrEmpty(Options.Vat)) State.ProgramVat(Options.Vat);
			if (Options.OpenDocument)
			{
				State.Execute("108501");
				State.Execute("108001" + "ARTICOLO DEL DOCUMENTO APERTO".PadRight(32) + "0001000" + "000000100" + "01" + "1");
			}
		}

		/// <summary>The answer the driver gets for one command, as over either transport.</summary>
		public string Execute(string frame) => State.Execute(frame);

		public void Start()
		{
			running = true;
			// A real FP-90III answers FP-mate requests on its own network address. This stub
			// instead binds the host:port taken from the options. With port 0 the system picks a
			// free port, which is read back here into HttpPort.
			if (Options.Http != null) { http = Listen(Options.Http); HttpPort = ((IPEndPoint)http.LocalEndpoint).Port; Accept(http, ServeHttp); }
			// A real printer takes these frames over a serial line, but this stub reads them from
			// a TCP socket. The same host:port and port-0 rule applies, with the bound port read
			// back into SerialPort.
			if (Options.Serial != null) { serial = Listen(Options.Serial); SerialPort = ((IPEndPoint)serial.LocalEndpoint).Port; Accept(serial, ServeSerial); }
			State.LanAddress = Options.Http != null ? ((IPEndPoint)http.LocalEndpoint).Address.ToString() : "127.0.0.1";
			Options.Output?.WriteLine("FP-90III stand-in SN " + State.SerialNumber + (http != null ? ", FP-mate http://" + HttpAddress + "/cgi-bin/fpmate.cgi" : "")
				+ (serial != null ? ", serial over tcp " + SerialAddress : ""));
			Options.Output?.Flush();
		}

		public void Stop()
		{
			running = false;
			http?.Stop();
			serial?.Stop();
			lock (clients) { foreach (var c in clients) c.Close(); clients.Clear(); }
		}

		public void Dispose() => Stop();

		static TcpListener Listen(string endpoint)
		{
			int colon = endpoint.LastIndexOf(':');
			var listener = new TcpListener(IPAddress.Parse(endpoint.Substring(0, colon)), int.Parse(endpoint.Substring(colon + 1)));
			listener.Start();
			return listener;
		}

		void Accept(TcpListener listener, Action<NetworkStream> serve)
		{
			new Thread(() =>
			{
				while (running)
				{
					TcpClient client;
					try { client = listener.AcceptTcpClient(); }
					catch (Exception) { return; }
					lock (clients) clients.Add(client);
					new Thread(() =>
					{
						try { using (client) serve(client.GetStream()); }
						catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
						finally { lock (clients) clients.Remove(client); }
					}) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
		}

		// ---- serial frames over TCP: STX NN 'E' command CC ETX -> ACK, STX NN 'E' answer CC ETX (CC = sum % 100), NAK on a bad checksum

		const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;
		static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

		void ServeSerial(NetworkStream s)
		{
			int b;
			while ((b = s.ReadByte()) >= 0)
			{
				if (b == STX)
				{
					var frame = new List<byte>();
					while ((b = s.ReadByte()) >= 0 && b != ETX) frame.Add((byte)b);
					if (b < 0) return;
					string text = Latin1.GetString(frame.ToArray());
					if (text.Length < 5 || !int.TryParse(text.Substring(text.Length - 2), out int cc) || Sum(text.Substring(0, text.Length - 2)) != cc)
					{
						s.WriteByte(NAK);
						continue;
					}
					if (Options.NoAnswer != null && Options.NoAnswer.Split(',').Any(code => text.Substring(3).StartsWith(code))) continue;   // no ACK, no answer
					string command = text.Substring(3, text.Length - 5), answer = State.Execute(command);
					if (State.PaperNearEnd && command.StartsWith("1087") && !answer.StartsWith("ERR"))
						answer = "ERROR02";   // the serial driver learns of paper near end only from the answer: receipt paper low, document closed
					string reply = text.Substring(0, 2) + "E" + answer;
					var bytes = new List<byte> { ACK, STX };
					bytes.AddRange(Latin1.GetBytes(reply + Sum(reply).ToString("00")));
					bytes.Add(ETX);
					s.Write(bytes.ToArray(), 0, bytes.Count);
				}
				else if (b != ACK && b != NAK && State.PendingRaw > 0)
				{
					var raw = new byte[State.PendingRaw];
					raw[0] = (byte)b;
					int got = 1;
					while (got < raw.Length) { int n = s.Read(raw, got, raw.Length - got); if (n <= 0) return; got += n; }
					State.PendingRaw = 0;
					State.Escpos(raw, "ESC/POS (1099)");
				}
			}
		}

		static int Sum(string text) => text.Sum(c => (int)c) % 100;

		// ---- FP-mate: POST /cgi-bin/fpmate.cgi?devid=local_printer&timeout=… with a SOAP envelope

		void ServeHttp(NetworkStream s)
		{
			while (true)
			{
				var head = ReadHead(s);
				if (head == null) return;
				string[] request = head[0].Split(' ');
				var headers = head.Skip(1).Select(h => h.Split(new[] { ':' }, 2)).Where(h => h.Length == 2)
					.ToDictionary(h => h[0].Trim().ToLowerInvariant(), h => h[1].Trim(), StringComparer.Ordinal);
				if (headers.TryGetValue("expect", out var expect) && expect.ToLowerInvariant() == "100-continue") Write(s, "HTTP/1.1 100 Continue\r\n\r\n");
				byte[] body = headers.TryGetValue("transfer-encoding", out var te) && te.ToLowerInvariant().Contains("chunked") ? ReadChunked(s)
					: ReadExactly(s, headers.TryGetValue("content-length", out var cl) ? int.Parse(cl) : 0);
				bool ok = request.Length >= 2 && request[0] == "POST" && request[1].StartsWith("/cgi-bin/fpmate.cgi");
				string soap = ok ? Soap(body) : "";
				if (soap == null) return;   // no answer: the connection is closed unanswered
				byte[] reply = new UTF8Encoding(false).GetBytes(soap);
				Write(s, (ok ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found") + "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + reply.Length + "\r\n\r\n");
				s.Write(reply, 0, reply.Length);
				if (headers.TryGetValue("connection", out var conn) && conn.ToLowerInvariant() == "close") return;
			}
		}

		static List<string> ReadHead(Stream s)
		{
			var lines = new List<string>();
			var line = new StringBuilder();
			int b;
			while ((b = s.ReadByte()) >= 0)
			{
				if (b == '\n')
				{
					string l = line.ToString().TrimEnd('\r');
					line.Clear();
					if (l.Length == 0) { if (lines.Count > 0) return lines; continue; }
					lines.Add(l);
				}
				else line.Append((char)b);
			}
			return null;
		}

		static byte[] ReadExactly(Stream s, int length)
		{
			var buffer = new byte[length];
			for (int got = 0; got < length;)
			{
				int n = s.Read(buffer, got, length - got);
				if (n <= 0) throw new IOException("connection closed");
				got += n;
			}
			return buffer;
		}

		static byte[] ReadChunked(Stream s)
		{
			var body = new MemoryStream();
			while (true)
			{
				var size = ReadHead(s)[0];
				int n = Convert.ToInt32(size.Split(';')[0].Trim(), 16);
				if (n == 0) { ReadHead(s); return body.ToArray(); }
				body.Write(ReadExactly(s, n), 0, n);
			}
		}

		static void Write(Stream s, string text)
		{
			var bytes = Encoding.ASCII.GetBytes(text);
			s.Write(bytes, 0, bytes.Length);
		}

		/// <summary>Answers one FP-mate SOAP request body: soapenv:Envelope/soapenv:Body/response (no namespace) with addInfo; null: no answer (--no-answer).</summary>
		public string Soap(byte[] body)
		{
			XmlElement payload;
			try
			{
				var doc = new XmlDocument();
				using (var ms = new MemoryStream(body)) doc.Load(ms);
				payload = doc.DocumentElement.ChildNodes.OfType<XmlElement>().First(e => e.LocalName == "Body").ChildNodes.OfType<XmlElement>().First();
			}
			catch (Exception e) when (e is XmlException || e is InvalidOperationException || e is NullReferenceException)
			{
				return Response(false, "PARSER_ERROR", "00", Info(("printerStatus", State.Locked(() => State.StatusDigits()))));
			}
			if (payload.Name == "printerCommand")
			{
				var io = payload.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == "directIO");
				if (io == null) return Response(false, "PARSER_ERROR", "00", Info(("printerStatus", State.Locked(() => State.StatusDigits()))));
				if (Options.NoAnswer != null && Options.NoAnswer.Split(',').Contains(io.GetAttribute("command"))) return null;
				string command = io.GetAttribute("command"), answer = State.Execute(command + io.GetAttribute("data"));
				string last = command.Length >= 4 ? command.Substring(2, 2) : command, status = State.Locked(() => State.StatusDigits());
				if (answer.StartsWith("ERR")) return Response(false, "PRINTER_ERROR", answer.Substring(5), Info(("lastCommand", last), ("printerStatus", status)));
				return Response(true, "", "0", Info(("lastCommand", last), ("printerStatus", status), ("responseCommand", answer.Substring(0, Math.Min(4, answer.Length))),
					("responseData", answer.Length > 4 ? answer.Substring(4) : "")));
			}
			var result = State.RunDocument(payload);
			var fields = new List<(string, string)> { ("lastCommand", result.LastCommand), ("printerStatus", result.Status) };
			var issued = result.Issued;
			if (issued != null && payload.Name != "printerNonFiscal")
				fields.AddRange(new[] { ("fiscalReceiptNumber", issued.Number.ToString()), ("fiscalReceiptAmount", Fmt.Money(issued.Total)),
					("fiscalReceiptDate", issued.Date.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)), ("fiscalReceiptTime", issued.Date.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)), ("zRepNumber", issued.Z.ToString()) });
			return result.Error == 0 ? Response(true, "", "0", Info(fields.ToArray())) : Response(false, "PRINTER_ERROR", result.Error.ToString("00"), Info(fields.ToArray()));
		}

		static string Info(params (string name, string value)[] fields) =>
			"<elementList>" + string.Join(",", fields.Select(f => f.name)) + "</elementList>"
			+ string.Concat(fields.Select(f => "<" + f.name + ">" + SecurityElement.Escape(f.value) + "</" + f.name + ">"));

		static string Response(bool success, string code, string status, string addInfo) =>
			"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>"
			+ "<response success=\"" + (success ? "true" : "false") + "\" code=\"" + code + "\" status=\"" + status + "\"><addInfo>" + addInfo + "</addInfo></response>"
			+ "</soapenv:Body></soapenv:Envelope>";
	}
}
