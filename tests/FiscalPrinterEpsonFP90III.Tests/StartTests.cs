using FiscalPrinterEpsonFP90III;
using FP90IIIPrinter;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.Devices.FiscalPrinters;
using Xunit;

public class StartTests
{
	// Over each transport: the host picks the class by CanInstantiate, login initialises the printer.
	[Theory]
	[InlineData("ADDRESS", "FPMateFiscalTelematicRecorder")]
	[InlineData("PORT", "FiscalTelematicRecorder")]
	public void LoginReadsThePrinterIdentity(string transport, string deviceClass)
	{
		using (var t = new TestTill(transport))
		{
			Assert.Equal(deviceClass, t.Till.Printer.GetType().Name);
			// Login is what queries the printer; the identity is read back from the driver's
			// static instance, not from the till.
			t.Till.Execute("login 1");
			Assert.Equal("99IEC123456", FiscalDevice.MyInstance.SerialNumber);
			Assert.Equal("8.10", FiscalDevice.MyInstance.CpuSwRelease);
			Assert.Equal("I", FiscalDevice.MyInstance.TRType);
		}
	}

	// What the driver must get past at start-up: no answer to the serial number query (network: the serial number stays
	// unknown) and a firmware release with a suffix (serial: cut as the driver cuts it).
	[Theory]
	[InlineData("ADDRESS", "3217", "8.10", "serial number , firmware 8.10,")]
	[InlineData("PORT", null, "8.10A", "serial number 99IEC123456, firmware 8.1,")]
	public void LoginGetsPastAMissingSerialNumberOrAFirmwareSuffix(string transport, string noAnswer, string firmware, string printer)
	{
		using (var t = new TestTill(transport, new PrinterOptions { NoAnswer = noAnswer }))
		{
			t.Printer.State.Cpu = firmware;   // read at login over the serial line
			// Over the serial line the release 8.10A is reported as 8.1, not as 8.10.
			Assert.Contains(printer, t.Run("login 1"));
		}
	}

	[Fact]
	public void PrinterThatIsNotRtSelectsFiscalDevice()
	{
		using (var t = new TestTill("PORT", new PrinterOptions { NotRt = true }))
			Assert.Equal("FiscalDevice", t.Till.Printer.GetType().Name);
	}
}

public class ConnectionTests
{
	// The driver's own connections against the printer stand-in: network (FP-mate SOAP) and serial frames over TCP.
	// They trace through the driver's instance, as inside a device, whichever test runs first.
	public ConnectionTests() => new FiscalDevice(new DevManager(), new TCPOS.Utilities.IniValue("Test"));

	[Fact]
	public void NetworkConnectionReadsSerialNumberAndFirmware()
	{
		var p = new Printer(new PrinterOptions { Output = null, Serial = null });
		p.Start();
		try
		{
			var c = new NetBaseDeviceConnection(new DevManager(), "FP-90III", p.HttpAddress);
			Assert.True(c.SendFrame("321701", out string serial, 5000, "serial number"));
			// Characters 6 to 15 of the answer hold the serial number field in the printer's own
			// order, not the 99IEC123456 the driver reports after login.
			Assert.Equal("123456EC99", serial.Substring(6, 10));
			Assert.True(c.SendFrame("107401", out string status, 5000, "status"));
			// The firmware field is five characters wide and padded, so "8.10" is compared
			// trimmed.
			Assert.Equal("8.10", status.Substring(6, 5).Trim());
		}
		finally { p.Stop(); }
	}

	// A wrong-sequence error of the printer (11: a receipt with a payment cannot be voided) is unrecoverable: it reaches the caller.
	[Fact]
	public void WrongSequenceErrorReachesTheCaller()
	{
		var p = new Printer(new PrinterOptions { Output = null, Serial = null });
		p.Start();
		try
		{
			p.Execute("108501");
			p.Execute("108001" + "ARTICOLO".PadRight(32) + "0001000" + "000000100" + "01" + "1");
			p.Execute("108401" + "CONTANTI".PadRight(32) + "000000050" + "0" + "01" + "1");
			var c = new NetBaseDeviceConnection(new DevManager(), "FP-90III", p.HttpAddress);
			// An unrecoverable answer throws instead of making SendFrame return false.
			Assert.Throws<UnrecoverableFiscalException>(() => c.SendFrame("102801", out string _, 5000, "void"));
		}
		finally { p.Stop(); }
	}

	[Fact]
	public void SerialConnectionFramesCommandsAndAnswers()
	{
		var p = new Printer(new PrinterOptions { Output = null, Http = null });
		p.Start();
		var c = new SerialBaseDeviceConnection(new DevManager(), "FP-90III", p.SerialAddress);
		try
		{
			c.Open();
			Assert.True(c.SendFrame("321701", out string serial, 5000, "serial number"));
			Assert.Equal("123456EC99", serial.Substring(6, 10));
			Assert.True(c.SendFrame("107401", out string status, 5000, "status"));
			Assert.Equal("8.10", status.Substring(6, 5).Trim());
		}
		finally { c.Close(); p.Stop(); }
	}
}
