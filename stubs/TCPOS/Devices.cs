// Stand-in for the TCPOS host: device manager (console messages, device selection, event routing) and device-side types
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TCPOS.Debug;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.Devices.FiscalPrinters;
using TCPOS.FrontEnd.Devices.Interfaces;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.Utilities;

namespace TCPOS.FrontEnd.Devices
{
	public class TillData
	{
		// Lines separated by '\n'; a line starting with "&n" selects font n.
		public string BillHeader { get; set; } = "";
	}

	public class DevManager
	{
		// Candidate device classes (plug-in assembly), tried in this order when the ini section names none.
		static readonly string[] FiscalPrinterClasses = { "FiscalTelematicRecorder", "FiscalDevice", "FPMateFiscalTelematicRecorder", "FPMateDevice" };
		const int MaxRepeatedErrors = 5;

		readonly List<ISlipPrinter> slipPrinters = new List<ISlipPrinter>();
		string lastError;
		int repeatedErrors;

		public TillData TillData { get; } = new TillData();

		public FiscalPrinterBase FiscalPrinter { get; private set; }

		public IDrawer Drawer { get; private set; }

		public IDisplay Display { get; private set; }

		public IReadOnlyList<ISlipPrinter> SlipPrinters => slipPrinters;

		public BarcodeReaderCommand BarcodeReaderState { get; private set; } = BarcodeReaderCommand.AcceptBarcode;

		public void AddSlipPrinter(ISlipPrinter printer)
		{
			if (!slipPrinters.Contains(printer))
				slipPrinters.Add(printer);
		}

		// Builds the candidates one at a time (each constructor replaces the driver's static instance) and keeps the first
		// whose CanInstantiate is true. The ini key Class names one class; otherwise FiscalPrinterClasses are tried.
		public FiscalPrinterBase SelectFiscalPrinter(IniValue section)
		{
			string named = section.ValueOf("Class");
			foreach (string name in named != null ? new[] { named } : FiscalPrinterClasses)
			{
				Type type = FindDeviceClass(name);
				if (type == null)
				{
					Trace.Log("Device class {0} not found among the loaded assemblies", name);
					continue;
				}
				try
				{
					var device = (FiscalPrinterBase)Activator.CreateInstance(type, this, section);
					if (!device.CanInstantiate(section))
						continue;
					FiscalPrinter = device;
					Drawer = device as IDrawer;
					Display = device as IDisplay;
					Trace.Log("Fiscal printer of section [{0}]: {1}", section.Name, name);
					return device;
				}
				catch (Exception exc)
				{
					Trace.LogException(exc, "Device class " + name + " cannot be used", false);
				}
			}
			return null;
		}

		static Type FindDeviceClass(string name)
		{
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try { types = assembly.GetTypes(); }
				catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
				Type found = types.FirstOrDefault(t => t.Name == name && !t.IsAbstract && typeof(FiscalPrinterBase).IsAssignableFrom(t));
				if (found != null)
					return found;
			}
			return null;
		}

		// Routes the business-logic events that concern devices.
		public object CoordinEvent(BLogic.BLogicEvents ev, object arg, string voidCode)
		{
			switch (ev)
			{
				case BLogic.BLogicEvents.PrintFiscalBill:
					return (FiscalPrinter ?? throw new InvalidOperationException("No fiscal printer")).PrintFiscal((string)arg, voidCode);
				case BLogic.BLogicEvents.PrintTransactionVoucher:
					(FiscalPrinter ?? throw new InvalidOperationException("No fiscal printer")).PrintNonFiscal((string)arg);
					return null;
				case BLogic.BLogicEvents.BarcodeReaderCommand:
					BarcodeReaderState = (BarcodeReaderCommand)arg;
					return null;
			}
			throw new ArgumentOutOfRangeException(nameof(ev));
		}

		#region console messages

		// Errors are shown and counted: the driver resends forever while the printer is silent, so after
		// MaxRepeatedErrors identical errors in a row the host gives up with an exception.
		public void MsgError(string text)
		{
			repeatedErrors = text == lastError ? repeatedErrors + 1 : 1;
			lastError = text;
			Show("ERROR", text);
			if (repeatedErrors >= MaxRepeatedErrors)
			{
				lastError = null;
				throw new InvalidOperationException(string.Format("Same error {0} times in a row: {1}", MaxRepeatedErrors, text));
			}
		}

		public void MsgInfo(string text) => Show("INFO", text);

		public void MsgWarning(string text) => Show("WARNING", text);

		public void MsgWarning(string text, int timeoutSec) => Show("WARNING", text);

		public void WarningInformation(string text) => Show("WAIT", text);

		public void WarningClose() => Show("WAIT", "(closed)");

		// Reads an answer line: y/yes/s/si is yes; anything else, or the end of the input, is no.
		public bool MsgQuestion(string text)
		{
			string answer = Prompt(text + " [y/n]");
			return answer != null && new[] { "y", "yes", "s", "si" }.Contains(answer.Trim().ToLowerInvariant());
		}

		// Shows the text and reads one line from the console (null at the end of the input).
		public string Prompt(string text)
		{
			Show("ASK", text);
			return Console.In.ReadLine();
		}

		void Show(string kind, string text)
		{
			if (kind != "ERROR")
				lastError = null;
			Console.WriteLine("[{0}] {1}", kind, text);
			Trace.Log("[{0}] {1}", kind, text);
		}

		#endregion
	}
}

namespace TCPOS.FrontEnd.Devices.Interfaces
{
	public interface IDrawer
	{
		int NumDrawers { get; }

		bool IsOpen();

		void Open(int drawerNum);

		void Close();
	}

	public interface ISlipPrinter
	{
		bool Print(SlipPrinterPrinterData docData);
	}
}

namespace TCPOS.FrontEnd.Devices.SharedInterfaces
{
	public interface IDisplay
	{
		void Display(string line1, string line2);
	}

	public class SlipPrinterPrinterData
	{
		public enum PrintType { Document, FiscalDocument }

		public PrintType Type { get; set; }

		// Slip text as FiscalPrinterBase.Decode reads it.
		public string Data { get; set; }

		public decimal Total { get; set; }

		public decimal TotalTaxableAmount { get; set; }
	}

	public class FiscalDocumentId
	{
		public FiscalDocumentId(int documentNumber) { DocumentNumber = documentNumber; }

		public int DocumentNumber { get; }

		public int FiscalClosingNumber { get; set; }
	}

	public enum BarcodeReaderCommand { AcceptBarcode, RejectBarcode }

	public class BarcodeInfo
	{
		public BarcodeInfo(string barcode) { Barcode = barcode; }

		public string Barcode { get; }
	}

	public class CardInfo
	{
		public CardInfo(string cardNumber) { CardNumber = cardNumber; }

		public string CardNumber { get; }
	}
}

namespace TCPOS.FrontEnd.Devices.FiscalPrinters
{
	public enum TCPOSFunction { TotalRefund = 1, Reversal = 2, ReceiptOperationsExitWithVat = 2001 }

	public class TCPOSFunctionsFiscalManagement
	{
		public TCPOSFunctionsFiscalManagement(int functionCode, int functionParameter)
		{
			FunctionCode = functionCode;
			FunctionParameter = functionParameter;
		}

		public int FunctionCode { get; }

		public int FunctionParameter { get; }

		public bool IsSupported { get; set; } = true;

		public string ErrorMessageNotManaged { get; set; }
	}

	// Derives from TransactionResumeData so that DeleteOperationsFiscalManagement.DeleteTypes is the same enum.
	public class DeleteOperationsFiscalManagement : TransactionResumeData
	{
		public DeleteOperationsFiscalManagement(DeleteTypes deleteType, string fiscalReturnId)
		{
			DeleteType = deleteType;
			FiscalReturnID = fiscalReturnId;
		}

		public string FiscalReturnID { get; }

		public bool IsSupported { get; set; } = true;

		public bool PrintFiscally { get; set; }

		public bool AutoGenerateFiscalReturnId { get; set; }

		public string ErrorMessageNotManaged { get; set; }
	}

	public class FiscalPrinterClosingData
	{
		public string SerialNumber;
		public int FiscalBillsPrinted, ReturnTransactions, ClosingNum, JournalClosingsAvailable, JournalLinesAvaliable;
		public decimal TurnoverAmount, RefundsAmount, DiscountsAmount, ReturnTransactionsAmount, CollectedAmount, NonCollectedAmount;
	}

	public class UnrecoverableFiscalException : Exception
	{
		public UnrecoverableFiscalException() : base("Unrecoverable fiscal printer error") { }
	}
}
