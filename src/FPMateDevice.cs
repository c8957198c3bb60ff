/*
 * Adapts the FP-Mate network printer to the FiscalDevice base by forwarding nearly every receipt
 * operation to one NetworkCommandsImplementation, built in the constructor from this device and an
 * IP address. Each fiscal and non-fiscal override, the IPAddress and maySkipPrinterFiscalReset
 * properties, and the INetworkCommands members read from or write to that single helper. The
 * connection and the XML document being built therefore live in the helper, not in this class.
 * InitPrinter is the only override that also runs base logic, and it does so before handing over
 * to the helper.
 */
using TCPOS.Utilities;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.Devices.Tools;
using System.Net;
using static FiscalPrinterEpsonFP90III.FiscalDevice;
using FiscalPrinterEpsonFP90III;
using TCPOS.FrontEnd.ViewModels;

namespace FiscalPrinterEpsonFP90III
{
    public class FPMateDevice : FiscalDevice, INetworkCommands
    {
        /// <summary>
        /// Set once in the constructor; every forwarding member below dereferences it, so no
        /// receipt call can run before construction has finished.
        /// </summary>
        protected NetworkCommandsImplementation myNetImplementation;

        public override string IPAddress => myNetImplementation.IPAddress;

        /// <summary>
        /// Reports false for every parameter set, whatever the configuration holds.
        /// </summary>
        public override bool CanInstantiate(IniValue param) { return false; }

        /// <summary>
        /// Reads the printer address from the ADDRESS entry of the configuration and chains to the
        /// three-argument constructor.
        /// </summary>
        public FPMateDevice(DevManager owner, IniValue param)
            : this(owner, param, param.ValueOf("ADDRESS")) { }

        /// <summary>
        /// The helper receives this device so its commands can act on the device's own state; the
        /// address is passed through unchanged, and a null or empty value is not checked here.
        /// </summary>
        public FPMateDevice(DevManager owner, IniValue param, string valueOfIpAddress)
            : base(owner, param) {
            myNetImplementation = new NetworkCommandsImplementation(this, valueOfIpAddress);
            Utils.Log("Instantiated");
        }

        /// <summary>
        /// Keeps a fixed order: the base initialisation runs first and only then the helper's, so
        /// the helper starts from a device whose shared setup is already done.
        /// </summary>
        public override void InitPrinter(BLogic bl) {
            base.InitPrinter(bl);
            myNetImplementation.InitPrinter(bl);
        }
        public override void PrintNonFiscalText(string line) { myNetImplementation.PrintNonFiscalText(line); }
        public override bool OpenFiscalReceipt(string comment) { return myNetImplementation.OpenFiscalReceipt(comment); }
        public override bool BeginFiscalReceipt(string comment) { return myNetImplementation.BeginFiscalReceipt(comment); }
        public override bool BeginNonFiscalReceipt(string comment) { return myNetImplementation.BeginNonFiscalReceipt(comment); }
        public override void SwitchToCreditNote() { myNetImplementation.SwitchToCreditNote(); }
        /// <summary>
        /// transNum is produced entirely by the helper; this wrapper neither reads nor adjusts it.
        /// </summary>
        public override void PerformClosingBillFinalOperations(string commentClose, out int transNum) { myNetImplementation.PerformClosingBillFinalOperations(commentClose, out transNum); }
        public override bool LockPrinterForFiscalReset() { return myNetImplementation.LockPrinterForFiscalReset(); }
        public override void PrintNotFiscalDocument(SlipPrinterPrinterData docData, string commentOpen, string commentClose) { myNetImplementation.PrintNotFiscalDocument(docData, commentOpen, commentClose); }

        public override bool OpenNonFiscalReceipt(string comment) { return myNetImplementation.OpenNonFiscalReceipt(comment); }
        public override void SendCloseNonFiscalBillCommand(string comment) { myNetImplementation.SendCloseNonFiscalBillCommand(comment); }
        public override bool SendTextCommand(string message, string comment, RowTypes rowType, EpsonFontAttributes fontAttributes, int index) { return myNetImplementation.SendTextCommand(message, comment, rowType, fontAttributes, index); }
        public override void SendArticleCommand(string description, decimal quantity, decimal totalPrice, int department, DisplayTextAlignement justification, string comment) { myNetImplementation.SendArticleCommand(description, quantity, totalPrice, department, justification, comment); }
        public override void SendReturnedArticleCommand(string fmtQtyDesc, decimal returnQuantity, decimal totalPrice, int department, DisplayTextAlignement justification, string comment) { myNetImplementation.SendReturnedArticleCommand(fmtQtyDesc, returnQuantity, totalPrice, department, justification, comment); }
        public override void SendPrintDiscountSupplementCommand(string description, decimal totalPrice, DiscountSupplementType supplementType, int department, int justification, string comment) { myNetImplementation.SendPrintDiscountSupplementCommand(description, totalPrice, supplementType, department, justification, comment); }
        public override void SendPrintVATCodeCommand(string vatCode, string VATCodeMsg, string comment) { myNetImplementation.SendPrintVATCodeCommand(vatCode, VATCodeMsg, comment); }
        public override void SendPrintBarCodeCommand(byte QRModel, BarcodeType barcodeType, string barcode, int positionInPoint, int Wmax, int barHeight, int barcodeHRI, int HRIFont, string barcodeCharset, string comment) { myNetImplementation.SendPrintBarCodeCommand(QRModel, barcodeType, barcode, positionInPoint, Wmax, barHeight, barcodeHRI, HRIFont, barcodeCharset, comment); }
        public override void SendPrintQRCodeCommand(byte QRModel, BarcodeType barcodeType, string barcode, int Alignment, int Dim, int ECor, string comment) { myNetImplementation.SendPrintQRCodeCommand(QRModel, barcodeType, barcode, Alignment, Dim, ECor, comment); }
        public override void SendPrintRecTotalCommand(TmpPayment pay, int paymentType, int index, int justification, string commentPay) { myNetImplementation.SendPrintRecTotalCommand(pay, paymentType, index, justification, commentPay); }
        public override void SendPrintRecItemAdjustment(TmpPayment pay, int paymentType, int department, int justification, string commentPay) { myNetImplementation.SendPrintRecItemAdjustment(pay, paymentType, department, justification, commentPay); }
        
        /// <summary>
        /// Reflects the helper's decision, so this device and its helper always agree on whether
        /// the fiscal reset may be skipped.
        /// </summary>
        public override bool maySkipPrinterFiscalReset => myNetImplementation.maySkipPrinterFiscalReset;

        #region INetworkCommands

        /// <summary>
        /// The connection object belongs to the helper; callers holding this device reach the same
        /// instance the helper uses.
        /// </summary>
        public NetBaseDeviceConnection MyNetBaseConnection => myNetImplementation.MyNetBaseConnection;

        /// <summary>
        /// The XML document is stored in the helper, so a value set through this device is exactly
        /// the one the helper's own property returns, and vice versa.
        /// </summary>
        public System.Xml.XmlDocument EPOSPrintDocument { get => myNetImplementation.EPOSPrintDocument; set => myNetImplementation.EPOSPrintDocument = value; }

        #endregion

    }

}
