/*
 * Drives a fiscal telematic recorder on top of the FiscalDevice base class. At initialisation it
 * reads the device status frame and keeps forcing an end-of-day closing while the device asks for
 * a Z report. Static query helpers send numeric command frames and resend once when the reply is
 * empty or does not echo the command code. During receipt printing, the overrides pass articles,
 * discounts, payments and text through a DiscountsDepartimentizer and the base printer, using
 * extra XML nodes such as rt-vat-id and rt-payment-type. The static CurrentDeleteType is set by
 * ProcessVoidCode, controls the return path and the skipping of device commands, and is cleared in
 * CloseFiscalBill.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Xml;
using FiscalPrinterEpsonFP90III.DataClasses;
using FiscalPrinterEpsonFP90III.Enums;
using TCPOS.Debug;
using TCPOS.DbHelper;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.Devices.FiscalPrinters;
using TCPOS.FrontEnd.Devices.Printers;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.Translation;
using TCPOS.Utilities;
using System.Linq;
using static TCPOS.FrontEnd.BusinessLogic.TransactionResumeData;

namespace FiscalPrinterEpsonFP90III
{
	
    /// <summary>	
    /// Represents a Fiscal Printer
    /// </summary>
    public class FiscalTelematicRecorder : FiscalDevice
	{
		/// <summary>
		/// Static, so every instance shares it; FormatReturnVoidText puts it in the last field of
		/// the VOID and REFUND texts.
		/// </summary>
		public static string deleteSerialNumber = string.Empty;
		/// <summary>
		/// When VoidAbleotherEJ is set and this is not empty, ProcessVoidCode sends it as a lottery
		/// code right after the void or return command.
		/// </summary>
		public static string deleteLotteryCodeOtherDGFE = string.Empty;
		#region Constants
		//COMANDI RT			
		protected const string cmdTRStatus = "1138";
		protected const string cmdLotteryStatus = "1134";
		/// <summary>
		/// Only the first four characters of this code are compared with the reply in
		/// GetRTAuthInfo.
		/// </summary>
		protected const string cmdRTAuthInfo = "92240000";
		protected const string cmdRTEReceiptInfo = "1131";

		/// <summary>
		/// GetTRStatus reads these type codes from character 6 of the status reply. The Internal
		/// and MF-converted codes also gate the firmware-dependent features in PrintArticle and
		/// DoPrintPayment.
		/// </summary>
		public const string TRTypeInternal = "I";//Internal (fixed premises)
		public const string TRTypeExternal = "E";//External (market, street, door-to-door and seasonal traders)
		public const string TRTypePalmtop = "P"; //Palmtop
		public const string TRTypeMFConverted = "M";//MF type non telematics fiscal printer converted to RT
		public const string TRTypeTRServer = "S";// TR Server

		/// <summary>
		/// OpenDirectInvoice sends this code followed by the operator code and "00000".
		/// </summary>
		protected const string cmdOpenDirectInvoice = "1089";


		/// <summary>
		/// The four placeholders are closing number, document number, date and serial. All three
		/// Format*Text helpers use the REFUND form; only FormatReturnVoidText can choose VOID.
		/// </summary>
		protected const string cmdSpecialTextReturnGoods = "REFUND {0} {1} {2} {3}";
		protected const string cmdSpecialTextVoid = "VOID {0} {1} {2} {3}";
		/// <summary>
		/// Fallback department used when CheckVatDep is false or VatConverter.vatsRTIDDep has no
		/// entry for the current VAT id.
		/// </summary>
		protected const int vatDepRT = 99;
		// null se la transazione non è una cancellazione
		public static DeleteTypes? CurrentDeleteType = null;
		/// <summary>
		/// Collects per-article and transaction-level discount and supplement amounts by
		/// department. OpenFiscalBill notifies it when a receipt opens and CloseFiscalBill notifies
		/// it before the base close.
		/// </summary>
		DiscountsDepartimentizer _myDiscountsDepartimentizer;
		
		public static string[] array_split = null;
		public static int cont_dim_array_split = 0;
		#endregion Constants

		#region Constructor
		/// <summary>
		/// Check if the device can be initialized using the passed parameters. All important devices that needs to be active on connection must perform these check.
		/// </summary>
		/// <param name="param">Parameters passed to the device</param>
		/// <returns>Wether the device can be instantiated or not</returns>
		public override bool CanInstantiate(IniValue param)
        {
            // The && short-circuits, so the device probe runs only when the port parameter is
            // present.
            return PerformInstantiationCheck(param.Parameters.Contains(paramNamePort) && IsConnectedDeviceTelematicRecorder(param));
        }
        /// <summary>
        /// Builder
        /// </summary>
        /// <param name="owner">Owner Device Manager</param>
        /// <param name="param">ini file paramenter</param>
        public FiscalTelematicRecorder(DevManager owner, IniValue param) : base(owner, param)
		{
			// Created here so the receipt-level overrides can rely on it being non-null.
			_myDiscountsDepartimentizer = new DiscountsDepartimentizer(this);
			Utils.Log("Instantiated");
		}
		#endregion Constructor

		#region Methods
		/// <summary>
		/// Request Fiscal Device Status
		/// </summary>
		/// <param name="bl">Business logic</param>
		public override void InitPrinter(BLogic bl)
		{
			// The device status is queried only after base initialisation has finished.
			base.InitPrinter(bl);
			CheckTRStatus();
		}
		protected void CheckTRStatus()
		{
			// Repeats the status query after each forced Z report. It stops when the query fails
			// or when NonWorkingPeriod no longer asks for a Z report.
			while (true)
			{	// siamo al primo avvio : richiediamo lo status
				bool dailyOpen;
				int numberOfSentFiles;     //Number of sent files
				int numberOfOldFiles;      //Number of old files
				int numberOfRejectedFiles; //Number of rejected files

				if (!GetTRStatus(out dailyOpen, out numberOfSentFiles, out numberOfOldFiles, out numberOfRejectedFiles))
				{
					break;
				}
				if (FiscalDevice.MyInstance.MainStatus == MainStatus.NotInService)
				{
					Owner.MsgError(Trl.T("Lo stato del dispositivo ('{0}; {1}') non è corretto: \nRIAVVIARE LA CASSA e contattare il supporto tecnico", Trl.TrlEnum(FiscalDevice.MyInstance.MainStatus), Trl.TrlEnum(FiscalDevice.MyInstance.SubStatus)));
					Trace.Trc("Not in service (MF)");
				}
				Utils.Log("Number of sent files: " + numberOfSentFiles + "\r\nNumber of rejected files: " + numberOfRejectedFiles + "\r\nNumber of old files: " + numberOfOldFiles);
				//Effettuiamo lo Z Report Obbligatorio
				if (FiscalDevice.MyInstance.NonWorkingPeriod == NonWorkingPeriod.PerformZReport)
				{
					// The endOfDayClosing flag keeps a second closing from starting while one is
					// already in progress.
					if (!endOfDayClosing)
					{
						EndOfDayClosing();
					}
					else
					{
						Trace.Trc("NWP ma chsura in corso");
					}
				}
				else
					break;
			}
		}
		/// <summary>
		/// Reads the status of the telematic recorder.
		/// </summary>
		/// <param name="dailyOpen"></param>
		/// <param name="numberOfSentFiles"></param>
		/// <param name="numberOfOldFiles"></param>
		/// <param name="numberOfRejectedFiles"></param>
		/// <returns></returns>
		public bool GetTRStatus(out bool dailyOpen, out int numberOfSentFiles, out int numberOfOldFiles, out int numberOfRejectedFiles)
		{
			return GetTRStatus(base.MyConnection, base.PrinterOperatorCode, out dailyOpen, out numberOfSentFiles, out numberOfOldFiles, out numberOfRejectedFiles);
		}
		/// <summary>
		/// Defaults are written first, so a failed or skipped query leaves known values: type "M",
		/// InService, RTProgrammed, NotAvailable and zero counters. With a null connection it
		/// returns true and keeps these defaults.
		/// </summary>
		public static bool GetTRStatus(
			BaseDeviceConnection MyConnection, string printerOperatorCode,
			out bool dailyOpen, out int numberOfSentFiles, out int numberOfOldFiles, out int numberOfRejectedFiles
			)
		{
			bool retvalue = true;
			FiscalDevice.MyInstance.TRType = "M";
			FiscalDevice.MyInstance.MainStatus = MainStatus.InService;
			FiscalDevice.MyInstance.SubStatus = SubStatus.RTProgrammed;
			dailyOpen = false;
			FiscalDevice.MyInstance.NonWorkingPeriod = NonWorkingPeriod.NotAvailable;
			numberOfSentFiles = 0;
			numberOfOldFiles = 0;
			numberOfRejectedFiles = 0;

			if (MyConnection != null)
			{
				string cmd = cmdTRStatus + printerOperatorCode;
				// If the first reply is empty or does not begin with the command code, the frame
				// is sent once more and only that second reply is used.
				retvalue = MyConnection.SendFrame(cmd, out string answer, MyTimeOut, Trl.T("Querying special status")) && !string.IsNullOrEmpty(answer);
				if (string.IsNullOrEmpty(answer) || !answer.StartsWith(cmdTRStatus))
				{
					retvalue = false;
					retvalue = MyConnection.SendFrame(cmd, out answer, MyTimeOut, Trl.T("Querying special status")) && !string.IsNullOrEmpty(answer);
				}
				// The reply must be longer than 42 characters because the training flag is read at
				// index 42; a shorter reply leaves the defaults in place.
				retvalue = retvalue && answer.StartsWith(cmdTRStatus) && answer.Length > 42;
				if (retvalue)
				{
					// Fixed-width layout: type at 6, two-digit main status at 7, two-digit sub
					// status at 9, day-open digit at 11, non-working-period digit at 12, three
					// four-digit counters at 13, 17 and 21, and two six-character dates at 25 and
					// 31. Characters 37–41 are not read.
					FiscalDevice.MyInstance.TRType = answer.Substring(6, 1);
					FiscalDevice.MyInstance.MainStatus = (MainStatus)int.Parse(answer.Substring(7, 2));
					Trace.Trc("Status: {0} ", FiscalDevice.MyInstance.MainStatus);
					FiscalDevice.MyInstance.SubStatus = (SubStatus)int.Parse(answer.Substring(9, 2));
					Trace.Trc("subStatus: {0} ", FiscalDevice.MyInstance.SubStatus);
					// Any non-zero digit counts as an open day.
					dailyOpen = int.Parse(answer.Substring(11, 1)) > 0;
					FiscalDevice.MyInstance.NonWorkingPeriod = (NonWorkingPeriod)int.Parse(answer.Substring(12, 1));
					numberOfSentFiles = int.Parse(answer.Substring(13, 4));
					numberOfOldFiles = int.Parse(answer.Substring(17, 4));
					numberOfRejectedFiles = int.Parse(answer.Substring(21, 4));
					string expCertifiedDevice = answer.Substring(25, 6);//AAMMGG
					string expCentralCA = answer.Substring(31, 6);//AAMMGG
					int trainingMode = int.Parse(answer.Substring(42, 1));
					Trace.Trc("*****************************************************");

					// These three switches only build trace text; an unlisted code leaves its text
					// empty.
					string tRType = string.Empty;
					switch (FiscalDevice.MyInstance.TRType)
					{
						case TRTypeInternal:
							tRType = "Internal (fixed premises)";
							break;
						case TRTypeExternal:
							tRType = "External (market, street, door-to-door and seasonal traders)";
							break;
						case TRTypePalmtop:
							tRType = "Palmtop";
							break;
						case TRTypeMFConverted:
							tRType = "MF type non telematics fiscal printer converted to RT";
							break;
						case TRTypeTRServer:
							tRType = "RT server";
							break;
					}
					string subStatus = string.Empty;
					switch (FiscalDevice.MyInstance.SubStatus)
					{
						case SubStatus.NotAvailable:
							subStatus = "";
							break;
						case SubStatus.NoCertificates:
							subStatus = "Certificates missing";
							break;
						case SubStatus.IncompleteCertificates1:
							subStatus = "Incomplete certificates";
							break;
						case SubStatus.IncompleteCertificates2:
							subStatus = "Incomplete certificates";
							break;
						case SubStatus.CensusToTake:
							subStatus = "To Register (Da Censire). Awaiting Tax Authority registration";
							break;
						case SubStatus.CensusTaken:
							subStatus = "Registered (Censito)";
							break;
						case SubStatus.Activated:
							subStatus = "Activated (Attivato)";
							break;
						case SubStatus.RTProgrammed:
							// The RTProgrammed wording depends on the main status that was parsed
							// just above.
							if (FiscalDevice.MyInstance.MainStatus == MainStatus.NotInService) /* Pre Service */
							{
								subStatus = "Switch date set (Programmato RT). Pre Servizio";
							}
							else if (FiscalDevice.MyInstance.MainStatus == MainStatus.InService)
							{
								subStatus = "Switch date set (Programmato RT). In Servizio";
							}
							else
							{
								subStatus = "Switch date set (Programmato RT). NA";
							}
							break;
					}
					string nwp = string.Empty;
					switch (FiscalDevice.MyInstance.NonWorkingPeriod)
					{
						case NonWorkingPeriod.NotAvailable:
							nwp = "";
							break;
						case NonWorkingPeriod.Disabled:
							nwp = "False";
							break;
						case NonWorkingPeriod.PerformZReport:
							nwp = "Z report must be performed";
							break;
					}

					Trace.Trc("Tipo Dispositivo RT: {0}", tRType);
					Trace.Trc("Serial: {0}", FiscalDevice.MyInstance.SerialNumber);

					Trace.Trc("Stato RT:{0} ", FiscalDevice.MyInstance.MainStatus);
					Trace.Trc("Stato Sub: {0}", subStatus);
					Trace.Trc("Day Opened: {0}", dailyOpen ? "true" : "false");
					Trace.Trc("Periodo inattivo: {0}", nwp);
					Trace.Trc("Numero Files da inviare: {0}", numberOfSentFiles);
					Trace.Trc("Numero File > XX Giorni: {0}", numberOfOldFiles);
					Trace.Trc("Numero File Rifiutati: {0}", numberOfRejectedFiles);
					Trace.Trc("Scadenza Cert. Dispositivo: {0}", expCertifiedDevice);
					Trace.Trc("Scadenza Cert. CA AE: {0}", expCentralCA);
					Trace.Trc("Modalita' Training: {0}", SafeConvert.ToBoolean(trainingMode) ? "Training mode enabled" : "false");
					Trace.Trc("*****************************************************");


					// A valid reply that reports NotInService still makes the method return false
					// after warning the operator, which ends the CheckTRStatus loop.
					if (FiscalDevice.MyInstance.MainStatus == MainStatus.NotInService) /* Pre Service */
					{
						FiscalDevice.MyInstance.InternalOwner.MsgError(Trl.T("Lo stato del dispositivo ('{0}; {1}') non è corretto: \nRIAVVIARE LA CASSA e contattare il supporto tecnico", Trl.TrlEnum(FiscalDevice.MyInstance.MainStatus), Trl.TrlEnum(FiscalDevice.MyInstance.SubStatus)));
						Trace.Trc("Not in service (MF)");
						return false;
					}
				}
			}
			return retvalue;
		}
		/// <summary>
		/// Sends the same status frame as GetTRStatus, with the same single resend, and hands back
		/// only the raw reply. The reply stays empty when the connection is null.
		/// </summary>
		public static void GetTRInfo(BaseDeviceConnection MyConnection, out string answer)
		{
			bool myresult = false;
			answer = string.Empty;
			string printerOperatorCode = FiscalDevice.MyInstance.PrinterOperatorCode;
			if (MyConnection != null)
			{
				string cmd = cmdTRStatus + printerOperatorCode;
				myresult = MyConnection.SendFrame(cmd, out answer, MyTimeOut, Trl.T("Querying special status")) && !string.IsNullOrEmpty(answer);
				if (string.IsNullOrEmpty(answer) || !answer.StartsWith(cmdTRStatus))
				{
					myresult = false;
					myresult = MyConnection.SendFrame(cmd, out answer, MyTimeOut, Trl.T("Querying special status")) && !string.IsNullOrEmpty(answer);
				}
			}
		}

		/// <summary>
		/// Frame layout: code, operator code, eight zeros, closing number as four digits (negatives
		/// are clamped to 0), today's date as ddMMyy, then "00". For example, NClosing = -3 gives
		/// "0000" in the closing field.
		/// </summary>
		public static void GetLotteryInfo(BaseDeviceConnection MyConnection, int NClosing, out string answer)
		{
			bool myresult = false;
			answer = string.Empty;
			string printerOperatorCode = FiscalDevice.MyInstance.PrinterOperatorCode;
			if (MyConnection != null)
			{
				string cmd = cmdLotteryStatus + printerOperatorCode + "00000000" + string.Format("{0:0000}", Math.Max(NClosing, 0)) + string.Format("{0:ddMMyy}", DateTime.Now) + "00";
				myresult = MyConnection.SendFrame(cmd, out answer, MyTimeOut, "Querying lottery status") && !string.IsNullOrEmpty(answer);
				if (string.IsNullOrEmpty(answer) || (answer.Substring(0, 4) != cmdLotteryStatus))
				{
					myresult = false;
					myresult = MyConnection.SendFrame(cmd, out answer, MyTimeOut, "Querying lottery status") && !string.IsNullOrEmpty(answer);
				}
			}
		}

		/// <summary>
		/// Sends a fixed frame with a 10000 timeout instead of MyTimeOut, and compares only the
		/// first four characters of the reply with the first four of the command.
		/// </summary>
		public static void GetRTAuthInfo(BaseDeviceConnection MyConnection, out string answer)
		{
			bool myresult = false;
			answer = string.Empty;
			if (MyConnection != null)
			{
				string cmd = cmdRTAuthInfo;
				myresult = MyConnection.SendFrame(cmd, out answer, 10000, Trl.T("Query Firmware Status")) && !string.IsNullOrEmpty(answer);
				if (string.IsNullOrEmpty(answer) || (answer.Substring(0, 4) != cmdRTAuthInfo.Substring(0, 4)))
				{
					myresult = false;
					myresult = MyConnection.SendFrame(cmd, out answer, 10000, Trl.T("Query Firmware Status")) && !string.IsNullOrEmpty(answer);
				}
			}
		}

		/// <summary>
		/// Same frame layout as GetLotteryInfo but with the e-receipt code and a 10000 timeout; the
		/// raw reply is returned in answer.
		/// </summary>
		public static void GetRTEReceiptInfo(BaseDeviceConnection MyConnection, int NClosing, out string answer)
		{
			bool myresult = false;
			answer = string.Empty;
			if (MyConnection != null)
			{
				string printerOperatorCode = FiscalDevice.MyInstance.PrinterOperatorCode;
				string cmd = cmdRTEReceiptInfo + printerOperatorCode + "00000000" + string.Format("{0:0000}", Math.Max(NClosing, 0)) + string.Format("{0:ddMMyy}", DateTime.Now) + "00";
				myresult = MyConnection.SendFrame(cmd, out answer, 10000, Trl.T("Query E-Receipt Status")) && !string.IsNullOrEmpty(answer);
				if (string.IsNullOrEmpty(answer) || (answer.Substring(0, 4) != cmdRTEReceiptInfo))
				{
					myresult = false;
					myresult = MyConnection.SendFrame(cmd, out answer, 10000, Trl.T("Query E-Receipt Status")) && !string.IsNullOrEmpty(answer);
				}
				
			}
		}

		/// <summary>
		/// Success needs a non-empty reply that begins with the code plus the operator code, which
		/// is the sent frame without its "00000" suffix.
		/// </summary>
		public bool OpenDirectInvoice()
		{
			string cmdResponse = cmdOpenDirectInvoice + PrinterOperatorCode;
			string cmdExecute = cmdResponse + "00000";
			string answer;
			return this.MyConnection.SendFrame(cmdExecute, out answer, MyTimeOut, Trl.T("Open direct invoice")) && !string.IsNullOrEmpty(answer) && answer.IndexOf(cmdResponse) == 0;
		}

		/// <summary>
		/// Prints the REFUND text as an additional-description row in normal font; SendVoidCommand
		/// differs only in producing the VOID text.
		/// </summary>
		public bool SendReturnCommand(int numFiscalClosing, int numFiscalDocument, DateTime documentDateTime)
		{
			return (SendTextCommand(FormatReturnVoidText(true, numFiscalClosing, numFiscalDocument, documentDateTime), "Switching to 'Return' mode", FiscalDevice.RowTypes.AdditionalDescription, FiscalDevice.EpsonFontAttributes.Normal, 1));
		}

		public bool SendVoidCommand(int numFiscalClosing, int numFiscalDocument, DateTime documentDateTime)
		{
			return (SendTextCommand(FormatReturnVoidText(false, numFiscalClosing, numFiscalDocument, documentDateTime), "Switching to 'Return' mode", FiscalDevice.RowTypes.AdditionalDescription, FiscalDevice.EpsonFontAttributes.Normal, 1));
		}

        /// <summary>
        /// Numbers are padded to four digits and the date is written as ddMMyyyy. The serial comes
        /// from the static deleteSerialNumber, so it must be set before this call.
        /// </summary>
        protected string FormatReturnVoidText(bool isReturn, int numFiscalClosing, int numFiscalDocument, DateTime documentDateTime)
        {
            // REFUND 0008 0008 24102018 <serial>
            return string.Format(isReturn ? cmdSpecialTextReturnGoods : cmdSpecialTextVoid,
			  Utils.FormatInteger(numFiscalClosing, 4),
			  Utils.FormatInteger(numFiscalDocument, 4),
			  documentDateTime.ToString("ddMMyyyy"),
			  deleteSerialNumber
			  );
		}
		/// <summary>
		/// isReturn is not read. ProcessVoidCode calls this with 9999, 9999 and the current date
		/// when no original document is known.
		/// </summary>
		protected string FormatRefundText(bool isReturn, int numFiscalClosing, int numFiscalDocument, DateTime documentDateTime)
		{   // Ritorna: "REFUND NNNN NNNN DDMMYYYY 99999999999"
			// nel caso di rimborso senza individuazione del documento fiscale
			return string.Format(cmdSpecialTextReturnGoods,
				Utils.FormatInteger(numFiscalClosing, 4),
				Utils.FormatInteger(numFiscalDocument, 4),
				documentDateTime.ToString("ddMMyyyy"),
				"99999999999"
				);
		}
		/// <summary>
		/// The caller supplies the date already formatted and the serial, both taken from the
		/// RT_VOID_CODE custom field in ProcessVoidCode.
		/// </summary>
		protected string FormatRefundTextNew(bool isReturn, int numFiscalClosing, int numFiscalDocument, string Serial, string documentDateTime)
		{
			return string.Format(cmdSpecialTextReturnGoods,
				Utils.FormatInteger(numFiscalClosing, 4),
				Utils.FormatInteger(numFiscalDocument, 4),
				documentDateTime,
				Serial
				);
		
		}


		/// <summary>
		/// Three outcomes. A negative-total transaction with FlagArticleNegative always sends a
		/// refund text. A null voidCode otherwise returns true without sending anything. A non-null
		/// code returns false unless it parses, its delete mode is supported, both reference
		/// numbers are positive and the command succeeds.
		/// </summary>
		protected override bool ProcessVoidCode(string voidCode)
		{
			int iFiscalClosingNum = default(int);
			int iFiscalBillNum = default(int);
			DeleteTypes deleteType = default(DeleteTypes);
			DateTime originalDateTime = default(DateTime);
			bool retRefund = (voidCode == null);
			bool isNegativeArticleRefund = BL.CurrentTransaction.Total < decimal.Zero && FiscalDevice.FlagArticleNegative;
			if (isNegativeArticleRefund)
			{
				// A non-empty RT_VOID_CODE field holds four '#'-separated parts. For example
				// "0008#0012#SER#24102018" becomes "REFUND 0008 0012 24102018 SER".
				bool isAnEJPosJustClosed = !string.IsNullOrEmpty(SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_VOID_CODE")));
				if (isAnEJPosJustClosed)
				{
					// Formato: num-closing#num-doc#serial-number#date
					string[] voidCodeParts = SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_VOID_CODE")).Split('#');
					retRefund = SendTextCommand(FormatRefundTextNew(true, SafeConvert.ToInt32(voidCodeParts[0]), SafeConvert.ToInt32(voidCodeParts[1]), voidCodeParts[2], voidCodeParts[3]), "Switching to 'Return' mode", FiscalDevice.RowTypes.AdditionalDescription, FiscalDevice.EpsonFontAttributes.Normal, 1);

				}
				else
				{
					retRefund = SendTextCommand(FormatRefundText(true, 9999, 9999, DateTime.Now), "Switching to 'Return' mode", FiscalDevice.RowTypes.AdditionalDescription, FiscalDevice.EpsonFontAttributes.Normal, 1);
				}
			}
			else
			{
				// The code counts as valid only when it is non-null and
				// ParseFiscalReturnComponents returns non-null; that call fills the closing
				// number, bill number, delete type and original date.
				bool voidCodeIsValid = !retRefund && Transaction.ParseFiscalReturnComponents(voidCode, ref iFiscalClosingNum, ref iFiscalBillNum, ref deleteType, ref originalDateTime) != null;
				if (voidCodeIsValid)
				{
					// When the previous delete type was AllItemsInCurrentBill and the parsed
					// references are both zero, the current transaction's own closing and bill
					// numbers are used in their place.
					if (CurrentDeleteType == DeleteTypes.AllItemsInCurrentBill && iFiscalClosingNum == 0 && iFiscalBillNum == 0)
					{// in caso di AllItemsInCurrentBill si usano i riferimenti del documento corrente
						deleteType = DeleteTypes.AllItemsInCurrentBill;
						iFiscalClosingNum = BL.CurrentTransaction.AdditionalTransaction.FiscalClosingNum;
						iFiscalBillNum = BL.CurrentTransaction.AdditionalTransaction.FiscalBillNum;
					}
					// Stored before the delete mode is checked, so the print overrides see it for
					// the rest of this receipt even if no command is sent.
					CurrentDeleteType = deleteType;
					DeleteOperationsFiscalManagement deleteOperationManagement = new DeleteOperationsFiscalManagement(deleteType, "");
					// ManagesDeleteMode rejects AllTransactionExcludeds and TransactionRestored.
					// For those, no command is sent and the result stays false.
					bool managedDeleteMode = ManagesDeleteMode(deleteOperationManagement);
					if (managedDeleteMode)
					{
						switch (deleteType)
						{
							case DeleteTypes.ArticleRemoved:
							case DeleteTypes.ArticleQuantityRemoved:
							case DeleteTypes.ArticleQuantityDecrement:
							case DeleteTypes.DiscountSupplementRemoved:
							case DeleteTypes.TransactionExceedingPaidAmount:
							case DeleteTypes.StornoTransaction:
							case DeleteTypes.StornoPartialTransaction:
							case DeleteTypes.DeleteTransaction:
								// A zero or negative closing or bill number sends nothing and
								// leaves the result false.
								if (iFiscalClosingNum > 0 && iFiscalBillNum > 0)
								{
									retRefund = SendVoidCommand(iFiscalClosingNum, iFiscalBillNum, originalDateTime);
									if (FiscalDevice.VoidAbleotherEJ)
									{
										if (!string.IsNullOrEmpty(deleteLotteryCodeOtherDGFE))
										{
											SendLotteryCodeCommand(deleteLotteryCodeOtherDGFE, string.Format("Send Lottery Code {0}", deleteLotteryCodeOtherDGFE));
										}
									}
								}
								break;
							// AllTransactionExcludeds is listed here, but ManagesDeleteMode
							// rejects it before the switch is reached.
							case DeleteTypes.AllTransactionExcludeds:
							case DeleteTypes.AllItemsInCurrentBill:
							case DeleteTypes.RefundOrUnreversableZTransaction:
								if (iFiscalClosingNum > 0 && iFiscalBillNum > 0)
								{
									retRefund = SendReturnCommand(iFiscalClosingNum, iFiscalBillNum, originalDateTime);
									if (FiscalDevice.VoidAbleotherEJ && !string.IsNullOrEmpty(deleteLotteryCodeOtherDGFE))
									{
										SendLotteryCodeCommand(deleteLotteryCodeOtherDGFE, string.Format("Send Lottery Code {0}", deleteLotteryCodeOtherDGFE));
									}
								}
								break;
							case DeleteTypes.AllItemsInCurrentTransaction:
							default:
								Utils.Assert(false, "This mode should be flagged as 'not supported' by ManagesDeleteMode()" + deleteType);
								break;
						}
					}
				}
			}
			return retRefund;
		}

		protected bool ShouldSkipFiscalDeviceCommands
		{
			get
			{
				// Only the five item-level delete types cause skipping, and only when
				// VoidAbleotherEJ is false. Whole-transaction delete types still print normally.
				if (CurrentDeleteType != null)
				{
					switch (CurrentDeleteType.Value)
					{
						case DeleteTypes.ArticleRemoved:
						case DeleteTypes.ArticleQuantityRemoved:
						case DeleteTypes.ArticleQuantityDecrement:
						case DeleteTypes.DiscountSupplementRemoved:
						case DeleteTypes.TransactionExceedingPaidAmount:
							return !FiscalDevice.VoidAbleotherEJ;
					}
				}
				return false;
			}
		}
		#region Print operations
		protected override void OpenFiscalBill(XmlNode node, string voidCode, int transNum, int logoIndex)
		{
			// The base opens the receipt first; then the departimentizer is told that a new
			// receipt has started.
			base.OpenFiscalBill(node, voidCode, transNum, logoIndex);
			_myDiscountsDepartimentizer.OpenFiscalBill();
		}

		protected override void PrintArticle(XmlNode node, string description, string quantityDescription, decimal quantity, decimal weight, decimal unitAmount, decimal totalPrice, decimal discountAmount, decimal? taxableAmount, decimal vatPercent)
		{
			// CheckVatDep decides whether departments come from VatConverter.vatsRTIDDep or always
			// fall back to 99.
			bool deptNeg = CheckVatDep();
			int vat_dep = 0;
			decimal supplementDiscountAmount = 0;
			string isDiscount = this.GetStringNodeValue(node, "entered");
			int paymentDifference = 0;
			int legacyDiscountApplied = 0;
			string description_tr = Trl.T("VAT collection");
			XmlNode myNode = null;

			// The VAT and discount preparation below runs only for a telematic recorder and only
			// when device commands are not being skipped.
			if (isTR && !ShouldSkipFiscalDeviceCommands)
			{
				// On the translated "VAT collection" line, any prepayment that meets the listed
				// conditions (Italy, ShowOnCopyOfReceipt mode, not a POS prepaid sale) forces the
				// VAT percent to 0.
				if (Trl.T(description) == description_tr)
				{
					List<TransPrepayment> prepayments = BL.CurrentTransaction.GetTransactionItems<TransPrepayment>();
					foreach (TransPrepayment prepayment in prepayments)
					{
						TransCustomer __transCustomer = prepayment.OwnerTransaction.Customer;

						if (prepayment != null && __transCustomer != null &&
							BL.DB.SystemParameters.Country == (int)SettingsProviders.SupportedCountry.IT &&
							__transCustomer.Data.CurrentPrepayMode == PrepayMode.ShowOnCopyOfReceipt &&
							prepayment.Type != DbPayment.PaymentType.PosPrepaidSale)
						{
							vatPercent = 0;
						}
					}
				}
				// A payment-difference entry is printed as a discount. paymentDifference = 1 then
				// makes the second stage skip printing it as an article.
				if (!string.IsNullOrEmpty(isDiscount) && isDiscount == "paymentdifference")
				{
					DoPrintDiscountSupplement(node, description, totalPrice, false);
					paymentDifference = 1;
				}
				else
				{
					// An empty or "NULL" description on a voucher-difference entry is replaced
					// with "VOUCHER".
					if (!string.IsNullOrEmpty(isDiscount) && isDiscount == "voucherdifference" &&
						(description == "NULL" || string.IsNullOrEmpty(description))
						)
						description = "VOUCHER";
					// With a zero VAT percent, rt-vat-id values 5–9 map to departments 10–14, so
					// "7" gives 12. Any other id, or a non-zero percent, uses the VatConverter
					// lookup when CheckVatDep is true and 99 otherwise.
					myNode = node.SelectSingleNode("rt-vat-id");
					if (myNode != null)
					{
						_vatId = myNode.InnerText;
						if (vatPercent == 0)
						{
							switch (_vatId)
							{
								case "5":
									vat_dep = 10;
									break;
								case "6":
									vat_dep = 11;
									break;
								case "7":
									vat_dep = 12;
									break;
								case "8":
									vat_dep = 13;
									break;
								case "9":
									vat_dep = 14;
									break;
								default:
									{   // altri reparti non dichiarati
										vat_dep = deptNeg ? (VatConverter.vatsRTIDDep.ContainsKey(SafeConvert.ToInt32(_vatId)) ? VatConverter.vatsRTIDDep[SafeConvert.ToInt32(_vatId)] : vatDepRT) : vatDepRT;// 99
									}
									break;
							}
						}
						else
							vat_dep = deptNeg ? (VatConverter.vatsRTIDDep.ContainsKey(SafeConvert.ToInt32(_vatId)) ? VatConverter.vatsRTIDDep[SafeConvert.ToInt32(_vatId)] : vatDepRT) : vatDepRT;// 99
					}
					else if (node.SelectSingleNode("vat-code") != null)
					{
						// Without rt-vat-id, the VAT code is looked up in the database. The loop
						// does not break, so the last matching DbVat wins. If there is no match or
						// no rt_vat_id field, _vatId stays empty.
						DbVat __vat = null;
						_vatId = string.Empty;

						foreach (DbVat __item in BL.DB.Vats)
						{
							if (__item.Code == node.SelectSingleNode("vat-code").InnerText) __vat = __item;
						}
						if (__vat != null)
						{
							NonStandardField __nsfRt_tin = __vat.GetOtherFieldByname("rt_vat_id");

							if (__nsfRt_tin != null)
							{
								_vatId = __nsfRt_tin.Value.ToString();
							}
						}
						vat_dep = deptNeg ? (VatConverter.vatsRTIDDep.ContainsKey(SafeConvert.ToInt32(_vatId)) ? VatConverter.vatsRTIDDep[SafeConvert.ToInt32(_vatId)] : vatDepRT) : vatDepRT;// 99
					}
					// rt-vat-percent overrides the VAT percent and sets the taxable amount to 0.
					// String2Decimal accepts a comma as the decimal separator.
					myNode = node.SelectSingleNode("rt-vat-percent");
					if (myNode != null)
					{
						String2Decimal(myNode.InnerText, out vatPercent);
						taxableAmount = 0m;
					}
					// The promotion-discount value is added to the discount passed to
					// DoPrintArticle and to the fallback discount accounting below.
					myNode = node.SelectSingleNode("promotion-discount");
					if (myNode != null)
					{
						String2Decimal(myNode.InnerText, out supplementDiscountAmount);
						Trace.Trc("Promotion: {0} -> {1}", myNode.InnerText, supplementDiscountAmount);
					}
				}
			}
			int correctForLegacyDiscountApplied = 0;
			bool legacyDiscountApplicable = false;
			int correctForLegacyDiscountApplicable = 0;
			// Second stage: price adjustments and the actual printing, unless commands are skipped
			// or the line was already printed as a payment difference.
			if (!ShouldSkipFiscalDeviceCommands && paymentDifference == 0)
			{
				if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) &&
				((FiscalDevice.MyInstance.TRType == TRTypeMFConverted && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04M)
				||
				(FiscalDevice.MyInstance.TRType == TRTypeInternal && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.04M)
				)
				)
				{
					List<TransPayment> paymentList = BL.CurrentTransaction.GetTransactionItems<TransPayment>();
					// Counts every payment. A payment mapped to RT type 3 in rtPaymentType marks
					// the legacy subsidy case; payments with no mapping are ignored.
					correctForLegacyDiscountApplicable = paymentList.Count();
					int paymentRtType = 0;
					foreach (TransPayment payment in paymentList)
					{
						if (FiscalDevice.rtPaymentType != null)
						{
							if (!FiscalDevice.rtPaymentType.ContainsKey(payment.Data.ID))
							{
								continue;
							}
							paymentRtType = FiscalDevice.rtPaymentType[payment.Data.ID];
							if (paymentRtType == 3)
							{
								legacyDiscountApplicable = true;
							}
						}
					}
					if (BL.CurrentTransaction.Subsidy != null)
					{
						// The subsidy adjustment applies only when there is a subsidy, a type-3
						// payment and more than one payment.
						if (legacyDiscountApplicable && correctForLegacyDiscountApplicable > 1)
						{
							// buono pasto con due pagamenti
							ArrayList ar = BL.CurrentTransaction.GetItems(typeof(TransArticle));
							ArrayList arFiltered = new ArrayList();
							foreach (TransArticle item in ar)
							{
								if (!item.Deleted && !item.Excluded)
								{
									arFiltered.Add(item);
								}
							}
							ar = arFiltered;
							int subsidizedArticles = 0;
							foreach (TransArticle transItemArt in ar)
							{
								if (!transItemArt.Deleted && !transItemArt.Excluded)
								{
									if (transItemArt.Subsidized || (transItemArt.OwnerMenu != null && transItemArt.OwnerMenu.Subsidized))
									{
										subsidizedArticles++;
									}
								}
							}
							foreach (TransArticle transItemArt in ar)
							{
								if (!transItemArt.Deleted && !transItemArt.Excluded)
								{
									// The XML line is matched to its transaction article by
									// comparing the hash-code node with the article's GetHashCode
									// as a string.
									string trasactionItemHashCode = SafeConvert.ToString(transItemArt.GetHashCode());
									string nodeHashCode = this.GetStringNodeValue(node, "hash-code");
									// and check subsidy was applied
									if (trasactionItemHashCode == nodeHashCode)
									{
										if ((transItemArt.Subsidized && transItemArt.SubsidizedAmount != 0) || (transItemArt.OwnerMenu != null && transItemArt.OwnerMenu.Subsidized && transItemArt.OwnerMenu.SubsidizedAmount != 0))
										{
											// When the subsidy is smaller than the discounted
											// amount, the printed price becomes the remainder. For
											// example, discounted 10.00 and subsidy 7.00 give
											// 3.00. Setting correctForLegacyDiscountApplied stops
											// the discount accounting later on.
											if (transItemArt.SubsidizedAmount < transItemArt.DiscountedAmount)
											{
												correctForLegacyDiscountApplied = 1;
												if (transItemArt.OwnerMenu != null && transItemArt.OwnerMenu.Subsidized && transItemArt.OwnerMenu.SubsidizedAmount != 0 && transItemArt.DiscountedAmount - transItemArt.SubsidizedAmount < transItemArt.SubsidizedAmount && correctForLegacyDiscountApplicable == 1)
												{
													totalPrice = transItemArt.SubsidizedAmount;
												}
												else
												{
													totalPrice = transItemArt.DiscountedAmount - transItemArt.SubsidizedAmount;
												}
											}
											else if (transItemArt.SubsidizedAmount == transItemArt.DiscountedAmount)
											{
												// solo se resta un solo articolo non omaggiato viene applicato il buono pasto
												if (ar.Count != subsidizedArticles)
													return;
												if (paymentList.Count > 1)
													return;
											}
											// For quantities above 1 the quantity text is rebuilt
											// with the unit price rounded to two places: quantity
											// 3 at 10.00 shows "3 <description> X 3.33 EUR".
											if (quantity > 1)
											{
												quantityDescription = string.Format("{0} {1} X {2} EUR", quantity, description, Math.Round(totalPrice / quantity, 2));
											}
										}
										break;
									}
								}
							}
						}
					}

				}
				string arTypeCausalRTX = "";
				if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) &&
				((FiscalDevice.MyInstance.TRType == TRTypeMFConverted && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04M)
				||
				(FiscalDevice.MyInstance.TRType == TRTypeInternal && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.04M)
				)
				)
				{
					// For an OFFER line, the translated prefix is stripped and the price becomes
					// offered-amount, or taxable-amount when that is zero. The unit amount is 0
					// for weighed items and total divided by quantity otherwise.
					myNode = node.SelectSingleNode("article-causal-type");
					if (myNode != null)
					{
						arTypeCausalRTX = myNode.InnerText.ToUpper();
						if (!string.IsNullOrEmpty(arTypeCausalRTX) && arTypeCausalRTX == "OFFER")
						{
							string offeredPrefix = Trl.T("(OFFERED)   ");
							int offeredPrefixPosition = description.IndexOf(offeredPrefix);
							if (offeredPrefixPosition >= 0)
							{
								description = description.Substring(offeredPrefixPosition + offeredPrefix.Length);
								totalPrice = GetDecimalNodeValue(node, "offered-amount");
								if (totalPrice == 0)
								{
									totalPrice = GetDecimalNodeValue(node, "taxable-amount");
								}
								if (weight > 0)
								{
									unitAmount = 0;
								}
								else
								{
									unitAmount = totalPrice / GetDecimalNodeValue(node, "quantity");
								}
							}
						}
					}
				}

				// Menu header lines are printed as plain text, except in the subsidised
				// multi-payment case where they are left out. Zero-priced lines are also printed
				// as plain text.
				myNode = node.SelectSingleNode("menu-type");
				if (myNode != null)
				{
					if (!(BL.CurrentTransaction.Subsidy != null && legacyDiscountApplicable && correctForLegacyDiscountApplicable > 1))
					{
						PrintText(description);
					}
				}
				else if (totalPrice == 0)
				{   // Case print just description when totalPrice = 0 (notes linked to *M* products)
					PrintText(description);
				}
				else
				{
					DoPrintArticle(node,
					  description,
					  quantityDescription,
					  quantity,
					  weight,
					  unitAmount,
					  totalPrice,
					  discountAmount + supplementDiscountAmount,
					  taxableAmount,
					  vatPercent);

					string discountDescription = string.Empty;
					// Discount accounting is skipped when the subsidy adjustment has already
					// rewritten the price.
					if (correctForLegacyDiscountApplied == 0)
					{
						myNode = node.SelectSingleNode("discounts");
						if (myNode != null)
						{
							// Every child of discounts is accounted separately; its
							// promotion-description, when present, replaces the discount
							// description.
							foreach (XmlNode discount in myNode.SelectNodes("*"))
							{
								legacyDiscountApplied = 1;
								discountDescription = GetStringNodeValue(discount, "discount-description");
								decimal discount_amount = GetDecimalNodeValue(discount, "amount");
								string promotion_description = this.GetStringNodeValue(discount, "promotion-description");
								if (!string.IsNullOrEmpty(promotion_description))
								{
									AccountDiscountByArticle(discount_amount, totalPrice, taxableAmount, vatPercent, vat_dep, promotion_description);
								}
								else
								{
									AccountDiscountByArticle(discount_amount, totalPrice, taxableAmount, vatPercent, vat_dep, discountDescription);
								}
							}
						}
						myNode = node.SelectSingleNode("promotions");
						if (myNode != null)
						{
							foreach (XmlNode promotion in myNode.SelectNodes("*"))
							{
								legacyDiscountApplied = 1;
								discountDescription = this.GetStringNodeValue(promotion, "promotion-description");
								decimal promotionDiscount = this.GetDecimalNodeValue(promotion, "amount");
								if (promotionDiscount != 0)
									AccountDiscountByArticle(promotionDiscount, totalPrice, taxableAmount, vatPercent, vat_dep, discountDescription);
							}
						}
						// With no discounts or promotions children, the flat discount plus the
						// promotion-discount is accounted once under the last description, which
						// is still empty.
						if (legacyDiscountApplied == 0 &&
						(supplementDiscountAmount != 0 || discountAmount != 0)
						) AccountDiscountByArticle(discountAmount + supplementDiscountAmount, totalPrice, taxableAmount, vatPercent, vat_dep, discountDescription);
						// When children were accounted, the flat amounts are also accounted, but
						// only if their matching container node is missing.
						if (legacyDiscountApplied == 1)
						{
							if (discountAmount != 0 && node.SelectSingleNode("discounts") == null) AccountDiscountByArticle(discountAmount, totalPrice, taxableAmount, vatPercent, vat_dep, "");
							if (supplementDiscountAmount != 0 && node.SelectSingleNode("promotions") == null) AccountDiscountByArticle(supplementDiscountAmount, totalPrice, taxableAmount, vatPercent, vat_dep, "");
						}
					}
					if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) &&
					((FiscalDevice.MyInstance.TRType == TRTypeMFConverted && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04M)
					||
					(FiscalDevice.MyInstance.TRType == TRTypeInternal && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.04M)
					)
					)
					{
						// An OFFER line with a non-zero price is followed by a cash adjustment of
						// the same amount, using RT id 1 and sales type 1. Its department is
						// recomputed from _vatId without the 5–9 mapping.
						if (!string.IsNullOrEmpty(arTypeCausalRTX) && arTypeCausalRTX == "OFFER")
						{
							if (totalPrice == 0)
							{
								return;
							}
							FiscalDevice.TmpPayment paymentsRTX = new FiscalDevice.TmpPayment("cash", "Contanti", totalPrice);

							string tempDesc = string.Format("Payment {0}: {1}", paymentsRTX.Type, paymentsRTX.Amount);

							int rtId = 1;
							int salesType = 1;

							vat_dep = deptNeg ? (VatConverter.vatsRTIDDep.ContainsKey(SafeConvert.ToInt32(_vatId)) ? VatConverter.vatsRTIDDep[SafeConvert.ToInt32(_vatId)] : vatDepRT) : vatDepRT;// 99

							SendPrintRecItemAdjustment(paymentsRTX, rtId, vat_dep, salesType, tempDesc);
						}
					}
				}
			}
			else
			{
				Utils.Trc("Article '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", description);
			}
		}
			
		/// <summary>
		/// Replaces commas with dots and allows only a leading sign and a decimal point, so "22,5"
		/// gives 22.5 and "1.000,5" fails. Callers here ignore the result, so unparseable text
		/// leaves 0.
		/// </summary>
		private bool String2Decimal(string text, out decimal value)
		{
			bool retVal = decimal.TryParse(text.Replace(",", "."),
			 NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
			 CultureInfo.InvariantCulture, out value);
			return retVal;
		}

		protected void AccountDiscountByArticle(ArticleInfo articleInfo)
		{
			AccountDiscountByArticle(articleInfo.Discount,
			   articleInfo.TotalPrice,
			   articleInfo.TaxableAmount,
			   articleInfo.VatPercent,
			   articleInfo.SubVatDepartment,
			   articleInfo.DiscountDescription
			   );
		}
		//SUPPLEMENT - DISCOUNTS PER ARTICLE
		protected void AccountDiscountByArticle(decimal supplementDiscountAmount, decimal totalPrice, decimal? totalTaxablePrice, decimal vatPercent, int vat_dep, string description_discount)
		{
			bool deptNeg = CheckVatDep();
			if (supplementDiscountAmount != 0)
			{
				int vat_dep_to_use = 0;
				if (vatPercent == 0 && vat_dep != 0)
					vat_dep_to_use = vat_dep;
				else
					vat_dep_to_use = deptNeg ? (VatConverter.vatsRTIDDep.ContainsKey(SafeConvert.ToInt32(_vatId)) ? VatConverter.vatsRTIDDep[SafeConvert.ToInt32(_vatId)] : vatDepRT) : vatDepRT;// 99
				// Porzione non tassabile
				DoPartialVatExemption(totalPrice, supplementDiscountAmount, totalTaxablePrice, out decimal newTotalTaxableAmount, out decimal totalTaxExclusion);
				// The exempt share is proportional to the discount's share of the price. A
				// discount of 2 on a price of 10 with an exclusion of 5 gives a share of 1, so 1
				// and then 1 are accounted under the same department and description.
				decimal exemptDiscountShare = ((totalPrice == 0) ? 0 : supplementDiscountAmount / totalPrice * totalTaxExclusion);
				_myDiscountsDepartimentizer.AccountArticleSupplementOrDiscountAmount(supplementDiscountAmount - exemptDiscountShare, vat_dep_to_use, description_discount);
				if (exemptDiscountShare != 0)
					_myDiscountsDepartimentizer.AccountArticleSupplementOrDiscountAmount(exemptDiscountShare, vat_dep_to_use, description_discount);
			}
		}
		protected void DoPrintArticle(XmlNode node, ArticleInfo articleInfo, decimal weight)
		{
			DoPrintArticle(node, articleInfo.Description, articleInfo.QuantityDescription, articleInfo.Quantity,
			   weight, articleInfo.UnitPrice, articleInfo.TotalPrice, articleInfo.Discount,
			   articleInfo.TaxableAmount, articleInfo.VatPercent);
		}
		/// <summary>
		/// Outside delete mode the line goes to the base article print; in delete mode it goes to
		/// the base returned-article print, bypassing this class's PrintReturnedArticle override.
		/// </summary>
		protected void DoPrintArticle(XmlNode node, string description, string quantityDescription, decimal quantity, decimal weight, decimal unitAmount, decimal totalPrice, decimal discountAmount, decimal? taxableAmount, decimal vatPercent)
		{
			if (CurrentDeleteType == null)
			{
				base.PrintArticle(node, description, quantityDescription, quantity, weight, unitAmount, totalPrice, discountAmount, taxableAmount, vatPercent);
			}
			else
			{
				base.PrintReturnedArticle(node, description, quantityDescription, quantity, weight, unitAmount, totalPrice, discountAmount, taxableAmount, vatPercent);
			}
		}

		protected override void PrintReturnedArticle(XmlNode node, string description, string quantityDescription, decimal quantity, decimal weight, decimal unitAmount, decimal absoluteTotalPrice, decimal discountAmount, decimal? absoluteTaxableAmount, decimal vatPercent)
		{
			if (!ShouldSkipFiscalDeviceCommands)
			{
				// A zero VAT percent is replaced from rt-vat-percent only when one of the two
				// receipt flags is set.
				if (vatPercent == 0 && (foundScontoAPagareBuoniMultiuso || foundNonRiscosso))
				{
					XmlNode vatPercentNode = node.SelectSingleNode("rt-vat-percent");
					if (vatPercentNode != null)
						String2Decimal(vatPercentNode.InnerText, out vatPercent);
				}
				
				string discountsDescription = string.Empty;
				// _vatId is cleared before the base call, so the discount departments below use
				// whatever mapping an empty id gives.
				_vatId = string.Empty;
				base.PrintReturnedArticle(node, description, quantityDescription, quantity,
				  weight, unitAmount, absoluteTotalPrice, discountAmount,
				  absoluteTaxableAmount, vatPercent);
				discountsDescription = string.Empty;
				int correctDiscount = 0;

				decimal discountAmount_1 = 0;
				// vat_dep stays 0, so AccountDiscountByArticle always works out the department
				// from _vatId here.
				int vat_dep = 0;

				XmlNode myNode = node.SelectSingleNode("discounts");
				if (myNode != null)
				{
					foreach (XmlNode discount in myNode.SelectNodes("*"))
					{
						correctDiscount = 1;
						discountsDescription = this.GetStringNodeValue(discount, "discount-description");
						decimal discount_amount = this.GetDecimalNodeValue(discount, "amount");
						string promotion_description = this.GetStringNodeValue(discount, "promotion-description");
						if (!string.IsNullOrEmpty(promotion_description))
							AccountDiscountByArticle(discount_amount, absoluteTotalPrice, absoluteTaxableAmount, vatPercent, vat_dep, promotion_description);
						else
						{
							// Plain discounts are accounted with their sign flipped and the
							// taxable amount zeroed; 0 times a null taxable amount stays null.
							AccountDiscountByArticle(-1 * discount_amount, absoluteTotalPrice, 0 * absoluteTaxableAmount, vatPercent, vat_dep, discountsDescription);
						}
					}
				}
				myNode = node.SelectSingleNode("promotions");
				if (myNode != null)
				{
					foreach (XmlNode promotion in myNode.SelectNodes("*"))
					{
						correctDiscount = 1;
						discountsDescription = GetStringNodeValue(promotion, "promotion-description");
						decimal promotionDiscount = GetDecimalNodeValue(promotion, "amount");
						if (promotionDiscount != 0)
						{
							AccountDiscountByArticle(promotionDiscount, absoluteTotalPrice, absoluteTaxableAmount, vatPercent, vat_dep, discountsDescription);
						}
					}
				}
				// These fallbacks follow the same rules as the article path in PrintArticle.
				if (correctDiscount == 0 &&
				(discountAmount_1 != 0 || discountAmount != 0)
				)
				AccountDiscountByArticle(discountAmount + discountAmount_1, absoluteTotalPrice, absoluteTaxableAmount, vatPercent, vat_dep, discountsDescription);
				if (correctDiscount == 1)
				{
					if (discountAmount != 0 && node.SelectSingleNode("discounts") == null)
						AccountDiscountByArticle(discountAmount, absoluteTotalPrice, absoluteTaxableAmount, vatPercent, vat_dep, "");
					if (discountAmount_1 != 0 && node.SelectSingleNode("promotions") == null)
						AccountDiscountByArticle(discountAmount_1, absoluteTotalPrice, absoluteTaxableAmount, vatPercent, vat_dep, "");
				}
			}
			else
			{
				Utils.Trc("Deleted article '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", quantityDescription);
			}
		}

		protected override void PrintDiscount(XmlNode node, string description, decimal totalPrice)
		{
			DoPrintDiscountSupplement(node, description, totalPrice, false);
		}

		protected override void PrintSupplement(XmlNode node, string description, decimal totalPrice)
		{
			DoPrintDiscountSupplement(node, description, totalPrice, true);
		}

		protected void DoPrintDiscountSupplement(XmlNode node, string description, decimal totalPrice, bool isSupplement)
		{
			// In delete mode discounts and supplements are swapped, so a discount on the original
			// becomes a supplement here.
			if (CurrentDeleteType != null) isSupplement = !isSupplement;
			if (!ShouldSkipFiscalDeviceCommands)
			{
				XmlNode myNode = node.SelectSingleNode("total-price");
				String hasPartialTotals = this.GetStringNodeValue(node, "entered");
				string serviceAmount = string.Empty;
				if (myNode != null)
					serviceAmount = GetStringNodeValue(myNode, "service-amount");
				//Riconoscere da XML se è uno sconto transazione pagamenti/arrotondamenti
				FiscalDevice.DiscountSupplementType discountType = MapTCPOSDiscountType(GetTCPOSDiscountType(node), isSupplement);

				// Discounts that are not applied at transaction level go straight to the base.
				// Transaction-level ones are either rounding or subsidy entries handled by the
				// rounding method, or they are spread by the departimentizer onto the last
				// article's department.
				if (!EpsonFiscalExtensions.IsTransactionApplied(discountType))
				{
					if (isSupplement)
						base.PrintSupplement(node, description, totalPrice);
					else
						base.PrintDiscount(node, description, totalPrice);
				}
				else
				{
					if (!string.IsNullOrEmpty(hasPartialTotals) && (hasPartialTotals == "paymentdifference" || hasPartialTotals == "subsidy"))
					{
						if (BL.DB.SystemParameters.PayRoundingMethod == DbSystemParameters.RoundingMethod.PayWhenRounded)
						{
							base.PrintSupplement(node, description, totalPrice);
						}
						else if (BL.DB.SystemParameters.PayRoundingMethod == DbSystemParameters.RoundingMethod.DiscountWhenRounded)
						{
							base.PrintDiscount(node, description, totalPrice);
						}
						else if (BL.DB.SystemParameters.PayRoundingMethod == DbSystemParameters.RoundingMethod.RevenueWhenRounded)
						{
							// In revenue mode the value of the total-price node is used instead of
							// the parameter. A positive value outside the AllItemsInCurrentBill
							// and negative-article cases prints a supplement. Otherwise a discount
							// is printed, using the node value when no IP address is set and the
							// parameter when one is.
							decimal totalPriceCopy = GetDecimalNodeValue(node, "total-price");
							if (totalPriceCopy > 0 && CurrentDeleteType != DeleteTypes.AllItemsInCurrentBill && !FiscalDevice.FlagArticleNegative)
							{
								base.PrintSupplement(node, description, totalPriceCopy);
							}
							else if (string.IsNullOrEmpty(FiscalDevice.MyInstance.IPAddress)) base.PrintDiscount(node, description, totalPriceCopy);
							else base.PrintDiscount(node, description, totalPrice);
						}
						else
						{
							// With any other rounding method, only an entry that has a
							// service-amount is printed, and it is printed as a supplement.
							if (!string.IsNullOrEmpty(serviceAmount))
							{
								base.PrintSupplement(node, description, totalPrice);
							}
						}
					}
					else
						_myDiscountsDepartimentizer.AccountSupplementOrDiscount((isSupplement ? 1 : -1) * totalPrice, _lastArticleDepartment, discountType);
				}
			}
			else
				Utils.Trc((isSupplement ? "Supplement" : "Discount") + " '" + description + "' from deleted transaction skipped (no need to notify it to fiscal device)");
		}


		protected override void PrintText(string text)
		{
			// This override and the four print overrides that follow pass through to the base
			// unless ShouldSkipFiscalDeviceCommands is true; in that case they only write a trace.
			if (!ShouldSkipFiscalDeviceCommands)
			{
				base.PrintText(text);
			}
			else
				Utils.Trc("Text '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", text);
		}

		protected override void PrintText(string text, FiscalPrinterBase.FontAttributes attributes)
		{
			if (!ShouldSkipFiscalDeviceCommands)
			{
				base.PrintText(text, attributes);
			}
			else
				Utils.Trc("Text '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", text);
		}

		protected override void PrintFiscalBarcode(NameValueCollection attributes, string barcode)
		{
			if (!ShouldSkipFiscalDeviceCommands)
			{
				base.PrintFiscalBarcode(attributes, barcode);
			}
			else
				Utils.Trc("Fiscal barcode '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", barcode);
		}

		protected override void PrintVATCode(string vatCode)
		{
			if (!ShouldSkipFiscalDeviceCommands)
			{
				base.PrintVATCode(vatCode);
			}
			else
				Utils.Trc("VAT code '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", vatCode);
		}

		protected override void PrintTax(XmlNode node, string description, bool isArticleTax, decimal taxPercent, decimal taxableAmt, decimal taxAmt, decimal manualTaxAmt, decimal manualTaxQty, decimal taxAmtDiff)
		{
			if (!ShouldSkipFiscalDeviceCommands)
			{
				base.PrintTax(node, description, isArticleTax, taxPercent, taxableAmt, taxAmt, manualTaxAmt, manualTaxQty, taxAmtDiff);
			}
			else
				Utils.Trc("VAT code '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", description);
		}

		protected override int CloseFiscalBill()
		{
			int fiscalNum = 0;
			if (!ShouldSkipFiscalDeviceCommands)
			{
				// The departimentizer must emit its accumulated amounts before the base closes the
				// receipt.
				_myDiscountsDepartimentizer.BeforeCloseFiscalBill();
				fiscalNum = base.CloseFiscalBill();
			}
			else
				Utils.Trc("Close fiscal receipt from deleted transaction skipped (no need to notify it to fiscal device)");
			// Reset even when the close was skipped, so the next receipt starts outside delete
			// mode.
			CurrentDeleteType = null;
			// flagDocFiscalOK is only ever set to true here, never back to false.
			if (fiscalNum > 0)
				FiscalDevice.flagDocFiscalOK = true;
			return fiscalNum;
		}

		// Funzione che ci permette di sapere se il driver può gestire le seguenti funzioni
		//e nel caso non lo possa gestire, ci permette di creare il messaggio di errore perchè non può farlo.
		public override bool ManagesFunction(TCPOSFunctionsFiscalManagement functionManagement)
		{
			Utils.Assert(functionManagement != null, "Mandatory parameter missing");

			// Total refund and reversal are refused. Any other function is supported unless it is
			// exit-with-VAT combined with the XML send method.
			functionManagement.IsSupported = (functionManagement.FunctionCode != (int)TCPOSFunction.TotalRefund &&
				functionManagement.FunctionCode != (int)TCPOSFunction.Reversal);
			if (!functionManagement.IsSupported)
			{
				functionManagement.ErrorMessageNotManaged = Trl.T("Fiscal device cannot handle negative articles,\r\nplease use functions from the reversal family to return articles");
			}
			else
			{
				functionManagement.IsSupported = (functionManagement.FunctionCode != (int)TCPOSFunction.ReceiptOperationsExitWithVat ||//2001
					functionManagement.FunctionParameter != (int)SettingsProviders.FiscalPrinterSendDataMethod.Xml);
			}

			return functionManagement.IsSupported;
		}

		public override bool ManagesDeleteMode(DeleteOperationsFiscalManagement deleteOperationManagement)
		{
			Utils.Assert(deleteOperationManagement != null, "Mandatory parameter missing");
			// Every delete type is supported except AllTransactionExcludeds and
			// TransactionRestored; supported types are also printed fiscally and get an automatic
			// fiscal return id.
			deleteOperationManagement.IsSupported = (deleteOperationManagement.DeleteType != DeleteOperationsFiscalManagement.DeleteTypes.AllTransactionExcludeds &&
				deleteOperationManagement.DeleteType != DeleteOperationsFiscalManagement.DeleteTypes.TransactionRestored);
			deleteOperationManagement.PrintFiscally = deleteOperationManagement.IsSupported;
			deleteOperationManagement.AutoGenerateFiscalReturnId = deleteOperationManagement.IsSupported;
			if (!deleteOperationManagement.IsSupported)
			{
				deleteOperationManagement.ErrorMessageNotManaged = Trl.T("This operation is not supported by fiscal device");
			}
			return deleteOperationManagement.IsSupported;
		}
		#endregion Print operations

		// -------------------------------------------------------------- 
		private bool IsStandardPayment(string paymentType)
		{
			// Only cash, credit card, cheque and currency count as standard; the sort below places
			// every other type first.
			switch (paymentType)
			{
				case "cash":
				case "creditcard":
				case "cheque":
				case "currency":
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Custom sort to put on top payment of negative amount
		/// </summary>
		/// <param name="n1"></param>
		/// <param name="n2"></param>
		/// <returns></returns>
		private int PaymentSortLegacy(XmlNode n1, XmlNode n2)
		{
			// Order produced: non-standard types before standard ones. Within each group,
			// non-negative amounts come in ascending order, followed by negative ones ordered from
			// closest to zero. So 5, −2, 3, −5 becomes 3, 5, −2, −5.
			if (!IsStandardPayment(n1.Attributes[attrNameType].Value) && IsStandardPayment(n2.Attributes[attrNameType].Value))
				return -1;
			if (IsStandardPayment(n1.Attributes[attrNameType].Value) && !IsStandardPayment(n2.Attributes[attrNameType].Value))
				return 1;
			decimal a = GetDecimalNodeValue(n1, "amount");
			decimal b = GetDecimalNodeValue(n2, "amount");
			if (a < 0)
				if (b >= 0)
					return 1;
				else
					return -1 * a.CompareTo(b);
			else
				if (b >= 0)
				return a.CompareTo(b);
			else
				return -1;

		}

		public override FiscalDocumentId PrintFiscal(string data, string voidCode)
		{
			XmlDocument _doc = new XmlDocument();
			_doc.XmlResolver = null;
			_doc.LoadXml(data);
			XmlNode fiscalBillNode = _doc.SelectSingleNode("/transaction/fiscal-bill");
			if (fiscalBillNode != null)
			{
				List<XmlNode> paymentNodes = new List<XmlNode>();
				XmlNodeList nodeList = fiscalBillNode.SelectNodes("payment");
				// Payment rewriting happens only when there are at least two payment nodes;
				// otherwise the XML reaches the base unchanged.
				if (nodeList.Count > 1)
				{
					int currencyPayments = 0;
					int cashPayments = 0;
					bool positiveCashAmountAndCurrencyPayment = false;
					bool isCustCardNotConsumed = false;
					foreach (XmlNode payment in nodeList)
					{
						string paymentType = payment.Attributes[attrNameType].Value;
						if (paymentType == "currency")
						{
							currencyPayments++;
							// Only the last currency payment decides this flag. Likewise, the
							// customer-card flag reflects only the last customer-card payment.
							positiveCashAmountAndCurrencyPayment = (GetDecimalNodeValue(payment, "amount") >= 0);
						}
						else if (paymentType == "cash")
						{
							cashPayments++;
						}
						else if (paymentType == "customercard")
						{
							isCustCardNotConsumed = GetDecimalNodeValue(payment, "amount") == 0;
						}
					}

					// The insertion point is captured before removal. If the first payment was the
					// first child, prev is null and InsertAfter puts the first sorted payment at
					// the start.
					XmlNode prev = nodeList[0].PreviousSibling;
					XmlNode tempNode = null;

					foreach (XmlNode payment in nodeList)
					{
						fiscalBillNode.RemoveChild(payment);
						bool found = false;
						foreach (XmlNode item in paymentNodes)
						{
							string paymentTypeInner = item.Attributes[attrNameType].Value;
							string paymentType = payment.Attributes[attrNameType].Value;
							decimal totalAmount = GetDecimalNodeValue(item, "amount") + GetDecimalNodeValue(payment, "amount");
							// A payment that cancels an earlier kept payment of the same type,
							// such as cash 10 then cash −10, removes that earlier one and is
							// itself dropped, so neither is printed.
							if (paymentTypeInner == paymentType && totalAmount == 0)
							{
								found = true;
								tempNode = item;
							}
						}
						if (!found)
						{
							// When the last customer-card payment was zero, every customer-card
							// payment is dropped.
							if (!isCustCardNotConsumed || payment.Attributes[attrNameType].Value != "customercard")
							{
								paymentNodes.Add(payment);
							}
						}
						else
						{
							if (tempNode != null)
							{
								paymentNodes.Remove(tempNode);
								tempNode = null;
							}
						}
					}
					paymentNodes.Sort(PaymentSortLegacy);
					foreach (XmlNode item in paymentNodes)
					{
						prev = fiscalBillNode.InsertAfter(item, prev);
					}
					//Eliminazione pagamento contanti di mancato resto
					if (currencyPayments > 0 && nodeList.Count > 1 && cashPayments > 0)
					{
						nodeList = fiscalBillNode.SelectNodes("payment");
						prev = nodeList[0].PreviousSibling;
						foreach (XmlNode payment in nodeList)
						{
							string paymentType = payment.Attributes[attrNameType].Value;
							decimal paymentAmount = 0;
							if (paymentType == "cash")
							{
								paymentAmount = GetDecimalNodeValue(payment, "amount");
								if (positiveCashAmountAndCurrencyPayment && paymentAmount < 0)
								{
									fiscalBillNode.RemoveChild(payment);
								}
								else if (!positiveCashAmountAndCurrencyPayment && paymentAmount >= 0)
								{
									fiscalBillNode.RemoveChild(payment);
								}
							}
						}
					}
					// The base prints from the rewritten XML, not from the caller's string.
					data = _doc.InnerXml;
				}
			}
			FiscalDocumentId fiscalDocumentId = base.PrintFiscal(data, voidCode);
			int lastFiscalClosingNumber;
			decimal grandTotal;
			if (GetGrandTotal(out lastFiscalClosingNumber, out grandTotal))
			{//NUMERO DEL PROSSIMO DOCUMENTO
				// The base result is adjusted so the closing number is the last closing read from
				// the grand total plus one; if that read fails, the base value is kept.
				fiscalDocumentId.FiscalClosingNumber = lastFiscalClosingNumber + 1;
			}
			return fiscalDocumentId;
		}

		protected override void PrintPayment(XmlNode node, string type, string description, decimal amount)
		{
			if (!ShouldSkipFiscalDeviceCommands)
			{
				DoPrintPayment(node, type, description, amount);
			}
			else
				Utils.Trc("Payment '{0}' from deleted transaction skipped (no need to notify it to fiscal device)", description);
		}

		protected void DoPrintPayment(XmlNode node, string type, string description, decimal amount)
		{
			Utils.Trc("{0}: PrintPayment", Name);
			// && binds tighter than ||, so a negative amount is made positive either in any delete
			// mode other than the three listed, or whenever FlagArticleNegative is set.
			if (amount < 0 && CurrentDeleteType != null && CurrentDeleteType != DeleteTypes.AllItemsInCurrentBill
				&& CurrentDeleteType != DeleteTypes.TransactionExceedingPaidAmount && CurrentDeleteType != DeleteTypes.AllTransactionExcludeds || amount < 0 && FiscalDevice.FlagArticleNegative)
			{
				amount = amount * -1;
			}
			// A zero or negative amount is dropped while commands are being skipped.
			if (amount <= 0 && ShouldSkipFiscalDeviceCommands) { }// avoid sending negative payments in case of delete items
			else
			{
				// The RT payment method stays 0 unless the firmware gate passes, the payment has a
				// non-empty code node and an rt-payment-type node is present.
				int paymentMetCode = 0;
				if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) &&
				((FiscalDevice.MyInstance.TRType == TRTypeMFConverted && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04M)
				||
				(FiscalDevice.MyInstance.TRType == TRTypeInternal && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.04M)
				)
				)
				{
					string __code = string.Empty;
					if (node.SelectSingleNode("code") != null)
					{
						__code = node.SelectSingleNode("code").InnerText;
					}
					if (!string.IsNullOrEmpty(__code))
					{
						XmlNode myNode = node.SelectSingleNode("rt-payment-type");
						if (myNode != null)
							paymentMetCode = SafeConvert.ToInt32(myNode.InnerText);
					}
				}
				// Payments are only queued here; the base class consumes the payments list when it
				// closes the receipt.
				payments.Add(new TmpPayment(type, description, amount, paymentMetCode));
			}
		}
		#endregion Methods
	}
}
