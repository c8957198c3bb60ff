// Stand-in for the TCPOS host: the serial line and the raw TCP port, both carried over a TCP connection to "host:port"
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace TCPOS.FrontEnd.IO.PortsRT
{
	// One TCP connection read byte by byte with a timeout.
	internal class TcpLink
	{
		readonly string address;
		Socket socket;

		public TcpLink(string address) { this.address = address; }

		public bool Opened => socket != null && socket.Connected;

		public void Open()
		{
			int colon = address.LastIndexOf(':');
			if (colon <= 0)
				throw new ArgumentException("The port must be given as host:port, not '" + address + "'");
			var client = new TcpClient { NoDelay = true };
			client.Connect(address.Substring(0, colon), int.Parse(address.Substring(colon + 1)));
			socket = client.Client;
		}

		public void Close()
		{
			socket?.Close();
			socket = null;
		}

		public bool Send(byte[] data)
		{
			try
			{
				return Opened && socket.Send(data) == data.Length;
			}
			catch (SocketException) { return false; }
		}

		public bool Read(out byte b, int timeoutMs)
		{
			b = 0;
			if (!Opened)
				return false;
			var one = new byte[1];
			try
			{
				if (!socket.Poll(Math.Max(0, timeoutMs) * 1000, SelectMode.SelectRead) || socket.Receive(one) != 1)
					return false;   // timeout, or the other side closed the connection
			}
			catch (SocketException) { return false; }
			b = one[0];
			return true;
		}

		public byte[] ReadAvailable()
		{
			if (!Opened || socket.Available == 0)
				return new byte[0];
			var data = new byte[socket.Available];
			return data.Length == socket.Receive(data) ? data : new byte[0];
		}
	}

	public class SerialPort
	{
		public enum Handshaking { None, HardwareCTSOnly }

		public const int DefaultTimeoutMs = 1000;

		readonly TcpLink link;

		// initString is the TCP address "host:port" of the printer stand-in.
		public SerialPort(string initString, string deviceName, Handshaking handshaking)
		{
			link = new TcpLink(initString);
			DeviceName = deviceName;
		}

		public string DeviceName { get; }

		public Encoding TextEncoder { get; set; } = Encoding.ASCII;

		public bool Opened => link.Opened;

		public void Open() => link.Open();

		public void Close() => link.Close();

		public void ClearBuffers() => link.ReadAvailable();

		public bool Send(string data) => link.Send(TextEncoder.GetBytes(data));

		public bool Send(char data) => Send(data.ToString());

		public bool Send(byte[] data) => link.Send(data);

		public bool Read(out byte b) => link.Read(out b, DefaultTimeoutMs);

		public bool Read(out byte b, int timeoutMs) => link.Read(out b, timeoutMs);

		public bool Read(out char c) => Read(out c, DefaultTimeoutMs);

		public bool Read(out char c, int timeoutMs)
		{
			bool ok = link.Read(out byte b, timeoutMs);
			c = ok ? TextEncoder.GetChars(new[] { b })[0] : '\0';
			return ok;
		}

		// Reads up to one of the terminators (not included) within timeoutMs in all.
		public bool Read(out string s, int timeoutMs, params char[] terminators)
		{
			var sb = new StringBuilder();
			var clock = Stopwatch.StartNew();
			s = "";
			while (Read(out char c, Remaining(clock, timeoutMs)))
			{
				if (Array.IndexOf(terminators, c) >= 0)
				{
					s = sb.ToString();
					return true;
				}
				sb.Append(c);
			}
			s = sb.ToString();
			return false;
		}

		// Skips input until one of the given characters arrives within timeoutMs.
		public bool WaitFor(out char c, int timeoutMs, params char[] chars)
		{
			var clock = Stopwatch.StartNew();
			while (Read(out c, Remaining(clock, timeoutMs)))
				if (Array.IndexOf(chars, c) >= 0)
					return true;
			c = '\0';
			return false;
		}

		public bool WaitFor(out byte b, int timeoutMs, params byte[] bytes)
		{
			var clock = Stopwatch.StartNew();
			while (Read(out b, Remaining(clock, timeoutMs)))
				if (Array.IndexOf(bytes, b) >= 0)
					return true;
			b = 0;
			return false;
		}

		static int Remaining(Stopwatch clock, int timeoutMs) => Math.Max(0, timeoutMs - (int)clock.ElapsedMilliseconds);
	}

	public class TcpRawPort
	{
		readonly TcpLink link;
		readonly int jobTimeoutMs;

		// portName is the TCP address "host:port"; jobTimeout (ms) applies to reads without their own timeout.
		public TcpRawPort(string portName, int jobTimeout, string deviceName)
		{
			link = new TcpLink(portName);
			jobTimeoutMs = jobTimeout;
			DeviceName = deviceName;
		}

		public string DeviceName { get; }

		public bool Open()
		{
			try
			{
				link.Open();
			}
			catch (SocketException) { }
			return link.Opened;
		}

		public void Close() => link.Close();

		public void ClearBuffers() => link.ReadAvailable();

		public bool Send(byte[] data) => link.Send(data);

		public bool Read(out byte b) => link.Read(out b, jobTimeoutMs);

		public bool Read(out byte b, int timeoutMs) => link.Read(out b, timeoutMs);

		// Waits up to timeoutMs for data, then returns all that has arrived.
		public bool ReadAll(out byte[] data, int timeoutMs)
		{
			data = new byte[0];
			if (!link.Read(out byte first, timeoutMs))
				return false;
			byte[] rest = link.ReadAvailable();
			data = new byte[rest.Length + 1];
			data[0] = first;
			rest.CopyTo(data, 1);
			return true;
		}
	}
}
