/*
 * Implements the network command set for a fiscal printer. Receipt and invoice operations add
 * elements to an XML document held on the network connection, and the closing methods send that
 * document in one SOAP call. Most settings and helpers are read through private properties that
 * forward to the owning FiscalDevice, so this object keeps little state of its own beyond the
 * device reference and the IP address. A document is started by one of the Open methods and filled
 * by the Send and Print methods. PerformClosingBillFinalOperations, PrintNotFiscalDocument or
 * SendCloseNonFiscalBillCommand then close and transmit it. Configuration, lock and status queries
 * go through SendFrame with raw command strings instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using TCPOS.Debug;
using TCPOS.DbHelper;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.Translation;
using DevManager = TCPOS.FrontEnd.Devices.DevManager;
using FiscalPrinterEpsonFP90III.Enums;

namespace FiscalPrinterEpsonFP90III
{
    /// <summary>
    /// Network implementation of INetworkCommands bound to a single FiscalDevice; constructing it
    /// replaces that device's connection with a network one.
    /// </summary>
    public class NetworkCommandsImplementation : INetworkCommands
    {
        #region Properties

        /// <summary>
        /// Casts the device connection to the network type; the cast throws InvalidCastException if
        /// the device's connection is later set to a different connection type.
        /// </summary>
        public NetBaseDeviceConnection MyNetBaseConnection
        {
            get
            {
                return (NetBaseDeviceConnection)this.MyConnection;
            }
        }

        /// <summary>
        /// The XML document lives on the connection object, not here, so every method that reads or
        /// writes it shares one document per device connection.
        /// </summary>
        public XmlDocument EPOSPrintDocument
        {
            set
            {
                this.MyNetBaseConnection.ePOSPrintDocument = value;
            }
            get
            {
                return this.MyNetBaseConnection.ePOSPrintDocument;
            }
        }

        public string IPAddress
        {
            get
            {
                return this.valueOfIPAddress;
            }
        }
        #endregion

        protected FiscalDevice myDevice;
        /// <summary>
        /// Read only by the IPAddress getter; the connection receives the same address at
        /// construction.
        /// </summary>
        private string valueOfIPAddress = null;

        /// <summary>
        /// Installs a new network connection on the device, named after the device and pointed at
        /// the given address, so later uses of myDevice.MyConnection talk over the network.
        /// </summary>
        public NetworkCommandsImplementation(FiscalDevice myDevice, string IPAddress)
        {
            this.myDevice = myDevice;
            // this.Name reads through this.myDevice, so the field assignment above must come first
            // or Name would dereference null.
            myDevice.MyConnection = new NetBaseDeviceConnection(myDevice.InternalOwner, this.Name, IPAddress);
            this.valueOfIPAddress = IPAddress;
        }

        /// <summary>
        /// The private properties below forward to the owning device, so the operator code, line
        /// width, firmware releases and flags are read live on each use rather than cached; the two
        /// setter-only properties write flags back onto the device.
        /// </summary>
        private BaseDeviceConnection MyConnection { get { return this.myDevice.MyConnection; } }
        private bool InvoicesEnabled { get { return this.myDevice.InvoicesEnabled; } }
        private string CpuSwRelease { get { return this.myDevice.CpuSwRelease; } }
        private string MfSwRelease { get { return this.myDevice.MfSwRelease; } }
        private FiscalDeviceUtils Utils { get { return this.myDevice.Utils; } }
        private DevManager Owner { get { return this.myDevice.InternalOwner; } }
        private bool valueOfInvoicesEnabled { set { this.myDevice.ValueOfInvoicesEnabled = value; } }
        private decimal CpuSwReleaseNumber { get { return this.myDevice.CpuSwReleaseNumber; } }
        private decimal MfSwReleaseNumber { get { return this.myDevice.MfSwReleaseNumber; } }
        private bool valueOfFirmwareNotSupportInvoiceIndirect { set { this.myDevice.valueOfFirmwareNotSupportInvoiceIndirect = value; } }
        private FiscalDevice.PrinterType Type { get { return this.myDevice.Type; } }
        private string PrinterOperatorCode { get { return this.myDevice.PrinterOperatorCode; } }
        private string Name { get { return this.myDevice.InternalName; } }
        private int CharsPerLine { get { return this.myDevice.InternalCharsPerLine; } }
        private bool ShouldTransmitEscModeBuffer { get { return this.myDevice.ShouldTransmitEscModeBuffer; } }
        private System.IO.MemoryStream escModeBuffer { get { return this.myDevice.escModeBuffer; } }
        private bool ManagesDirectInvoices { get { return this.myDevice.ManagesDirectInvoices; } }
        private bool InvoicesForcedCompatibility { get { return this.myDevice.InvoicesForcedCompatibility; } }
        private List<StringBuilder> pagesBuffer { get { return this.myDevice.InternalPagesBuffer; } }

        /// <summary>
        /// The barcode type and QR model together select the numeric code passed to the print
        /// helpers; the mapping is done by the device.
        /// </summary>
        private int GetBarcodeTypeValueForPrintCommands(FiscalDevice.BarcodeType bt, byte QRModel)
        {
            return this.myDevice.GetBarcodeTypeValueForPrintCommands(bt, QRModel);
        }

        private string ConvertString(string line, bool useAccent)
        {
            return this.myDevice.InternalConvertString(line, useAccent);
        }

        private int QueryClosingNumber()
        {
            return this.myDevice.QueryClosingNumber();
        }

        private decimal QueryFiscalTurnover()
        {
            return this.myDevice.QueryFiscalTurnover();
        }

        private int lastPeriodClosingNumber { get { return this.myDevice.lastPeriodClosingNumber; } }

        private string FormatString(string strValue, int length)
        {
            return this.myDevice.FormatString(strValue, length);
        }

        #region Commands execution

        /// <summary>
        /// Stores the business-logic object on the device. When a connection exists, it then pushes
        /// a fixed configuration sequence and checks firmware releases against feature thresholds.
        /// Nothing is sent if MyConnection is null, and the printer's answers are received but
        /// never inspected.
        /// </summary>
        public void InitPrinter(BLogic bl)
        {
            this.myDevice.BL = bl;

            if (MyConnection != null)
            {
                string AnswerFromPrinter = null;
                MyConnection.SendFrame("4014041", out AnswerFromPrinter, FiscalDevice.MyTimeOut, Trl.T("Enables printer operators"));
                MyConnection.SendFrame("4014050", out AnswerFromPrinter, FiscalDevice.MyTimeOut, Trl.T("No operators password"));
                MyConnection.SendFrame("4014110", out AnswerFromPrinter, FiscalDevice.MyTimeOut, Trl.T("Send low paper Error"));

                // configurazione: per ogni operatore
                for (int op = 1; op <= 12; op++)
                {
                    // One frame per operator: the two-digit operator number, the name padded to 20
                    // characters, then a fixed zero suffix. For example, op 3 gives "401303" +
                    // "Operator 3" + 10 spaces + "00000000".
                    MyConnection.SendFrame(string.Format("4013{0:d2}{1}00000000", op, string.Format("Operator {0}", op).PadRight(20, ' ')), out AnswerFromPrinter, FiscalDevice.MyTimeOut
                        , string.Format(Trl.T("Configuring printer operator") + " {0}", op));
                }

                if (this.InvoicesEnabled)
                {
                    string tolerantCpuSw = "003.00D";
                    string tolerantMfSw = "004.0";

                    // Release codes are compared as strings, not numbers, so the result depends on
                    // both sides sharing the same zero-padded layout. For example, "002.09Z" sorts
                    // before "003.00D", so invoices get disabled and the operator sees the error
                    // below.
                    if (this.CpuSwRelease.CompareTo(tolerantCpuSw) < 0 || this.MfSwRelease.CompareTo(tolerantMfSw) < 0)
                    {
                        this.Utils.Log("SlipPrinter not yet implemented via network");
                        this.valueOfInvoicesEnabled = false;
                        // The {0} and {1} placeholders receive the minimum CPU and MF release
                        // strings declared above.
                        this.Owner.MsgError(Trl.T("La funzionalità di stampante slip non è disponibile via rete;\n" +
                            "Se è necessario usare questa funzionalità, connettere la stampante mediante cavo seriale,\noppure fare aggiornare " +
                            "il firmware della stampante con una versione pari o successiva " +
                            "alla {0}(CPU) {1}(MF)", tolerantCpuSw, tolerantMfSw));
                    }
                }

                // Independent of the invoice check above and applied only to the FP90III type. A
                // numeric CPU release below 4.01 or an MF release below 4.00 sets the device flag
                // and only traces. For example, CPU 4.00 with MF 4.10 sets the flag. Nothing here
                // clears the flag when the firmware is sufficient.
                if (this.Type == FiscalDevice.PrinterType.FP90III &&
                    (CpuSwReleaseNumber < 4.01M || MfSwReleaseNumber < 4.00M))
                {
                    this.Utils.Trc("La stampante non ha la versione minima necessaria per stampare le fatture libere da scontrino via rete");
                    this.valueOfFirmwareNotSupportInvoiceIndirect = true;
                }
            }
        }

        /// <summary>
        /// Converts the text with accents allowed, fits it to the printer line width and appends a
        /// normal print row to the current document. Nothing reaches the printer until the document
        /// is closed and sent.
        /// </summary>
        public void PrintNonFiscalText(string line)
        {
            string logMsg = string.Format("{0}: Printer operator {1} printing text {2}"
                                            , this.Name, this.PrinterOperatorCode, line);
            string printedText = this.FormatString(this.ConvertString(line, true), this.CharsPerLine);
            EPOSPrintXMLHelper.PrintNormal(this.EPOSPrintDocument, this.PrinterOperatorCode, 1, printedText, logMsg);
        }

        /// <summary>
        /// Appends a begin-receipt element to the existing document and reports whether the helper
        /// returned non-null. Unlike OpenFiscalReceipt, it keeps the document and its rows.
        /// </summary>
        public bool BeginFiscalReceipt(string comment)
        {
            return EPOSPrintXMLHelper.BeginFiscalReceipt(this.EPOSPrintDocument, this.PrinterOperatorCode, comment) != null;
        }

        /// <summary>
        /// Replaces the document held by the connection with a fresh one, so rows added before this
        /// call are no longer sent. Returns false when the helper yields null.
        /// </summary>
        public bool OpenFiscalReceipt(string comment)
        {
            this.EPOSPrintDocument = EPOSPrintXMLHelper.OpenFiscalReceipt(this.PrinterOperatorCode, comment);
            return this.EPOSPrintDocument != null;
        }

        /// <summary>
        /// Like OpenFiscalReceipt, this starts a new document, here seeded with the invoice number,
        /// customer and header lines.
        /// </summary>
        public bool OpenDirectInvoice(string invoiceNum, string[] customer, string[] header, string comment)
        {
            this.EPOSPrintDocument = EPOSPrintXMLHelper.OpenDirectInvoice(this.PrinterOperatorCode, invoiceNum, customer, header, comment);
            return this.EPOSPrintDocument != null;
        }

        /// <summary>
        /// Removes the first beginFiscalReceipt child of the root element. SelectSingleNode returns
        /// only the first match, so any further such element stays. A document without that node is
        /// left unchanged.
        /// </summary>
        public void SwitchToCreditNote()
        {
            XmlNode beginCreditNoteNode = this.EPOSPrintDocument.DocumentElement.SelectSingleNode("beginFiscalReceipt");
            if (beginCreditNoteNode != null)
            {
                this.EPOSPrintDocument.DocumentElement.RemoveChild(beginCreditNoteNode);
            }
        }

        /// <summary>
        /// Closes and transmits the fiscal receipt, then reads back its number. transNum stays 0 if
        /// the send returns false or the response lacks the fiscalReceiptNumber element.
        /// </summary>
        public void PerformClosingBillFinalOperations(string commentClose, out int transNum)
        {
            transNum = 0;
            // Buffered ESC-mode bytes are added as a base64 graphic row before the close element
            // is appended, so they precede it in the document.
            if (this.ShouldTransmitEscModeBuffer)
            {
                EPOSPrintXMLHelper.PrintGraphicCoupon(this.EPOSPrintDocument, this.PrinterOperatorCode, EPOSPrintXMLHelper.GraphicFormat.R,
                    Convert.ToBase64String(this.escModeBuffer.ToArray()),
                                            string.Format("{0}: Sending ESC mode commands encoded as base64 string", this.Name));
            }
            EPOSPrintXMLHelper.CloseFiscalReceipt(this.EPOSPrintDocument, this.PrinterOperatorCode, commentClose);
            int timeout = 5000;
            // The timeout grows with document size. Up to 8000 characters it stays at 5000 ms;
            // above that it becomes 5000 times (length / 8000 + 1). For example, 20000 characters
            // gives 2 + 1 = 3, so 15000 ms, and 8001 characters gives 10000 ms.
            if (this.EPOSPrintDocument.InnerXml.Length > 8000)
            {
                timeout *= (this.EPOSPrintDocument.InnerXml.Length / 8000) + 1;
            }
            XmlDocument returnDocument;
            if (this.MyNetBaseConnection.SOAPSendCommand(this.EPOSPrintDocument.InnerXml, out returnDocument, timeout))
            {
                // The Body element is matched by its qualified name, so the response must use the
                // soapenv prefix. The null-conditional returns null instead of throwing when the
                // response has no root element.
                XmlNode fiscalRecipValue = returnDocument.DocumentElement?.SelectSingleNode("*[name() = 'soapenv:Body']/response/addInfo/fiscalReceiptNumber");
                if (fiscalRecipValue != null)
                {
                    transNum = SafeConvert.ToInt32(fiscalRecipValue.InnerXml);
                }
            }
        }

        /// <summary>
        /// Asks the shared printer for its lock state. When the answer echoes the query code and
        /// its seventh character is not '1', it requests the lock. The result defaults to true, so
        /// a missing, short or non-matching answer still allows the reset. It is false only when a
        /// lock answer of at least four characters does not start with the expected four.
        /// </summary>
        public bool LockPrinterForFiscalReset()
        {
            bool exit = true;
            string PrinterStatus;
            //richiesta stato di blocco esclusivo stampante
            this.MyConnection.SendFrame("421443", out PrinterStatus, 1000, Trl.T("TCPOS checking lock status of shared net printer for fiscal reset"));
            // The answer must echo the six-character query code; the length check keeps Substring
            // from throwing on short answers.
            if ((PrinterStatus != null) && (PrinterStatus.Length >= 6) && (PrinterStatus.Substring(0, 6) == "421443"))
            {
                //controllo se NON è già la stampante NON è in reset fiscale
                if ((PrinterStatus.Length >= 7) && (PrinterStatus.Substring(6, 1) != "1"))
                {
                    //se la stampante NON è in reset fiscale
                    this.MyConnection.SendFrame("4014431", out PrinterStatus, 1000, Trl.T("TCPOS locking of shared net printer for fiscal reset"));
                    if ((PrinterStatus != null) && (PrinterStatus.Length >= 4))
                    {
                        // Only the first four characters are compared, so any answer beginning
                        // "4014" counts as a successful lock.
                        exit = PrinterStatus.Substring(0, 4) == "401443".Substring(0, 4);
                    }
                }
            }
            return exit;
        }

        /// <summary>
        /// Builds a free invoice from the device's page buffer and sends it in one call.
        /// Direct-invoice or forced-compatibility mode selects the standalone open and close pair;
        /// otherwise the from-ticket pair is used. The same condition picks both ends so the open
        /// and close elements match.
        /// </summary>
        public void PrintNotFiscalDocument(SlipPrinterPrinterData docData, string commentOpen, string commentClose)
        {
            this.EPOSPrintDocument = this.ManagesDirectInvoices || this.InvoicesForcedCompatibility ?
                EPOSPrintXMLHelper.OpenFreeInvoice(this.PrinterOperatorCode, docData.Total, commentOpen)
                : EPOSPrintXMLHelper.OpenFreeInvoiceFromTicket(this.PrinterOperatorCode, docData.Total, commentOpen);
            foreach (StringBuilder page in this.pagesBuffer)
            {
                // Pages are split on '\n' only, so a trailing newline yields an empty final line
                // and any '\r' stays inside the printed text.
                foreach (string line in page.ToString().Split(new char[] { '\n' }))
                {
                    EPOSPrintXMLHelper.PrintFiscalDocumentLine(this.EPOSPrintDocument, this.PrinterOperatorCode, 1, line, null);
                }
            }
            if (this.ManagesDirectInvoices || this.InvoicesForcedCompatibility)
            {
                EPOSPrintXMLHelper.CloseFreeInvoice(this.EPOSPrintDocument, this.PrinterOperatorCode, commentClose);
            }
            else
            {
                EPOSPrintXMLHelper.CloseFreeInvoiceFromTicket(this.EPOSPrintDocument, this.PrinterOperatorCode, commentClose);
            }
            // The timeout is 5000 ms per buffered page; for example, 3 pages give 15000 ms. An
            // empty buffer keeps 5000 ms rather than dropping to zero.
            int timeout = 5000;
            if (this.pagesBuffer.Count > 0)
            {
                timeout *= this.pagesBuffer.Count;
            }
            XmlDocument returnDocument;
            this.MyNetBaseConnection.SOAPSendCommand(this.EPOSPrintDocument.InnerXml, out returnDocument, timeout);
        }

        public bool OpenNonFiscalReceipt(string comment)
        {
            this.EPOSPrintDocument = EPOSPrintXMLHelper.OpenNonFiscalReceipt(this.PrinterOperatorCode, comment);
            return this.EPOSPrintDocument != null;
        }

        public bool BeginNonFiscalReceipt(string comment)
        {
            return EPOSPrintXMLHelper.BeginNonFiscalReceipt(this.EPOSPrintDocument, this.PrinterOperatorCode, comment) != null;
        }

        /// <summary>
        /// Closes a non-fiscal receipt. If a document with content is in progress, the close
        /// element is appended and sent over SOAP with a 15-second timeout. Otherwise, a raw close
        /// frame is sent, with at most three attempts.
        /// </summary>
        public void SendCloseNonFiscalBillCommand(string comment)
        {
            bool exit = false;
            int retrycounter = 0;
            if (this.ShouldTransmitEscModeBuffer)
            {
                EPOSPrintXMLHelper.PrintGraphicCoupon(this.EPOSPrintDocument, this.PrinterOperatorCode, EPOSPrintXMLHelper.GraphicFormat.R,
                    Convert.ToBase64String(this.escModeBuffer.ToArray()),
                                            string.Format("{0}: Sending ESC mode commands encoded as base64 string", this.Name));
            }
            if (this.EPOSPrintDocument != null && !string.IsNullOrEmpty(this.EPOSPrintDocument.InnerXml))
            {
                EPOSPrintXMLHelper.CloseNonFiscalReceipt(this.EPOSPrintDocument, this.PrinterOperatorCode, comment);
                XmlDocument returnDocument;
                this.MyNetBaseConnection.SOAPSendCommand(this.EPOSPrintDocument.InnerXml, out returnDocument, 15000);
            }
            else
            {
                // Each pass sends the close frame with a 20-second timeout. On an answer starting
                // with ERR, the printer status is queried to decide whether to stop or retry.
                while (!exit)
                {
                    retrycounter++;
                    string AnswerFromPrinter;
                    exit = this.MyNetBaseConnection.SendFrame("1065" + this.PrinterOperatorCode, out AnswerFromPrinter, 20000, Trl.T(comment));
                    if (!exit && AnswerFromPrinter != null && AnswerFromPrinter.StartsWith("ERR"))
                    {
                        string checkStatusAnswer = string.Empty;
                        this.MyNetBaseConnection.SendFrameNoCheck("1074" + this.PrinterOperatorCode, out checkStatusAnswer, FiscalDevice.MyTimeOut
                            , string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), this.PrinterOperatorCode));
                        // A length over 19 guarantees that indexes 16 and 19 exist in the status
                        // answer before they are read.
                        if (checkStatusAnswer != null && checkStatusAnswer.StartsWith("1074") && checkStatusAnswer.Length > 19)
                        {
                            // MaxRetrycounter and FlagRispostaNear are static on FiscalDevice, so
                            // changing them here affects later commands on every FiscalDevice, not
                            // just this call.
                            if (checkStatusAnswer[16] == '0')
                            {
                                FiscalDevice.MaxRetrycounter = 1; //Mi devo fermare ora, altrimenti il messaggio arriva prima che sia finita la fiscalizzazione parallela.
                                FiscalDevice.FlagRispostaNear = false;
                            }
                            Trace.Trc("Error on CloseNonFiscalBill, Check status : {0}", checkStatusAnswer);
                            // A '1' at index 19 is taken to mean the receipt is already closed, so
                            // the loop ends with exit set to true.
                            if (checkStatusAnswer[19] == '1')
                            {
                                Trace.Trc("NonFiscalBill Already Closed, continue!!!");
                                exit = true;
                                break;
                            }
                            else
                            {
                                Trace.Trc("NonFiscalBill Not Yet Closed, retry!!!");
                                // When the static flagDocFiscalOK is set, a reset frame is sent
                                // through the shared FiscalDevice.MyInstance connection rather
                                // than this object's connection, and the loop ends without
                                // checking the reset answer.
                                if (FiscalDevice.flagDocFiscalOK)
                                {
                                    Trace.Trc("FiscalBill Closed, try reset printer and exit!!!");
                                    {
                                        string respToReset;
                                        FiscalDevice.MyInstance.MyConnection.SendFrameNoCheck("1088" + FiscalDevice.MyInstance.PrinterOperatorCode
                                            , out respToReset, FiscalDevice.MyTimeOut
                                            , string.Format("Printer operator {0} reset printer", FiscalDevice.MyInstance.PrinterOperatorCode));
                                        exit = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // The loop stops after the third attempt. For example, three failed sends in a
                    // row leave the loop with exit still false.
                    if (!exit && retrycounter >= 3)
                    {
                        Trace.Trc("Too many retry, exit!!!");
                        break;
                    }
                }
            }
        }



        /// <summary>
        /// Only appends a message row, so it returns true unconditionally; problems with the row
        /// surface only when the document is sent.
        /// </summary>
        public bool SendTextCommand(string message, string comment, FiscalDevice.RowTypes rowType, FiscalDevice.EpsonFontAttributes fontAttributes, int index)
        {
            EPOSPrintXMLHelper.PrintRecMessage(this.EPOSPrintDocument, this.PrinterOperatorCode
                , rowType, index, fontAttributes, message, comment);
            return true;
        }

        /// <summary>
        /// Adds a sale row to the current document, passing description, quantity, price,
        /// department and alignment to the helper as given.
        /// </summary>
        public void SendArticleCommand(string description, decimal quantity, decimal totalPrice, int department, FiscalDevice.DisplayTextAlignement justification, string comment)
        {
            EPOSPrintXMLHelper.PrintRecItem(this.EPOSPrintDocument, this.PrinterOperatorCode
                , description, quantity, totalPrice, department, justification, comment);
        }

        /// <summary>
        /// Same parameters as SendArticleCommand but emits a refund row instead of a sale row.
        /// </summary>
        public void SendReturnedArticleCommand(string fmtQtyDesc, decimal returnQuantity, decimal totalPrice, int department, FiscalDevice.DisplayTextAlignement justification, string comment)
        {
            EPOSPrintXMLHelper.PrintRecRefund(this.EPOSPrintDocument, this.PrinterOperatorCode
                , fmtQtyDesc, returnQuantity, totalPrice, department, justification, comment);
        }

        /// <summary>
        /// supplementType selects a discount or a surcharge row; justification is an int here,
        /// while the article methods take an alignment enum.
        /// </summary>
        public void SendPrintDiscountSupplementCommand(string description, decimal totalPrice, FiscalDevice.DiscountSupplementType supplementType, int department, int justification, string comment)
        {
            EPOSPrintXMLHelper.PrintRecAdjustment(this.EPOSPrintDocument, this.PrinterOperatorCode, supplementType, description, totalPrice, department, justification, comment);
        }

        /// <summary>
        /// The VAT message is printed as a normal-font trailer row at the fixed index 99.
        /// </summary>
        public void SendPrintVATCodeCommand(string vatCode, string VATCodeMsg, string comment)
        {
            EPOSPrintXMLHelper.PrintRecMessage(this.EPOSPrintDocument, this.PrinterOperatorCode,
                        FiscalDevice.RowTypes.Trailer, 99, FiscalDevice.EpsonFontAttributes.Normal, VATCodeMsg, comment);
        }

        /// <summary>
        /// CODE39 and CODE39EV force a module width of 1 regardless of Wmax. A non-empty charset is
        /// prefixed to the data; for example, charset "X" with barcode "123" sends "X123".
        /// </summary>
        public void SendPrintBarCodeCommand(byte QRModel, FiscalDevice.BarcodeType barcodeType, string barcode, int positionInPoint, int Wmax, int barHeight, int barcodeHRI, int HRIFont, string barcodeCharset, string comment)
        {
            int Width = Wmax;
            if (barcodeType == FiscalDevice.BarcodeType.CODE39 || barcodeType == FiscalDevice.BarcodeType.CODE39EV)
            {
                Width = 1;
            }
            if (!string.IsNullOrEmpty(barcodeCharset))
            {
                barcode = barcodeCharset + barcode;
            }

            EPOSPrintXMLHelper.PrintBarCode(this.EPOSPrintDocument, this.PrinterOperatorCode, positionInPoint, Width, barHeight, barcodeHRI, HRIFont, this.GetBarcodeTypeValueForPrintCommands(barcodeType, QRModel), barcode, comment);
        }

        /// <summary>
        /// QR codes skip the width override and charset prefix above; alignment, size and
        /// error-correction values go straight to the helper.
        /// </summary>
        public void SendPrintQRCodeCommand(byte QRModel, FiscalDevice.BarcodeType barcodeType, string barcode, int Alignment, int Dim, int ECor, string comment)
        {
            EPOSPrintXMLHelper.PrintQRCode(this.EPOSPrintDocument, this.PrinterOperatorCode, Alignment, Dim, ECor
                , this.GetBarcodeTypeValueForPrintCommands(barcodeType, QRModel), barcode, comment);
        }


        /// <summary>
        /// The payment description is converted with accents allowed before being added as a total
        /// row with pay.Amount.
        /// </summary>
        public void SendPrintRecTotalCommand(FiscalDevice.TmpPayment pay, int paymentType, int index, int justification, string commentPay)
        {
            EPOSPrintXMLHelper.PrintRecTotal(this.EPOSPrintDocument, this.PrinterOperatorCode, this.ConvertString(pay.Description, true), pay.Amount, paymentType, index, justification, commentPay);
        }

        /// <summary>
        /// Uses the same description conversion as SendPrintRecTotalCommand but emits an item
        /// adjustment tied to a department instead of a total row with an index.
        /// </summary>
        public void SendPrintRecItemAdjustment(FiscalDevice.TmpPayment pay, int paymentType, int department, int justification, string commentPay)
        {
            EPOSPrintXMLHelper.PrintRecItemAdjustment(this.EPOSPrintDocument, this.PrinterOperatorCode, this.ConvertString(pay.Description, true), pay.Amount, paymentType, department, justification, commentPay);
        }

        /// <summary>
        /// In this helper call the lottery code comes before the operator code, unlike the other
        /// print helpers.
        /// </summary>
        public void SendLotteryCodeCommand(string LotteryCode, string comment)
        {
            EPOSPrintXMLHelper.PrintLotteryCode(this.EPOSPrintDocument, LotteryCode, this.PrinterOperatorCode, comment);
        }

        /// <summary>
        /// The direct I/O row carries no operator code; cmd and data go into the document as given
        /// and are sent along with it when it is closed.
        /// </summary>
        public void SendDirectIOCommand(string cmd, string data, string comment)
        {
            EPOSPrintXMLHelper.PrintDirectIO(this.EPOSPrintDocument, cmd, data, comment);
        }
        #endregion

        #region FP90III status

        /// <summary>
        /// Calls the closing-number and turnover queries on every read. It returns true only when
        /// the device's NonWorkingPeriod is not PerformZReport, turnover is zero, and the current
        /// closing number exceeds lastPeriodClosingNumber. For example, last 41, current 42 and
        /// turnover 0 give true, while a turnover of 12.50 gives false.
        /// </summary>
        public bool maySkipPrinterFiscalReset
        {
            get
            {
                int actualClosingNumber = this.QueryClosingNumber();
                decimal actualTurnover = this.QueryFiscalTurnover();

                Trace.Trc("nonWorkingPeriod : {0}", FiscalDevice.MyInstance.NonWorkingPeriod);
                Trace.Trc("total : {0}", actualTurnover);
                Trace.Trc("lastPeriodClosingNumber : {0}", lastPeriodClosingNumber);
                Trace.Trc("actualClosingNumber : {0}", actualClosingNumber);
                Trace.Trc("PerformZReport : {0}", NonWorkingPeriod.PerformZReport);
                var firstCheck = FiscalDevice.MyInstance.NonWorkingPeriod != NonWorkingPeriod.PerformZReport && actualTurnover == 0 && lastPeriodClosingNumber < actualClosingNumber;
                Trace.Trc("a : {0}", firstCheck);
                var secondCheck = FiscalDevice.MyInstance.NonWorkingPeriod != NonWorkingPeriod.PerformZReport && actualTurnover == 0 && lastPeriodClosingNumber < actualClosingNumber;
                Trace.Trc("b : {0}", secondCheck);
                return FiscalDevice.MyInstance.NonWorkingPeriod != NonWorkingPeriod.PerformZReport
                            && actualTurnover == 0 && lastPeriodClosingNumber < actualClosingNumber;
            }
        }
        #endregion
    }
}
