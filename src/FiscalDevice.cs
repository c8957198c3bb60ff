/*
 * Drives a fiscal printer over a serial connection and also acts as its cash drawer, customer
 * display and slip/invoice printer, sending every request as a text frame of a command code,
 * usually the two-digit operator code, and fixed-width fields. The constructor reads the ini
 * parameters, CanInstantiate probes whether the attached device is a telematic recorder (setting
 * isTR), and InitPrinter must then store the business logic before any printing. Invoice output
 * goes through Print, which validates and calls PrintNotFiscalDocument, or through
 * OpenFiscalInvoice, which builds the header from transaction XML; both choose their command
 * sequence from isTR, ManagesDirectInvoices and IPAddress. The static MyInstance, isTR and the
 * invoice customer fields are state shared across these calls.
 */
#region namespaces

using System;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using System.Text;
using System.IO;
using System.Resources;
using System.Data;
using System.Windows.Forms;
using TCPOS.Serialization;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.DbHelper;
using TCPOS.FrontEnd.SharedClasses;
using TCPOS.Translation;
using TCPOS.Debug;
using TCPOS.Utilities;
using System.Linq;
using FiscalPrinterEpsonFP90III.Enums;
using TCPOS.FrontEnd.Devices.SharedClasses;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.FrontEnd.Devices.Interfaces;
using TCPOS.FrontEnd.Devices.FiscalPrinters;


#endregion

namespace FiscalPrinterEpsonFP90III
{
    #region class FiscalDevice

    public partial class FiscalDevice : FiscalPrinterBase, TCPOS.FrontEnd.Devices.Interfaces.IDrawer, TCPOS.FrontEnd.Devices.SharedInterfaces.IDisplay, TCPOS.FrontEnd.Devices.Interfaces.ISlipPrinter, IDisposable

    {
        /// <summary>
        /// Public status fields; IsConnectedDeviceTelematicRecorder reads SubStatus and TRType
        /// through MyInstance, so a SubStatus of NotAvailable forces isTR to false and an empty
        /// TRType forces it to true.
        /// </summary>
        public MainStatus MainStatus = MainStatus.InService;
        public SubStatus SubStatus = SubStatus.RTProgrammed;
        public NonWorkingPeriod NonWorkingPeriod = NonWorkingPeriod.NotAvailable;
        public string TRType = "M";
        public string rtWizardPasswd = string.Empty;
        public string rtWizardTimeout = string.Empty;
        /// <summary>
        /// Readonly, yet still assignable in the constructor, which clears it when the
        /// DisplayEnabled parameter is "false"; Display then returns at once.
        /// </summary>
        public readonly bool DisplayEnabled = true;
        private string _valueOfMfSwRelease = string.Empty;
        /// <summary>
        /// Cleared by the constructor when the InvoiceManagementDoc parameter is "false"; it picks
        /// which RT-mode branch PrintNotFiscalDocument runs.
        /// </summary>
        public readonly bool InvoiceManagementDoc = true;

        public Serializator serializator = new Serializator();
        Form formLogo = null;
        public object lockObj = new object();
        private bool _isPrintingInvoice = false;

        /// <summary>
        /// Reads every option from the ini section once; the options stay fixed for the life of the
        /// instance, and the last instance built becomes MyInstance.
        /// </summary>
        public FiscalDevice(DevManager owner, IniValue param) : base(owner)
        {
            Owner = owner;
            Name = "FP-90III";

            // The type is set to FP81II, which makes ManagesCreditNotesAndInvoices return true
            // whenever invoices are enabled and exempts Print from the 99-line invoice limit.
            valueOfType = PrinterType.FP81II;

            payments = new List<TmpPayment>();
            Utils = new FiscalDeviceUtils(this);


            // The PORT value is kept raw; Connect creates the serial connection only when it is
            // not empty.
            valueOfPortInitString = param.ValueOf(paramNamePort);

            // setting the printer operator code
            int operatorcodeConvertion;
            // A missing or non-numeric value leaves 0 after TryParse, which fails the range test,
            // so the default "01" stays; for example "7" becomes "07" and "13" is ignored.
            int.TryParse(param.ValueOf("Operator"), out operatorcodeConvertion);
            if (operatorcodeConvertion > 0 && operatorcodeConvertion <= 12)
            {
                //found valid operator code
                PrinterOperatorCode = operatorcodeConvertion.ToString("d2");
            }
            // int.Parse throws on a non-numeric Drawers value, so such an ini entry makes
            // construction fail; a missing entry gives 0.
            numDrawers = int.Parse(param.ValueOf("Drawers", "0"));
            

            // Only the exact text "true", in any case, enables the option; any other value leaves
            // it off, and the same rule holds for DirectInvoices and ForceInvoicesOldFW.
            if (param.ValueOf("PrintInvoices", "").ToLower() == "true")
            {
                ValueOfInvoicesEnabled = true;
            }

            if (param.ValueOf("DirectInvoices", "").ToLower() == "true") {
                Utils.Trc("Direct invoices enabled");
                _valueOfDirectInvoicesEnabled = true;
            }

            if (param.ValueOf("ForceInvoicesOldFW", "").ToLower() == "true")
            {
                _valueOfInvoicesForcedCompatibility = true;
            }

            if (param.ValueOf("DisplayEnabled", "true").ToLower() == "false")
            {
                DisplayEnabled = false;
            }
            // Unlike the flags above, this defaults to enabled and is off only when the value is
            // something other than "true".
            valueOfIsMultipleBarcodeEnabled = param.ValueOf("MultipleBarcodes", "true").ToLower() == "true";
            // Stored in a static field, so the last constructed device sets the value seen by
            // every instance.
            NearEndReceipts = SafeConvert.ToInt32(param.ValueOf("NearEndReceipts", "0"));
            Trace.Trc("NearEndReceipts {0}", NearEndReceipts);

            if (param.ValueOf("InvoiceManagementDoc", "true").ToLower() == "false")
            {
                Utils.Trc("Invoice Management Document enabled");
                InvoiceManagementDoc = false;
            }


            // Frames carry 40-character text fields; with 8 reserved, maxTextLength is 40 - 8 =
            // 32.
            CharsPerLine = 40;
            maxTextLength = CharsPerLine - 8;

            // Later code reads settings through this static reference rather than through this, so
            // with several instances the most recently constructed one's values are used.
            valueOfMyInstance = this;
            Utils.Log("Instantiated");
            Utils.Log("*** 4623 RT XML7 ***");
        }


        /// <summary>
        /// Runs Close when the garbage collector finalizes the instance; Dispose instead calls
        /// Disconnect.
        /// </summary>
        ~FiscalDevice()
        {
            Close();
        }

        #region properties

        public static FiscalDevice MyInstance
        {
            get { return valueOfMyInstance; }
        }

        /// <summary>
        /// True when direct invoices are configured, or when the firmware lacks indirect invoices
        /// and compatibility is not forced; for example DirectInvoices off, firmware flag set and
        /// ForceInvoicesOldFW off gives true.
        /// </summary>
        public override bool ManagesDirectInvoices
        {
            get { return DirectInvoicesEnabled || (FirmwareNotSupportInvoiceIndirect && !InvoicesForcedCompatibility); }
        }

        /// <summary>
        /// The setter also pushes the count into the VAT department manager, but only when the
        /// departmentizer and its manager already exist; assigned earlier, the value is only stored
        /// here.
        /// </summary>
        public int NumberOfVATGroups
        {
            get { return _valueOfNumberOfVATGroups; }
            set
            {
                _valueOfNumberOfVATGroups = value;
                if (DeviceVatDepartmentizer != null && DeviceVatDepartmentizer.myVatDepartmentManager != null)
                {
                    DeviceVatDepartmentizer.myVatDepartmentManager.NumberOfProgrammableDepartments = value;
                }
            }
        }

        /// <summary>
        /// Returns 0 digits when invoices are enabled but credit notes are not managed, and 15 in
        /// every other case, including invoices disabled.
        /// </summary>
        public override int ReturnTransactionsDigits
        {
            get { return (InvoicesEnabled && !ManagesCreditNotesAndInvoices()) ? 0 : 15; }
        }

        /// <summary>
        /// Returns false whenever invoices are disabled; otherwise FP81II and FP90III always
        /// qualify and any other type qualifies only with a registration number of 20000 or more.
        /// </summary>
        public bool ManagesCreditNotesAndInvoices()
        {
            if (InvoicesEnabled)
            {
                if (Type == PrinterType.FP81II || Type == PrinterType.FP90III)
                {
                    //Per FP81II non esiste il concetto di direct o no, e' sempre supportato!
                    return true;
                }

                if (RegistrationNumber > 19999)
                {
                    return true;
                }
            }
            return false;
        }

        public override bool ManagesFiscalInvoices
        {
            get { return InvoicesEnabled; }
        }

        public bool InvoicesEnabled
        {
            get { return ValueOfInvoicesEnabled; }
        }

        public bool DirectInvoicesEnabled
        {
            get { return _valueOfDirectInvoicesEnabled; }
        }

        public bool InvoicesForcedCompatibility
        {
            get { return _valueOfInvoicesForcedCompatibility; }
        }

        public bool IsMultipleBarcodeEnabled
        {
            get { return valueOfIsMultipleBarcodeEnabled; }
        }

        public PrinterType Type
        {
            get { return valueOfType; }
        }

        public string CpuSwRelease
        {
            get { return ValueOfCpuSwRelease; }
            set
            {
                ValueOfCpuSwRelease = value;
            }
        }

        public string MfSwRelease
        {
            get { return _valueOfMfSwRelease; }
        }

        /// <summary>
        /// Falls back to 3 when the release text does not parse as a decimal with invariant culture
        /// (the exception is swallowed); "4.005" gives 4.005, and a null text gives 0, as
        /// Convert.ToDecimal returns zero for null.
        /// </summary>
        public decimal CpuSwReleaseNumber
        {
            get
            {
                decimal cpuSwReleaseNumber = 3;
                try
                {
                    cpuSwReleaseNumber = Convert.ToDecimal(CpuSwRelease, CultureInfo.InvariantCulture);
                }
                catch { }

                return cpuSwReleaseNumber;
            }
        }

        /// <summary>
        /// Same parsing rule as CpuSwReleaseNumber, applied to the MF release string.
        /// </summary>
        public decimal MfSwReleaseNumber
        {
            get
            {
                decimal mfSwReleaseNumber = 3;
                try
                {
                    mfSwReleaseNumber = Convert.ToDecimal(MfSwRelease, CultureInfo.InvariantCulture);
                }
                catch { }

                return mfSwReleaseNumber;
            }
        }

        public int RegistrationNumber
        {
            get { return valueOfRegistrationNumber; }
        }

        public bool FirmwareNotSupportInvoiceIndirect
        {
            get { return valueOfFirmwareNotSupportInvoiceIndirect; }
        }

        /// <summary>
        /// Null in this class; OpenFiscalInvoice treats an empty address as the test connection and
        /// a non-empty one as production, so a derived class that overrides this changes which
        /// commands are sent.
        /// </summary>
        public virtual string IPAddress
        {
            get { return null; }
        }

        public virtual string PortInitString
        {
            get { return valueOfPortInitString; }
        }



        /// <summary>
        /// These internal accessors expose protected base-class members and ConvertString to other
        /// classes in the assembly.
        /// </summary>
        internal DevManager InternalOwner
        {
            get { return Owner; }
        }

        internal string InternalName
        {
            get { return Name; }
        }

        internal int InternalCharsPerLine
        {
            get { return CharsPerLine; }
        }

        internal List<StringBuilder> InternalPagesBuffer
        {
            get { return pagesBuffer; }
        }

        internal string InternalConvertString(string line, bool useAccent)
        {
            return ConvertString(line, useAccent);
        }

        #endregion

        #region fields

        /// <summary>
        /// Default timeout passed to SendFrame; drawer, invoice-parameter and display calls pass
        /// 10000 or 15000 instead.
        /// </summary>
        public const int MyTimeOut = 5000;

        private int _valueOfNumberOfVATGroups;
        internal bool ValueOfInvoicesEnabled;
        private bool _valueOfDirectInvoicesEnabled;
        private bool _valueOfInvoicesForcedCompatibility;
        private bool valueOfIsMultipleBarcodeEnabled;
        internal PrinterType valueOfType;
        private string ValueOfCpuSwRelease;
        private int valueOfRegistrationNumber;
        internal bool valueOfFirmwareNotSupportInvoiceIndirect;
        protected string valueOfPortInitString;

        /// <summary>
        /// Static, so it is shared by all instances and overwritten by each constructor.
        /// </summary>
        public static int NearEndReceipts;
        public string serializatorFileName;

        protected XmlDocument ePOSPrintDocument;

        private string invoiceCustomerDenomination;
        private string invoiceCustomerAddress1;
        private string invoiceCustomerAddress2;
        private string invoiceCustomerVatNumber;
        private string invoiceCustomerFiscalCode;
        /// <summary>
        /// Set by OpenFiscalInvoice from the transaction XML and, for indirect invoices, replaced
        /// by the number read back from the printer's answer.
        /// </summary>
        private int invoiceNum;

        /// <summary>
        /// Assigned in the constructor; see MyInstance.
        /// </summary>
        private static FiscalDevice valueOfMyInstance;

        protected int afterPaymentTextLine;
        protected decimal _subtotal;
        protected int _lastArticleDepartment;
        public int calculateTransNum;
        protected List<TmpPayment> payments;

        public const string attrNameType = "type";
        public const string attrValueTypeEAN = "ean";
        public const string attrValueTypeUPC = "upc";
        public const string attrValueTypeUPCA = "upc-a";
        public const string attrValueTypeUPCE = "upc-e";
        public const string attrValueTypeITF = "itf";
        public const string attrValueTypeCodaBAR = "codabar";
        public const string attrValueTypeUPCAEV = "upc-aev";
        public const string attrValueTypeUPCEEV = "upc-eev";
        public const string attrValueTypeEANEV = "eanev";
        public const string attrValueTypeCode39EV = "code39ev";
        public const string attrValueTypeITFEV = "itfev";
        public const string attrValueTypeCodaBAREV = "codabarev";
        public const string attrValueTypeCode93EV = "code93ev";
        public const string attrValueTypeCode93 = "code93";
        public const string attrValueTypeCode128EV = "code128ev";
        public const string attrValueTypeCode128 = "code128";
        public const string attrValueTypeQRCode = "qr";
        public const string attrValueTypeQRCode1 = "qrcode1";
        public const string attrValueTypeQRCode2 = "qrcode2";
        public const string attrNameHRI = "hri";
        public const string attrNamePOS = "pos";
        public const string attrNameHeight = "height";
        public const string attrNameHriFont = "hrifont";
        public const string attrNameAlignment = "alignment";
        public const string attrNameDim = "dim";
        public const string attrNameECor = "ecor";
        public const string attrNameCharSet = "charsset";

        internal MemoryStream escModeBuffer;

        protected const byte ba = 97;
        protected const byte bSlash = 92;
        protected const byte bCR = 13;
        protected const byte bEsc = 27;
        protected const byte bf = 102;
        protected const byte bGS = 29;
        protected const byte bh = 104;
        protected const byte bH = 72;
        protected const byte bk = 107;
        protected const byte bLF = 10;
        protected const byte bw = 119;
        protected const byte bSelectCharSet = 123;
        protected const byte bCharsetA = 65;
        protected const byte bCharsetB = 66;
        protected const byte bCharsetC = 67;
        protected const byte bParenthesis = 40;
        protected const byte bSnail = 64;
        protected const byte b2DTypeQRCode = 49;
        protected const byte b2DFuncSetModel = 65;
        protected const byte b2DModel1 = 49;
        protected const byte b2DModel2 = 50;
        protected const byte b2DFuncModuleWidth = 67;
        protected const byte b2DFuncStoreData = 80;
        protected const byte b2DFuncPrintStoredData = 81;
        protected const byte b2DFuncSetErrorCorrectionLevel = 69;
        protected const byte b2DErrorCorrectionLow = 48;
        protected const byte b2DErrorCorrectionMiddleLow = 49;
        protected const byte b2DErrorCorrectionMiddleHigh = 50;
        protected const byte b2DErrorCorrectionHigh = 51;

        internal const string cmdQueryFlag = "421443";
        internal const string cmdSetFlag = "401443";
        internal const string flagValueLocked = "1";
        internal const string flagValueUnLocked = "0";
        internal int lastPeriodClosingNumber;

        protected const string cmdReadGrandTotalRefunds = "205102";
        protected const string cmdGetDailyData = "2050";
        protected const string cmdReadGrandTotal = "2052";
        protected const string cmdBeginFiscalReceipt = "1085";
        protected const string cmdBeginNonFiscalReceipt = "1063";

        public VATDepartmentizer DeviceVatDepartmentizer;
        public FiscalDeviceUtils Utils;
        internal BLogic BL;

        #endregion

        #region drawer

        /// <summary>
        /// Number of virtual drawers defined in ini file.
        /// </summary>
        private readonly int numDrawers; //virtual drawers

        /// <summary>
        /// Count of virtual drawers from the Drawers parameter; Open sends the same frame whatever
        /// drawer number is asked for.
        /// </summary>
        public int NumDrawers
        {
            get { return numDrawers; }
        }

        /// <summary>
        /// Queries the printer status with the operator code and reads single characters of the
        /// reply; a null reply or one shorter than 19 characters yields false before any index is
        /// read.
        /// </summary>
        public bool IsOpen()
        {
            //check for open drawers
            string retName = string.Format("{0}: " + Trl.T("Printer operator") + " {1} " + Trl.T("IsOpen (drawer)"),
                Name, PrinterOperatorCode);


            string cmdReadStatus = "1074" + PrinterOperatorCode;
            string answer;
            // The reply must reach index 18, hence the length test below.
            MyConnection.SendFrame(cmdReadStatus, out answer, MyTimeOut, retName);
            //16 position is dynamic status
            //18 position is drawer status: '0' closed

            if (answer == null || answer.Length < 19)
                return false;

                // When the dynamic status character is '0', the base-class retry counter is reset
                // to 1 and the near flag is cleared, as a side effect of this query.
                if (answer[16] == '0')
                {
                    MaxRetrycounter = 1;
                    FlagRispostaNear = false;
                }


                // The result is true exactly when the character at index 18 is '0'.
                return answer[18] == '0';


        }

        /// <summary>
        /// Sends the drawer command with a 10000 timeout; the reply is not checked, so a printer
        /// error is not reported to the caller.
        /// </summary>
        public void Open(int drawerNum)
        {
            string answer;

            MyConnection.SendFrame("1050" + PrinterOperatorCode, out answer, 10000,
                string.Format("{0}: " + Trl.T("Printer operator") + " {1} " + Trl.T("Open (Drawer)"), Name, PrinterOperatorCode));
        }

        /// <summary>
        /// Explicit interface member with an empty body, so closing the drawer through IDrawer
        /// sends nothing to the printer.
        /// </summary>
        void TCPOS.FrontEnd.Devices.Interfaces.IDrawer.Close()
        {
        }
        #endregion

        #region display and keypad

        /// <summary>
        /// Sends both display lines in one frame; nothing is sent when the display is disabled or
        /// no connection exists yet.
        /// </summary>
        public void Display(string line1, string line2)
        {
            if (DisplayEnabled == false)
            {
                return;
            }
            if (MyConnection != null)
            {
                string retName = string.Format("{0}: " + Trl.T("Print operator") + " {1} " + Trl.T("Display"), Name,
                    PrinterOperatorCode);

                // The frame is the command, the operator code, a "1", the two converted lines back
                // to back and a trailing "00"; ConvertString's output fixes each line's width.
                string cmd =
                    "1062" + PrinterOperatorCode + "1" + ConvertString(line1, false) + ConvertString(line2, false) + "00";
                string asw;
                MyConnection.SendFrame(cmd, out asw, 15000, retName);
            }
        }

        #endregion

        #region printing

        /// <summary>
        /// Returns false, sending nothing, unless fiscal invoices are enabled; otherwise it voids
        /// open bills, decodes the document into pagesBuffer, checks it and prints it through
        /// PrintNotFiscalDocument.
        /// </summary>
        public virtual bool Print(TCPOS.FrontEnd.Devices.SharedInterfaces.SlipPrinterPrinterData docData)
        {
            var RetVal = false;
            if (ManagesFiscalInvoices)
            {

                // Runs before any document check, so open bills are voided even when the document
                // is rejected below.
                VoidOpenBills();

                if (docData.Type == SlipPrinterPrinterData.PrintType.FiscalDocument)
                {
                    // A fiscal ereceipt can not be requested at a later moment.
                    Owner.MsgError(Trl.T("La stampante non gestisce le ricevute fiscali, modificare la tipologia del documento."));
                    // Fiscal receipt documents are refused here; only other document types
                    // continue to invoice printing.
                    return false;
                }

                Decode(docData.Data);

                // A maximum of 99 lines are allowed for fiscal printers that don't manage invoices.
                var totalLines = 0;

                // Each page is split on '\n', so a page ending in a newline counts one extra empty
                // line toward the limit.
                foreach (var sb in pagesBuffer)
                {
                    totalLines += sb.ToString().Split('\n').Length;
                }

                // Same parse as CpuSwReleaseNumber: text that does not parse leaves 3, which is
                // below 4.005, so the limit applies.
                var cpuSwReleaseNumber = (decimal)3;
                try
                {
                    cpuSwReleaseNumber = Convert.ToDecimal(CpuSwRelease, CultureInfo.InvariantCulture);
                }
                catch { }

                // The 99-line limit applies only to types other than FP81II and FP90III with a CPU
                // release below 4.005; 120 lines on release 4.001 are rejected, the same lines on
                // 4.005 are printed.
                if ((Type != PrinterType.FP81II && Type != PrinterType.FP90III) &&
                    (totalLines > 99 && cpuSwReleaseNumber < (decimal)4.005))
                {
                    Utils.Trc("{0}: Numero massimo di righe consentite per la fattura superato (Massimo 99 Righe),\nla fattura non può essere stampata.", Name);
                    Owner.MsgError(Trl.T("La transazione contiene troppi articoli.\nLa stampa della fattura non è possibile."));
                    return false;
                }

                if (BL.PPM.UsePrepayCountrySpecialRules)
                {
                    // With the prepay country rules the taxable amount replaces the total, and
                    // that value sets the sign test below and the amount sent when the invoice
                    // opens.
                    docData.Total = docData.TotalTaxableAmount;
                }

                // A negative total skips every printer command, yet the method still returns true.
                if (docData.Total >= 0)
                {
                    // Open invoice

                    // Get invoice parameters
                    string cmd = "4225";
                    string asw;

                    // The reply is used twice: to detect errors that forbid invoicing and to
                    // compare the current parameter block with the required one.
                    MyConnection.SendFrame(cmd, out asw, 10000, Trl.T("Query printer for invoice parameters"));
                    if (asw != null && asw.StartsWith("ERR"))
                    {
                        // The two characters at indexes 5 and 6 of an "ERR" reply are parsed as
                        // the error code; 16 and 34 abort with false, and any other code lets
                        // printing continue.
                        int err = int.Parse(asw.Substring(5, 2));
                        if (err == 16 ||    //Invoice already started
                            err == 34)      //Operator not enabled to print invoices
                        {
                            return false;
                        }
                    }

                    // Set invoice parameters: printer must be OFF
                    string invoiceParameters = "99051" + new string(' ', 14);
                    // The parameters are rewritten only when the reply, from index 8 on, differs
                    // from the 19-character block built above, so a printer already set up needs
                    // no write.
                    if (asw != null && asw.Substring(8) != invoiceParameters)
                    {
                        cmd = "40250001" + invoiceParameters;
                        MyConnection.SendFrame(cmd, out asw, 10000,
                            Trl.T("Setting invoicing parameters in printer"));
                    }

                    // Open and close a not fiscal document
                    PrintNotFiscalDocument(docData,
                        string.Format("Printer operator {0} opening fiscal document (invoice)", PrinterOperatorCode),
                        string.Format("Printer operator {0} close invoice", PrinterOperatorCode));
                }
                RetVal = true;
            }
            return RetVal;
        }

        /// <summary>
        /// Prints the decoded pages as an invoice; with isTR false it opens, fills, totals and
        /// closes a document with classic commands, and in RT mode it either prints the lines
        /// through PrintNonFiscalLines or fills the invoice's text slots and issues it by number.
        /// </summary>
        public virtual void PrintNotFiscalDocument(SlipPrinterPrinterData docData, String commentOpen, String commentClose)
        {
            string cmd, asw;
            if (isTR == false)
            {
                // The amount is Total × 100 formatted to 9 digits, so 12.50 gives "000001250"; the
                // last four characters are "0000" for direct or forced-compatibility invoices and
                // "4000" for deferred ones.
                if (ManagesDirectInvoices || InvoicesForcedCompatibility)
                {
                    //fp8 invoiceindirect or direct
                    cmd = string.Format("109501{0:000000000}0000", docData.Total * 100);
                }
                else
                {
                    //fp8 invoice in deferred (document)
                    cmd = string.Format("109501{0:000000000}4000", docData.Total * 100);
                }

                MyConnection.SendFrame(cmd, out asw, FiscalDevice.MyTimeOut, Trl.T(commentOpen));

                // Add invoice to payment
                foreach (StringBuilder sb in pagesBuffer)
                {
                    foreach (string line in sb.ToString().Split('\n'))
                    {
                        PrintNonFiscalText(line);
                    }
                }

                // The amount and close frames are sent in this order after the lines, each with
                // the operator code and "0000".
                cmd = "1096" + PrinterOperatorCode + "0000";

                MyConnection.SendFrame(cmd, out asw, FiscalDevice.MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print invoice amount"),
                    PrinterOperatorCode));

                // Close invoice
                cmd = "1097" + PrinterOperatorCode + "0000";
                MyConnection.SendFrame(cmd, out asw, 10000, Trl.T(commentClose));
            }
            else
            {
                // Reads InvoiceManagementDoc from MyInstance, the last constructed device, not
                // from this instance.
                if (MyInstance.InvoiceManagementDoc)
                {
                    //epson RT inserimento linee fattura
                    foreach (StringBuilder sb in pagesBuffer)
                    {
                        string[] lns = sb.ToString().Split('\n');
                        // PrintNonFiscalLines gets the width of the longest line on the page,
                        // computed fresh for each page.
                        int maxLineSize = 0;

                        for (int i = 0; i < lns.Length; i++)
                        {
                            if (lns[i].Length > maxLineSize) maxLineSize = lns[i].Length;
                        }

                        PrintNonFiscalLines(lns, maxLineSize);
                    }

                    string sql = string.Format("select rt_enable_double_invoice from rt_setup where id = 1");

                    int invoiceDoubleCode = 0;
                    DataTable dt;
                    // The duplicate-invoice setting comes from the central database when online
                    // and from the local one otherwise.
                    if (BL.DB.Online)
                    {
                        dt = BL.DB.CentralDbSelectDataTable(sql);
                    }
                    else
                    {
                        dt = BL.DB.ExecuteDataTable(sql);
                    }

                    // An empty result leaves the code at 0, so the invoice is printed once.
                    if (dt.Rows.Count > 0)
                    {
                        invoiceDoubleCode = SafeConvert.ToInt32(dt.Rows[0]["rt_enable_double_invoice"]);

                        // A value of 1 prints every page a second time, with the same per-page
                        // width rule.
                        if (invoiceDoubleCode == 1) // 1 equals to 2xINV
                        {
                            foreach (StringBuilder sb in pagesBuffer)
                            {
                                string[] lns = sb.ToString().Split('\n');
                                int maxLineSize = 0;

                                for (int i = 0; i < lns.Length; i++)
                                {
                                    if (lns[i].Length > maxLineSize) maxLineSize = lns[i].Length;
                                }

                                PrintNonFiscalLines(lns, maxLineSize);
                            }
                        }
                    }
                }
                else
                {
                    string ans = string.Empty;

                    cmd = string.Format(
                        "401517000" //No esercente
                        );

                    // The same frame is sent again just below under a different trace label; the
                    // replies are not checked.
                    MyConnection.SendFrame(cmd, out ans, FiscalDevice.MyTimeOut, Trl.T("No esercente"));

                    string addText = "";
                    MyConnection.SendFrame(cmd, out ans, FiscalDevice.MyTimeOut, Trl.T("Adding additional description"));
                    foreach (StringBuilder sb in pagesBuffer)
                    {
                        string[] lns = sb.ToString().Split('\n');
                        int maxLineSize = 0;
                        for (int i = 0; i < lns.Length; i++)
                        {
                            if (lns[i].Length > maxLineSize) maxLineSize = lns[i].Length;
                        }

                        string customerNameString = string.Empty;
                        string customerAddress1String = string.Empty;
                        string customerAddress2String = string.Empty;
                        string vatNumberString = string.Empty;
                        string fiscalCodeString = string.Empty;
                        /*
                         * Invoice Lines Section Items
                         */
                        int position = 0;
                        int iInvoice = 0;

                        foreach (string ln in lns)
                        {
                            position++;
                            if (position < 6)
                            {
                                // RIGHE Intestazione
                                addText = "";
                                addText = ln;
                                addText = addText.PadRight(40);
                                string num = String.Format("{0}", position.ToString("00"));
                                // For the third line this builds "107801503" + "01" + the text;
                                // PadRight(40) pads short text but does not shorten longer text.
                                cmd = string.Format("1078015{0}01{1}", num, addText);
                                MyConnection.SendFrame(cmd, out ans, FiscalDevice.MyTimeOut,
                                    Trl.T("Adding additional description"));
                            }
                            else
                            {
                                iInvoice++;
                                addText = "";
                                ans = string.Empty;

                                var comNum = "6";
                                string comPos = "";
                                string[] commandTextBuild = new string[1];
                                commandTextBuild[0] = "";
                                string doc = "01";
                                string lf = "1";
                                int rtCommand = 1078;

                                comPos = iInvoice.ToString("00");

                                if (iInvoice < 6)
                                {
                                    // RIGHE cliente
                                    addText = ln;
                                    addText = addText.PadRight(40);
                                    // Concatenates "1078", "01", "6", the two-digit slot, "0" and
                                    // "1", so the seventh line of a page becomes "10780160201" +
                                    // its padded text, the same layout as the header frame with 6
                                    // in place of 5.
                                    commandTextBuild[0] = rtCommand + doc + comNum + comPos+ "0" + lf + addText;
                                    MyConnection.SendFrame(commandTextBuild[0], out ans, FiscalDevice.MyTimeOut,
                                        Trl.T("Customer info"));
                                }
                            }
                        }
                    }

                    // The invoice is issued using the number from the current transaction, which
                    // must already be set.
                    var invoiceIndexFile = BL.CurrentTransaction.InvoiceNum;

                    // The number is padded to five digits, so invoice 37 gives "10520100037".
                    cmd = string.Format("1052"
                        + "01"
                        + "{0:00000}" //Invoice Number, left pad zeroes
                        , invoiceIndexFile);

                    MyConnection.SendFrame(cmd, out asw, FiscalDevice.MyTimeOut, Trl.T(commentOpen));
                }
            }
        }

        /// <summary>
        /// Builds and opens an invoice from the transaction XML: it collects customer data and
        /// lender lines, checks and sets the printer's invoice parameters, sends the header text
        /// slots, then opens a direct invoice or an indirect one followed by a fiscal receipt.
        /// </summary>
        protected override void OpenFiscalInvoice(XmlNode node, string voidCode, int transNum)
        {
            string cmd;

            List<string> customerInfo = new List<string>();
            // invoice-num must be present and numeric; Convert.ToInt32 throws otherwise.
            invoiceNum = Convert.ToInt32(node.SelectSingleNode("transaction/invoice-num").InnerText);
            string suffix = node.SelectSingleNode("transaction/invoice-suffix")?.InnerText;
            XmlNodeList trans_items = node.SelectNodes("trans-item[@type='customer-fiscal-data']");

            if (trans_items != null)
            {
                // With several customer-fiscal-data items each one overwrites the fields, so the
                // last wins; the fields are only assigned here, so without such an item they keep
                // whatever an earlier invoice set.
                foreach (XmlNode item in trans_items)
                {
                    // Concatenating a null InnerText gives an empty part, so a missing name still
                    // yields " surname" padded to 40 characters.
                    string invCustomerDen = item.SelectSingleNode("name")?.InnerText + " " + item.SelectSingleNode("surname")?.InnerText;
                    invoiceCustomerDenomination = invCustomerDen.PadRight(40);
                    string invCustomerAddress1 = item.SelectSingleNode("resid-street")?.InnerText + " " + item.SelectSingleNode("resid-zip")?.InnerText;
                    invoiceCustomerAddress1 = invCustomerAddress1.PadRight(40);
                    string invCustomerAddress2 = item.SelectSingleNode("resid-city")?.InnerText + " (" + item.SelectSingleNode("resid-district")?.InnerText + ") " + item.SelectSingleNode("resid-country")?.InnerText;
                    invoiceCustomerAddress2 = invCustomerAddress2.PadRight(40);
                    // Here the null-conditional operator covers PadRight too, so a missing node
                    // leaves the field null and the IsNullOrEmpty checks below skip it.
                    invoiceCustomerVatNumber = item.SelectSingleNode("fiscal-vat-number")?.InnerText.PadRight(40);
                    invoiceCustomerFiscalCode = item.SelectSingleNode("fiscal-code")?.InnerText.PadRight(40);
                }
            }

            XmlNode lenderLines = node.SelectSingleNode("transaction/lender-lines");
            if (lenderLines != null)
            {
                int valueControl = 0;
                // valueControl counts every child, empty ones included, so only non-empty text
                // among the first five children is kept; an empty second child still uses up
                // position 2.
                foreach (XmlNode item in lenderLines)
                {
                    valueControl++;
                    if (String.IsNullOrEmpty(item.InnerText) == false)
                    {
                        if (valueControl < 6)
                        {
                            customerInfo.Add(item.InnerText);
                        }
                    }
                }
            }

            CleanOpenBills(node, -1);

            cmd = "4225"; //Richiedi Informazioni soggetto cliente

            string previousAnswerCmd;

            // Any error reply other than 16 or 34 is treated like no reply: startInvNum becomes 0
            // and the parameters are not rewritten.
            MyConnection.SendFrame(cmd, out previousAnswerCmd, 10000, Trl.T("Query printer for invoice parameters"));
            if (previousAnswerCmd != null && previousAnswerCmd.StartsWith("ERR"))
            {
                int err = int.Parse(previousAnswerCmd.Substring(5, 2));
                if (err == 16 ||    //Invoice already started
                    err == 34)      //Operator not enabled to print invoices
                {
                    return;
                }
                previousAnswerCmd = null; // any other error: no invoice parameters read, as with no answer
            }

            // Characters 4 to 7 of the reply hold the printer's invoice index; a reply whose
            // characters there are "0012" gives 12.
            int startInvNum = previousAnswerCmd != null ? Convert.ToInt32(previousAnswerCmd.Substring(4, 4)) : 0; // 4 to 7 is the length of Invoice Index

            // Set invoice parameters: printer must be OFF
            string invoiceParameters = "99051" + new string(' ', 14);
            // The parameters are also rewritten when the transaction's invoice number is below the
            // printer's index, for example invoice 10 against index 12.
            if (previousAnswerCmd != null && (previousAnswerCmd.Substring(8) != invoiceParameters || invoiceNum < startInvNum))
            {
                cmd = "40250001" + invoiceParameters; //SET DATI ESERCENTE

                MyConnection.SendFrame(cmd, out previousAnswerCmd, 10000, Trl.T("Setting invoicing parameters in printer"));
            }                  

            // Set before any header frame is sent and not cleared in this method.
            _isPrintingInvoice = true;
            cmd = string.Format(
                "401519001" //Richiesta stampa logo
                );

            string ans;

            MyConnection.SendFrame(cmd, out ans, FiscalDevice.MyTimeOut, Trl.T("Logo"));

            int invoiceIndexFile = 1;

            // customerInfo holds at most five entries, so the i > 5 guard is never reached; slots
            // are numbered 01 to 05, and the second entry becomes "107801502" + "01" + its padded
            // text.
            for (var i = 0; i < customerInfo.Count; i++)
            {
                if (i > 5) break;
                string addText = "";
                addText = customerInfo[i];
                addText = addText.PadRight(40);
                cmd = "1078015{0:00}01{1}";
                // insert custom text into invoice only in test connection
                if (string.IsNullOrEmpty(MyInstance.IPAddress))
                {
                    MyConnection.SendFrame(string.Format(cmd, invoiceIndexFile, addText), out ans, FiscalDevice.MyTimeOut,
                        Trl.T("Invoice text"));
                }

                invoiceIndexFile++;
            }

            int invoiceIndexFileCompAnagr = 1;

            // Customer data uses its own slot numbers, advanced only for fields present, so with
            // no first address line the second one takes slot 02.
            cmd = "1078016{0:00}01{1}";

            if (!string.IsNullOrEmpty(invoiceCustomerDenomination))
            {
                // insert custom text into invoice only in test connection
                if (string.IsNullOrEmpty(MyInstance.IPAddress))
                {
                    MyConnection.SendFrame(string.Format(cmd, invoiceIndexFileCompAnagr, invoiceCustomerDenomination), out ans, FiscalDevice.MyTimeOut,
                        Trl.T("Invoice text"));
                }
                invoiceIndexFileCompAnagr++;
            }

            if (!string.IsNullOrEmpty(invoiceCustomerAddress1))
            {
                // insert custom text into invoice only in test connection
                if (string.IsNullOrEmpty(MyInstance.IPAddress))
                {
                    MyConnection.SendFrame(string.Format(cmd, invoiceIndexFileCompAnagr, invoiceCustomerAddress1), out ans, FiscalDevice.MyTimeOut,
                        Trl.T("Invoice text"));
                }
                invoiceIndexFileCompAnagr++;
            }

            if (!string.IsNullOrEmpty(invoiceCustomerAddress2))
            {
                // insert custom text into invoice only in test connection
                if (string.IsNullOrEmpty(MyInstance.IPAddress))
                {
                    MyConnection.SendFrame(string.Format(cmd, invoiceIndexFileCompAnagr, invoiceCustomerAddress2), out ans, FiscalDevice.MyTimeOut,
                            Trl.T("Invoice text"));
                }
                invoiceIndexFileCompAnagr++;
            }

            if (!string.IsNullOrEmpty(invoiceCustomerVatNumber))
            {
                // insert custom text into invoice only in test connection
                if (string.IsNullOrEmpty(MyInstance.IPAddress))
                {
                    MyConnection.SendFrame(string.Format(cmd, invoiceIndexFileCompAnagr, invoiceCustomerVatNumber), out ans, FiscalDevice.MyTimeOut,
                        Trl.T("Invoice text"));
                }
                invoiceIndexFileCompAnagr++;
            }

            if (!string.IsNullOrEmpty(invoiceCustomerFiscalCode))
            {
                // insert custom text into invoice only in test connection
                if (string.IsNullOrEmpty(MyInstance.IPAddress))
                {
                    MyConnection.SendFrame(string.Format(cmd, invoiceIndexFileCompAnagr, invoiceCustomerFiscalCode), out ans, FiscalDevice.MyTimeOut,
                        Trl.T("Invoice text"));
                }
                invoiceIndexFileCompAnagr++;
            }

            //Direct invoice
            if (ManagesDirectInvoices)
            {
                // execute the insert direct method only in production environment
                if (!string.IsNullOrEmpty(MyInstance.IPAddress))
                {
                    // Rows are added in a fixed order and empty fields are left out, so the array
                    // can have zero to five entries.
                    List<string> invoiceCustomerRows = new List<string>();

                    if (!string.IsNullOrEmpty(invoiceCustomerDenomination))
                        invoiceCustomerRows.Add(invoiceCustomerDenomination);

                    if (!string.IsNullOrEmpty(invoiceCustomerAddress1))
                        invoiceCustomerRows.Add(invoiceCustomerAddress1);

                    if (!string.IsNullOrEmpty(invoiceCustomerAddress2))
                        invoiceCustomerRows.Add(invoiceCustomerAddress2);

                    if (!string.IsNullOrEmpty(invoiceCustomerVatNumber))
                        invoiceCustomerRows.Add(invoiceCustomerVatNumber);

                    if (!string.IsNullOrEmpty(invoiceCustomerFiscalCode))
                        invoiceCustomerRows.Add(invoiceCustomerFiscalCode);

                    OpenDirectInvoice(invoiceNum.ToString(), invoiceCustomerRows.ToArray(), customerInfo.ToArray(), "open direct invoice");
                }
                else
                {
                    // PrinterOperatorCode is a string, so the "00" format has no effect and its
                    // stored two digits are used; invoice 42 with operator "01" gives
                    // "10890100042".
                    cmd = string.Format("1089" //Emetti fattura diretta
                    + "{0:00}" //Operator code (01..12)
                    + "{1:00000}" //Invoice number (in the mask...)
                    , PrinterOperatorCode, invoiceNum);
                    MyConnection.SendFrame(cmd, out ans, FiscalDevice.MyTimeOut, Trl.T("Open invoice ") + invoiceNum);
                }

            }
            else
            {
                //Indirect invoice (same as old fp8)
                cmd = string.Format("1052" //Stampa output intermedio fattura
                    + "{0:00}" //Printer Operator
                    + "{1:0000}" //Invoice number (in the mask...)
                    , PrinterOperatorCode, invoiceNum);

                MyConnection.SendFrame(cmd, out ans, FiscalDevice.MyTimeOut, Trl.T("Print non direct invoice"));

                // When the reply is long enough, characters 16 to 19 replace invoiceNum, so the
                // printer's own number wins over the one from the XML.
                if (ans != null && ans.Length > 19)
                {
                    invoiceNum = Convert.ToInt32(ans.Substring(16, 4));
                }
                // Open must come before Begin; together they leave a fiscal receipt ready for the
                // invoice's sale lines.
                OpenFiscalReceipt(string.Format("{0}: printer operator {1} open fiscal bill", Name, PrinterOperatorCode));
                BeginFiscalReceipt(string.Format("{0}: printer operator {1} begin fiscal bill", Name, PrinterOperatorCode));

            }
        }

        /// <summary>
        /// Moves the print cursor right by appending spaces, each as wide as FontWidth ×
        /// WidthFactor, until the cursor reaches the target.
        /// </summary>
        protected override void SetPosition(float pixel)
        {
            string s = "";

            // The 0.001 margin keeps float error from adding one space too many; with cursor 0,
            // width 12, factor 1 and target 36 the loop stops after 3 spaces, at 36.
            pixel -= 0.001f;
            float cp = CursorPosition;
            while (cp < pixel)
            {
                s += " ";
                cp += FontWidth * WidthFactor;
            }
            // All the spaces go out in one AddString call; a target at or left of the cursor adds
            // none.
            AddString(ref s);
        }



        #endregion

        #region instantiation


        /// <summary>
        /// The device is usable only when the parameters contain PORT and the attached device is
        /// not a telematic recorder; the recorder probe runs only when PORT is present.
        /// </summary>
        public override bool CanInstantiate(TCPOS.Utilities.IniValue param)
        {
            return (PerformInstantiationCheck(param.Parameters.Contains(paramNamePort) && !IsConnectedDeviceTelematicRecorder(param)));
        }
        /// <summary>
        /// On success this connects again after the probe, so the connection is left open for
        /// InitPrinter.
        /// </summary>
        protected bool PerformInstantiationCheck(bool canInstantiate)
        {
            if (canInstantiate)
            {
                Connect();
            }
            return canInstantiate;
        }


        /// <summary>
        /// Sets the isTR field as a side effect, which PrintNotFiscalDocument later reads; the
        /// connection is opened for the probe and closed again before returning.
        /// </summary>
        public bool IsConnectedDeviceTelematicRecorder(TCPOS.Utilities.IniValue param)
        {
            Connect();
            try
            {

                bool dailyOpen;
                int numberOfSentFiles;
                int numberOfOldFiles;
                int numberOfRejectedFiles;

                // GetTRStatus's result is then cleared when MyInstance reports SubStatus
                // NotAvailable.
                isTR = FiscalTelematicRecorder.GetTRStatus(MyConnection, PrinterOperatorCode, out dailyOpen, out numberOfSentFiles, out numberOfOldFiles, out numberOfRejectedFiles);
                isTR = isTR && (MyInstance.SubStatus != SubStatus.NotAvailable);

                Utils.Trc("isTelematicRecorder: {0}", isTR);

                // An empty TRType overrides the probe and reports a recorder.
                if (String.IsNullOrEmpty(MyInstance.TRType))
                {
                    Utils.Trc("-- Error!!! Forced Kernel RT --");
                    isTR = true;
                }


            }
            catch
            {
                Disconnect();
            }
            finally
            {
                Disconnect();
            }
            return isTR;
        }


        #endregion instantiation

        #region communication

        /// <summary>
        /// Created lazily by Connect; null until a non-empty port string is present.
        /// </summary>
        public BaseDeviceConnection MyConnection;
        protected const string paramNamePort = "PORT";
        protected const string paramNameAddress = "ADDRESS";

        protected string _vatId = string.Empty;
        /// <summary>
        /// Two-digit operator code inserted into most frames; the constructor replaces it only with
        /// a valid value from 1 to 12.
        /// </summary>
        internal string PrinterOperatorCode = "01";

        /// <summary>
        /// Creates the serial connection once, when a port string exists, and reopens it on later
        /// calls if it has been closed; with no port string it does nothing.
        /// </summary>
        public virtual void Connect()
        {
            if (MyConnection == null && !string.IsNullOrEmpty(PortInitString))
            {
                MyConnection = new SerialBaseDeviceConnection(Owner, Name, valueOfPortInitString);
            }
            if (MyConnection != null && !MyConnection.IsOpen)
            {
                MyConnection.Open();
            }
        }

        /// <summary>
        /// Closes but keeps the connection object, so a later Connect reopens the same one.
        /// </summary>
        public virtual void Disconnect()
        {
            if (MyConnection != null)
            {
                MyConnection.Close();
            }
        }

        public virtual void Dispose()
        {
            Disconnect();
        }
        #endregion communication

        /// <summary>
        /// Starts as true, so until IsConnectedDeviceTelematicRecorder has run,
        /// PrintNotFiscalDocument takes the RT branch.
        /// </summary>
        internal bool isTR = true;

        /// <summary>
        /// BL must be stored before Print or PrintNotFiscalDocument runs, since both read it; the
        /// connection is opened before InitFiscalDevice so that it can talk to the printer.
        /// </summary>
        public virtual void InitPrinter(BLogic bl)
        {
            BL = bl;
            Connect();
            InitFiscalDevice();

        }

    }
    #endregion

}
