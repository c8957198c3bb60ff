/*
 * Extends FiscalDevice with receipt opening, payment ordering, a void-code line, the device enums
 * and typed views of the connection. The static fields hold per-process receipt state shared by
 * all instances. Among them, MaxRetrycounter and FlagRispostaNear form the near-end paper counter
 * that ManagePrinterPDUError and BeginFiscalReceipt both update. BeginFiscalReceipt sends the open
 * command through SendFrame. When the answer looks wrong, it asks the printer for its status and
 * treats a receipt that is already open as success.
 */
namespace FiscalPrinterEpsonFP90III
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Windows.Forms;
    using TCPOS.Debug;
    using TCPOS.FrontEnd.DataClasses;
    using TCPOS.DbHelper;
    using TCPOS.Translation;
    using TCPOS.Utilities.SupportClasses;
    using TCPOS.FrontEnd.Devices.FiscalPrinters;
    using TCPOS.FrontEnd.Devices;
    using TCPOS.FrontEnd.Devices.Interfaces;
    using TCPOS.FrontEnd.Devices.SharedInterfaces;

    public partial class FiscalDevice : FiscalPrinterBase, IDrawer, IDisplay, ISlipPrinter, IDisposable
    {
        #region FiscalPrinterBase overrides
        /// <summary>
        /// Counts paper warnings against NearEndReceipts. It starts at 1 and is set back to 1
        /// whenever a status answer has '0' at index 16.
        /// </summary>
        public static int MaxRetrycounter = 1;
        /// <summary>
        /// When true, low-paper errors produce no warning or prompt until a status check resets it.
        /// </summary>
        public static bool FlagRispostaNear = false;
        public static decimal FiscalTotalVoids = 0;
        public static bool FlagArticleNegative = false;

        public static bool VoidAbleotherEJ = false;
        public static bool voidTrans = false;

        public static decimal FlagPaymentDifference = 0;

        public static bool foundNonRiscosso = false;
        public static bool foundScontoAPagareBuoniMultiuso = false;
        public static bool flagDocFiscalOK = false;
        public static bool FlagNoPrint = false;
        public static bool FlagNoNull = false;
        public static int FlagVentilazione = 0;

        public static bool endOfDayClosing = false;

        /// <summary>
        /// Static, so every FiscalDevice in the process shares this one closing-data object and
        /// payment-type map.
        /// </summary>
        public static RTFIscalPrinterClosingDataXML7 dataXML = new RTFIscalPrinterClosingDataXML7();
        public static Dictionary<int, int> rtPaymentType = new Dictionary<int, int>();

        private void DisableLogo()
        {
            // Enabled is set to true in all three of the methods below and to false only here.
            formLogo.Enabled = false;
        }

        private void EnableLogo()
        {
            formLogo.Enabled = true;
        }

        private void enableLogoOnError()
        {
            formLogo.Enabled = true;
        }

        private void ActivateLogo()
        {
            formLogo.Enabled = true;
        }
        /// <summary>
        /// A payment held with its type and amount. The shorter constructor gives PaymentType 0.
        /// </summary>
        public class TmpPayment : IComparable
        {
            public readonly string Type;
            public readonly string Description;
            public readonly decimal Amount;
            public readonly int PaymentType;

            public TmpPayment(string type, string description, decimal amount)
                : this(type, description, amount, 0)
            {
            }

            public TmpPayment(string type, string description, decimal amount, int paymentType)
            {
                Type = type;
                Description = description;
                Amount = amount;
                PaymentType = paymentType;
            }

            /// <summary>
            /// Orders payments by amount using the difference in cents. For example, 12.50 against
            /// 10.00 gives 250, so the first sorts after. The argument must be a TmpPayment, or the
            /// cast throws.
            /// </summary>
            public int CompareTo(Object obj)
            {
                var o = (TmpPayment)obj;
                // decimals are big and do not fit into Int32
                return Convert.ToInt32(Amount * 100 - o.Amount * 100);
            }
        }
        /// <summary>
        /// Opens a fiscal receipt, trying at most three times. When the status shows a receipt
        /// already open, it returns true without sending the command again.
        /// </summary>
        public override bool BeginFiscalReceipt(string comment)
        {
            // The device refuse to do fiscal operation without fiscal beginning ...
            string cmd = cmdBeginFiscalReceipt + this.PrinterOperatorCode;
            string answ = String.Empty;
            bool ok = false;
            int retrycounter = 0;
            while (!ok)
            {
                retrycounter++;
                ok = MyConnection.SendFrame(cmd, out answ, FiscalDevice.MyTimeOut, Trl.T(comment));
                // The status is checked in two cases: a failure whose answer starts with "ERR", or
                // a success whose answer does not echo the open command. A failure with a null
                // answer skips the check and just tries again.
                if (!ok && answ != null && answ.StartsWith("ERR") || ok && answ != null && !answ.StartsWith(cmdBeginFiscalReceipt))
                {
                    ok = false; // opened only if the status says so
                    string apertureAnsw = System.String.Empty;
                    MyConnection.SendFrameNoCheck("1074" + PrinterOperatorCode, out apertureAnsw, MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), this.PrinterOperatorCode));
                    if (apertureAnsw != null && apertureAnsw.StartsWith("1074") && apertureAnsw.Length > 19)
                    {
                        // The same paper test as in ManagePrinterPDUError: a '0' at index 16
                        // clears the near-end counter.
                        if (apertureAnsw[16] == '0')
                        {
                            MaxRetrycounter = 1;
                            FlagRispostaNear = false;
                        }
                        Trace.Trc("Error on OpenFiscalBill, Check status : {0}", apertureAnsw);
                        // A '0' at index 19 is taken to mean the receipt is already open, so the
                        // loop ends with success.
                        if (apertureAnsw[19] == '0')
                        {
                            Trace.Trc("FiscalBill Already Opened, continue!!!");
                            ok = true;
                            break;
                        }
                        else
                        {
                            Trace.Trc("FiscalBill Not Yet Opened, retry!!!");
                        }
                    }
                }
                // After the third failed attempt the method gives up and returns false.
                if (!ok && retrycounter >= 3)
                {
                    Trace.Trc("Too many retry, exit!!!");
                    break;
                }
            }
            return ok;
        }
        
        #endregion

        #region Special device methods
        /// <summary>
        /// Prints one text line carrying the void code when one is given. The result is true either
        /// way.
        /// </summary>
        protected virtual bool ProcessVoidCode(string voidCode)
        {
            if (!String.IsNullOrEmpty(voidCode))
                PrintText("PRATICA DI RESO " + voidCode, FontAttributes.NORMAL);
            return true;
        }
        #endregion
        #region Enums

        /// <summary>
        /// Printer models this driver distinguishes by number.
        /// </summary>
        public enum PrinterType
        {
            FP90 = 0,
            FP90II = 1,
            FP81 = 2,
            FPH6000 = 3,
            FP81II = 4,
            FP90III = 5,
        }
        
        /// <summary>
        /// Symbology codes. The second group repeats the first seven types at 0x41 to 0x47 and adds
        /// more types from 0x48 on; NotAvailable is 0x3e7, outside both ranges.
        /// </summary>
        public enum BarcodeType
        {
            UPCA = 0,
            UPCE = 1,
            EAN13 = 2,
            EAN8 = 3,
            CODE39 = 4,
            ITF = 5,
            CODABAR = 6,
            UPCAEV = 0x41,
            UPCEEV = 0x42,
            EAN13EV = 0x43,
            EAN8EV = 0x44,
            CODE39EV = 0x45,
            ITFEV = 0x46,
            CODABAREV = 0x47,
            CODE93 = 0x48,
            CODE128 = 0x49,
            EAN128 = 0x4a,
            RSS14 = 0x4b,
            RSS14TRUNCATED = 0x4c,
            RSSLIMITED = 0x4d,
            RSSEXPANDED = 0x4e,
            QR = 0x5b,
            NotAvailable = 0x3e7,
        }

        protected enum BarcodeAlignment
        {
            Left = 0,
            Center = 1,
            Right = 2,
        }
        protected enum BarcodeDigitsPosition
        {
            DontPrint = 0,
            Above = 1,
            Below = 2,
            Both = 3,
        }
        protected enum BarcodeFont
        {
            A = 0,
            B = 1,
            C = 2,
        }
        /// <summary>
        /// Widths run from 2 to 6; there are no values 0 or 1.
        /// </summary>
        protected enum BarcodeWidth
        {
            XS = 2,
            S = 3,
            M = 4,
            L = 5,
            XL = 6,
        }
        
        /// <summary>
        /// Kinds of programmable lines. Numbering starts at 1.
        /// </summary>
        public enum RowTypes
        {
            [Trl_T("Additional header")]
            AdditionalHeader = 1,
            [Trl_T("Trailer")]
            Trailer = 2,
            [Trl_T("Additional trailer / promo")]
            AdditionalTrailer = 3,
            [Trl_T("Additional description in document body")]
            AdditionalDescription = 4,
            [Trl_T("Additional invoice header")]
            AdditionalInvoiceHeader = 5,
            [Trl_T("Invoice client lines")]
            InvoiceClientLines = 6,
            [Trl_T("Store / shop account reference number")]
            ShopAccountReferenceNumber = 7,
            [Trl_T("Print EFT-POS buffered lines")]
            PrintBufferedLines = 8,
        }
        public enum EpsonFontAttributes
        {
            [Trl_T("Normal")]
            Normal = 1,
            [Trl_T("Bold")]
            Bold = 2,
            [Trl_T("Double height")]
            DoubleHeight = 3,
            [Trl_T("Double height plus bold")]
            DoubleHeightBold = 4
        }

        /// <summary>
        /// Discounts use 0 to 3 and surcharges 5 to 8, so each surcharge is its matching discount
        /// plus 5 and value 4 is unused.
        /// </summary>
        public enum DiscountSupplementType
        {
            [Trl_T("Discount on last sale or refund")]
            DiscountLastSale = 0,
            [Trl_T("Discount on subtotal with subtotal line printed")]
            DiscountSubTotalPrinted = 1,
            [Trl_T("Discount on subtotal without subtotal line printed.")]
            DiscountSubTotalNotPrinted = 2,
            [Trl_T("Discount on a specific department")]
            DiscountDepartment = 3,
            [Trl_T("Surcharge on last sale or refund")]
            SurchargeLastSale = 5,
            [Trl_T("Surcharge on subtotal with subtotal line printed")]
            SurchargeSubTotalPrinted = 6,
            [Trl_T("Surcharge on subtotal without subtotal printed")]
            SurchargeSubTotalNotPrinted = 7,
            [Trl_T("Surcharge on a specific department")]
            SurchargeDepartment = 8,
        }

        public enum DisplayTextAlignement
        {
            DisplayFirstCharacters = 1,
            DisplayLastCharacters = 2,
        }

        /// <summary>
        /// Values 22 and 24 are the item numbers themselves, not positions in a list.
        /// </summary>
        public enum PeriodicDataItems
        {
            [Trl_T("Invoices")]
            Invoices = 22,
            [Trl_T("Fiscal receipts and credit notes")]
            FiscalReceiptCreditNotes = 24,
        }

        /// <summary>
        /// Shape of a method that sends one article line.
        /// </summary>
        protected delegate void DelegateSendArticleCommand(string quantityDescription, decimal returnQuantity, decimal totalPrice, int department, DisplayTextAlignement justification, string comment);

        #endregion

        public string DeviceName
        {
            get { return Name; }
        }

        #region Connections helpers
        /// <summary>
        /// Null when the connection is not a serial one. MyNetBaseConnection behaves the same way
        /// for network connections.
        /// </summary>
        protected SerialBaseDeviceConnection MySerialBaseConnection
        {
            get { return MyConnection as SerialBaseDeviceConnection; }
        }

        protected NetBaseDeviceConnection MyNetBaseConnection
        {
            get { return MyConnection as NetBaseDeviceConnection; }
        }
        #endregion
    }
}
