/*
 * Declares the operations a network-connected printer driver offers: opening and beginning fiscal
 * and non-fiscal receipts, sending articles, returns, discounts or supplements, VAT codes,
 * barcodes, QR codes, payments, lottery codes and direct I/O commands, then closing the receipt.
 * Every Send-prefixed method also takes a comment string alongside its data. The properties expose
 * the connection, the IP address and an XmlDocument.
 */
using System.Xml;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.Devices.SharedInterfaces;

namespace FiscalPrinterEpsonFP90III
{
    interface INetworkCommands
    {
        void InitPrinter(BLogic bl);
		void PrintNonFiscalText(string line);
        bool OpenFiscalReceipt(string comment);
        bool BeginFiscalReceipt(string comment);
		void SwitchToCreditNote();
		/// <summary>
		/// transNum is an out parameter, so implementations must assign it on every path that
		/// returns normally.
		/// </summary>
		void PerformClosingBillFinalOperations(string commentClose, out int transNum);
        bool LockPrinterForFiscalReset();
        void PrintNotFiscalDocument(SlipPrinterPrinterData docData, string commentOpen, string commentClose);
        bool OpenNonFiscalReceipt(string comment);
        bool BeginNonFiscalReceipt(string comment);
		void SendCloseNonFiscalBillCommand(string comment);
		bool SendTextCommand(string message,  string comment, FiscalDevice.RowTypes rowType, FiscalDevice.EpsonFontAttributes fontAttributes, int index);
		void SendArticleCommand(string description, decimal quantity, decimal totalPrice, int department, FiscalDevice.DisplayTextAlignement justification, string comment);
		void SendReturnedArticleCommand(string fmtQtyDesc, decimal returnQuantity, decimal totalPrice, int department, FiscalDevice.DisplayTextAlignement justification, string comment);
		void SendPrintDiscountSupplementCommand(string description, decimal totalPrice, FiscalDevice.DiscountSupplementType supplementType, int department, int justification , string comment);
		void SendPrintVATCodeCommand(string vatCode,string VATCodeMsg,string comment);
		void SendPrintBarCodeCommand(byte QRModel, FiscalDevice.BarcodeType barcodeType, string barcode, int positionInPoint, int Wmax, int barHeight, int barcodeHRI, int HRIFont, string barcodeCharset, string comment);
		void SendPrintQRCodeCommand(byte QRModel, FiscalDevice.BarcodeType barcodeType, string barcode, int Alignment, int Dim, int ECor, string comment);
        void SendPrintRecTotalCommand(FiscalDevice.TmpPayment pay, int paymentType, int index, int justification, string commentPay);
		void SendPrintRecItemAdjustment(FiscalDevice.TmpPayment pay, int paymentType, int department, int justification, string commentPay);
		void SendLotteryCodeCommand(string LotteryCode,string  comment);
		void SendDirectIOCommand(string cmd, string data, string comment);
        bool maySkipPrinterFiscalReset { get;  }
        NetBaseDeviceConnection MyNetBaseConnection { get; }
        /// <summary>
        /// This is the only property with a setter; the other three are read-only.
        /// </summary>
        XmlDocument EPOSPrintDocument { get; set; }
        string IPAddress { get; }
    }
}
