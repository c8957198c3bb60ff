/*
 * Builds XML command documents for a fiscal printer, one XmlDocument per print job. An Open method
 * creates the document and its root element: a fiscal receipt, a non-fiscal receipt or a fiscal
 * document. Where there is a matching Begin method, it adds the opening command under that root.
 * Each Print method then appends one element as a further child of the root, in call order, and a
 * Close method appends the ending element, so the order of the root's children is the command
 * order. Amounts are written with the shared numberFormat, and several commands pack their values
 * into fixed-width data strings on directIO elements.
 */
using System.Xml;
using System;
using System.Globalization;

namespace FiscalPrinterEpsonFP90III
{
    /// <summary>
    /// Helper class to create XML that are to be passed to "NetBaseDeviceConnection.SOAPSendCommand".
    /// Each function in this class will return an XML Document for printing.
    /// Callers can call this helper class to create each piece of the XML Document, then
    /// call "NetBaseDeviceConnection.SOAPSendCommand" with the resulting XML Document.
    /// </summary>
    internal static class EPOSPrintXMLHelper
    {
        /// <summary>
        /// Element names, each written as an element in the generated document. The first three are
        /// root element names; the Begin and End names are the children that open and close a job
        /// under those roots.
        /// </summary>
        internal const string XMLNodeNamePrinterFiscalReceipt = "printerFiscalReceipt";
        internal const string XMLNodeNamePrinterNonFiscalReceipt = "printerNonFiscal";
        internal const string XMLNodeNamePrinterFiscalDocument   = "printerFiscalDocument";
        internal const string XMLNodeNameBeginFiscalReceipt = "beginFiscalReceipt";
        internal const string XMLNodeNameBeginNonFiscalReceipt = "beginNonFiscal";
        internal const string XMLNodeNameBeginFiscalDocument = "beginFiscalDocument";
        internal const string XMLNodeNameEndFiscalReceipt = "endFiscalReceipt";
        internal const string XMLNodeNameEndNonFiscalReceipt = "endNonFiscal";
        internal const string XMLNodeNameEndFiscalDocument = "endFiscalDocument";
        internal const string XMLNodeNamePrintRecTotal = "printRecTotal";
        internal const string XMLNodeNamePrintRecMessage = "printRecMessage";
        internal const string XMLNodeNamePrintNormal = "printNormal";
        internal const string XMLNodeNamePrintRecItem = "printRecItem";
        internal const string XMLNodeNamePrintRecSubTotalAdjustment = "printRecSubtotalAdjustment";
        internal const string XMLNodeNamePrintRecItemAdjustment = "printRecItemAdjustment";
        internal const string XMLNodeNamePrintBarCode = "printBarCode";
        internal const string XMLNodeNamePrintGraphicCoupon = "printGraphicCoupon";
        internal const string XMLNodeNamePrintRecRefund = "printRecRefund";
        internal const string XMLNodeNamePrintFiscalDocumentLine = "printFiscalDocumentLine";
        internal const string XMLNodeNameSetLogo = "setLogo";
        internal const string XMLNodeNameDirectIO = "directIO";
        internal const string XMLNodeNamePrinterCommand = "printerCommand";
        /// <summary>
        /// Attribute names written onto those elements through AppendAttribute. XML names are
        /// case-sensitive, so the mixed casing such as hRIPosition and qRCodeSize is sent exactly
        /// as written here.
        /// </summary>
        internal const string XMLAttrNameDescription = "description";
        internal const string XMLAttrNameDepartment = "department";
        internal const string XMLAttrNameOperator = "operator";
        internal const string XMLAttrNameQuantity = "quantity";
        internal const string XMLAttrNameUnitPrice = "unitPrice";
        internal const string XMLAttrNameMessageType = "messageType";
        internal const string XMLAttrNameIndex = "index";
        internal const string XMLAttrNameFont = "font";
        internal const string XMLAttrNameMessage = "message";
        internal const string XMLAttrNamePayment = "payment";
        internal const string XMLAttrNamePaymentType = "paymentType";
        internal const string XMLAttrNameJustification = "justification";
        internal const string XMLAttrNameAdjustmentType = "adjustmentType";
        internal const string XMLAttrNameAmount = "amount";
        internal const string XMLAttrNamePosition = "position";
        internal const string XMLAttrNameWidth = "width";
        internal const string XMLAttrNameHeight = "height";
        internal const string XMLAttrNameHRIPosition = "hRIPosition";
        internal const string XMLAttrNameHRIFont = "hRIFont";
        internal const string XMLAttrNameCodeType = "codeType";
        internal const string XMLAttrNameCode = "code";
        internal const string XMLAttrNameQRCodeAlignment = "qRCodeAlignment";
        internal const string XMLAttrNameQRCodeSize = "qRCodeSize";
        internal const string XMLAttrNameQRCodeErrorCorrection = "qRCodeErrorCorrection";
        internal const string XMLAttrNameData = "data";
        internal const string XMLAttrNameDocumentType = "documentType";
        internal const string XMLAttrNameDocumentNumber = "documentNumber";
        /// <summary>
        /// Fixed values for the documentType attribute: OpenFreeInvoice writes freeInvoice and
        /// OpenDirectInvoice writes directInvoice.
        /// </summary>
        internal const string XMLAttrValueDocumentTypeFreeInvoice = "freeInvoice";
        internal const string XMLAttrValueDocumentTypeDirectInvoice = "directInvoice";
        internal const string XMLAttrNameDocumentAmount = "documentAmount";
        internal const string XMLAttrNameDocumentLine = "documentLine";
        internal const string XMLAttrNameOperationType = "operationType";
        internal const string XMLAttrNameLocation = "location";
        internal const string XMLAttrNameOption = "option";
        internal const string XMLAttrNameGraphicFormat = "graphicformat";
        internal const string XMLAttrNameCommand = "command";
        internal const string XMLAttrNameComment = "comment";
        /// <summary>
        /// SetLogo always writes this literal as the data attribute value, whether or not image
        /// content follows in the element text.
        /// </summary>
        internal const string XMLAttrValueBase64Data = "base64Data";
        /// <summary>
        /// SetLogo casts this to int and writes it as the location attribute, so InvoiceHeader is
        /// sent as "3".
        /// </summary>
        internal enum GraphicLocation
        {
            All = 0,
            ReceiptHeader = 1,
            ReceiptFooter = 2,
            InvoiceHeader = 3,
            InvoiceFooter = 4
        }

        /// <summary>
        /// SetLogo casts this to int and writes it as the option attribute, so Upload is sent as
        /// "1".
        /// </summary>
        internal enum GraphicOption
        {
            UploadSet15 = 0,
            Upload = 1,
            Set15 = 2
        }

        /// <summary>
        /// Written by name, not by number: graphicFormat.ToString() yields "R", so the attribute
        /// carries the letter rather than 1.
        /// </summary>
        internal enum GraphicFormat
        {
            R = 1
        }

        /// <summary>
        /// Shared formatter for decimal amounts, set up once by the static constructor with a comma
        /// decimal separator and no group separator. For example, 1234.5m is written as "1234,5"
        /// and 12.50m as "12,50", because decimal's default format keeps the scale.
        /// </summary>
        internal static NumberFormatInfo numberFormat;
        /// <summary>
        /// Open a Fiscal Receipt. This just creates the Document and return it.
        /// </summary>
        public static XmlDocument OpenFiscalReceipt(string printerOperatorCode, string comment)
        {
            // The comment is logged with the class prefix. The operator code is not written here;
            // it goes on the begin element that BeginFiscalReceipt adds.
            FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
            XmlDocument ePOSPrintDocument = new XmlDocument();
            // Only the printerFiscalReceipt root is created. Call BeginFiscalReceipt before any
            // Print method so that the begin element comes first among the root's children.
            XmlNode rootNode = ePOSPrintDocument.AppendChild(
                ePOSPrintDocument.CreateElement(XMLNodeNamePrinterFiscalReceipt));

            // https://download4.epson.biz/sec_pubs/pos/reference_en/pos_command_ss/fiscal/escfiscalreceiptstart/index.html
            return ePOSPrintDocument;
        }

        /// <summary>
        /// Creates the receipt.
        /// </summary>
        public static XmlDocument BeginFiscalReceipt(XmlDocument ePOSPrintDocument, string printerOperatorCode, string comment)
        {
            FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
            // The path is relative to the document node, so it matches only when the root element
            // itself is printerFiscalReceipt. A document created by another Open method gives null
            // here.
            XmlNode rootNode = ePOSPrintDocument?.SelectSingleNode(
                XMLNodeNamePrinterFiscalReceipt);
            FiscalDevice.MyInstance.Utils.Assert(rootNode != null, "Before this, you must call OpenFiscalReceipt");
            // rootNode is repointed at the new beginFiscalReceipt child so the operator attribute
            // lands on it. Later Print calls still append to the root, so their elements become
            // siblings after this one, not children of it.
            rootNode = rootNode.AppendChild(
                ePOSPrintDocument.CreateElement(XMLNodeNameBeginFiscalReceipt));
            AppendAttribute(rootNode, XMLAttrNameOperator, printerOperatorCode);
            return ePOSPrintDocument;
        }

        /// <summary>
        /// Non-fiscal counterpart of OpenFiscalReceipt: creates only the printerNonFiscal root,
        /// which BeginNonFiscalReceipt then finds by name.
        /// </summary>
        public static XmlDocument OpenNonFiscalReceipt(string printerOperatorCode, string comment)
        {
            FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
            XmlDocument ePOSPrintDocument = new XmlDocument();
            XmlNode rootNode = ePOSPrintDocument.AppendChild(
                ePOSPrintDocument.CreateElement(XMLNodeNamePrinterNonFiscalReceipt));

            return ePOSPrintDocument;
        }

        /// <summary>
        /// https://download4.epson.biz/sec_pubs/pos/reference_en/pos_command_ss/ticket_receipt/printerfiscaldocument/index.html
        /// </summary>
        /// <param name="ePOSPrintDocument"></param>
        /// <param name="PrinterOperatorCode"></param>
        /// <param name="comment"></param>
        internal static void CloseDirectInvoice(XmlDocument ePOSPrintDocument, string PrinterOperatorCode, string comment)
        {
            // DocumentElement is null for a null or empty document, and then nothing is appended.
            // Every Print and Close method below uses this same guard.
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                // A direct invoice ends with endFiscalDocument carrying only the operator; unlike
                // CloseFreeInvoice, no operationType attribute is added.
                XmlNode endNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNameEndFiscalDocument);
                AppendAttribute(endNode, XMLAttrNameOperator, PrinterOperatorCode);
                rootNode.AppendChild(endNode);
            }
        }

        /// <summary>
        /// Builds a direct-invoice document whose root is printerFiscalDocument. Header lines and
        /// client lines are appended first as printRecMessage elements, and beginFiscalDocument is
        /// appended after them, so those message rows come before the begin command in the output.
        /// Both arrays must be non-null; an empty array adds no rows.
        /// </summary>
        public static XmlDocument OpenDirectInvoice(string printOperatorCode, string documentNumber, string[] clientRows, string[] header, string comment)
        {
            XmlDocument ePOSPrintDocument = new XmlDocument();
            // Unlike most methods here, the comment is logged without the class prefix.
            FiscalDevice.MyInstance.Utils.Trc(comment);
            XmlNode rootNode =ePOSPrintDocument.AppendChild(ePOSPrintDocument.CreateElement(XMLNodeNamePrinterFiscalDocument));
            // Header rows get index i + 1, so indices run from 1 to at most 5. With seven header
            // strings, the sixth and seventh are skipped without notice.
            for (int i = 0;
                        i < header.Length 
                        && i < 5; //5 per directInvoices
                        i++)
                    {
                        // PrintRecMessage appends to DocumentElement, which is the root appended
                        // just above, so the root must exist before this loop runs.
                        PrintRecMessage(
                                             ePOSPrintDocument,
                                            printOperatorCode,
                                            FiscalDevice.RowTypes.AdditionalInvoiceHeader,
                                            i + 1, FiscalDevice.EpsonFontAttributes.Normal,
                                            header[i],
                                            "Header row");
                    }
                    // Client rows use the same 1-based indexing and the same limit; their index
                    // starts again at 1 because the row type differs.
                    for (int i = 0;
                        i < clientRows.Length 
                        && i < 5; //5 per directInvoices
                        i++)
                    {
                        PrintRecMessage(
                                            ePOSPrintDocument,
                                            printOperatorCode,
                                            FiscalDevice.RowTypes.InvoiceClientLines,
                                            i + 1, FiscalDevice.EpsonFontAttributes.Normal,
                                            clientRows[i],
                                            "Client row");
                    }
            // Appended after all message rows. rootNode is repointed at this element only so that
            // the three attributes below land on it.
            rootNode = rootNode.AppendChild(
                ePOSPrintDocument.CreateElement(XMLNodeNameBeginFiscalDocument));
            AppendAttribute(rootNode, XMLAttrNameOperator, printOperatorCode);
            AppendAttribute(rootNode, XMLAttrNameDocumentType, XMLAttrValueDocumentTypeDirectInvoice);
            AppendAttribute(rootNode, XMLAttrNameDocumentNumber, documentNumber);
            return ePOSPrintDocument;
        }

        /// <summary>
        /// Creates the receipt.
        /// </summary>
        public static XmlDocument BeginNonFiscalReceipt(XmlDocument ePOSPrintDocument, string printerOperatorCode, string comment)
        {
            FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
            // A null document throws NullReferenceException on this call. A document created by
            // another Open method yields a null node, which the assert then checks.
            XmlNode rootNode = ePOSPrintDocument
                .SelectSingleNode(XMLNodeNamePrinterNonFiscalReceipt);
            FiscalDevice.MyInstance.Utils.Assert(rootNode != null, "Before this, you must call OpenNonFiscalReceipt");
            // As with the fiscal receipt, the begin element becomes the root's first child, and
            // later Print calls append after it.
            rootNode = rootNode.AppendChild(ePOSPrintDocument.CreateElement(XMLNodeNameBeginNonFiscalReceipt));
            AppendAttribute(rootNode, XMLAttrNameOperator, printerOperatorCode);
            return ePOSPrintDocument;
        }

        /// <summary>
        /// Free invoices carry their total on the begin element up front, so the caller needs the
        /// document amount before any lines are added.
        /// </summary>
        public static XmlDocument OpenFreeInvoice(string printOperatorCode, decimal totalAmount, string comment)
        {
            XmlDocument ePOSPrintDocument = new XmlDocument();
            FiscalDevice.MyInstance.Utils.Trc(comment);
            XmlNode rootNode = ePOSPrintDocument
                           .AppendChild(ePOSPrintDocument.CreateElement(XMLNodeNamePrinterFiscalDocument));
            rootNode = rootNode
                           .AppendChild(ePOSPrintDocument.CreateElement(XMLNodeNameBeginFiscalDocument));
            AppendAttribute(rootNode, XMLAttrNameOperator, printOperatorCode);
            // With the comma formatter, a total of 250.75m is written as documentAmount="250,75".
            AppendAttribute(
                rootNode,
                XMLAttrNameDocumentAmount,
                totalAmount.ToString(numberFormat));
            AppendAttribute(rootNode, XMLAttrNameDocumentType, XMLAttrValueDocumentTypeFreeInvoice);
            return ePOSPrintDocument;
        }

        /// <summary>
        /// Instead of a begin element, a directIO command is placed under the printerFiscalDocument
        /// root, with the operator code and amount packed into one data string.
        /// </summary>
        public static XmlDocument OpenFreeInvoiceFromTicket(string printOperatorCode, decimal totalAmount, string comment)
        {
            XmlDocument ePOSPrintDocument = new XmlDocument();
            FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
            XmlNode rootNode = ePOSPrintDocument
                           .AppendChild(ePOSPrintDocument.CreateElement(XMLNodeNamePrinterFiscalDocument));
            rootNode = rootNode
                           .AppendChild(ePOSPrintDocument.CreateElement(XMLNodeNameDirectIO));
            AppendAttribute(rootNode, XMLAttrNameCommand, "1095");
            // The operator code becomes part of the format string itself. The amount is scaled to
            // hundredths and zero-padded to at least nine digits, then followed by the fixed
            // characters 4 and 000. For operator "1" and 12.34m this gives "1" + "000001234" + "4"
            // + "000" = "10000012344000". Totals of 10,000,000.00 or more produce ten or more
            // digits, because the 0 placeholders set only a minimum width.
            string data = string.Format(printOperatorCode + "{0:000000000}" + "4" + "000", totalAmount*100);
            AppendAttribute(rootNode, XMLAttrNameData, data);
            return ePOSPrintDocument;
        }
       
        /// <summary>
        /// Appends a printFiscalDocumentLine element carrying the operator, the numeric font and
        /// the line text. Unlike the other methods, which log every time, this one logs only a
        /// non-empty comment.
        /// </summary>
        internal static void PrintFiscalDocumentLine(XmlDocument ePOSPrintDocument, string printerOperatorCode, int font, string documentLine, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                if (!string.IsNullOrEmpty(comment))
                {
                    FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                }
                XmlNode newNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNamePrintFiscalDocumentLine);
                AppendAttribute(newNode, XMLAttrNameOperator, printerOperatorCode);
                AppendAttribute(newNode, XMLAttrNameFont, font.ToString());
                AppendAttribute(newNode, XMLAttrNameDocumentLine, EscapeString(documentLine));
                rootNode.AppendChild(newNode);
            }
        }

        /// <summary>
        /// Appends a printRecMessage row. rowType and index are written with at least two digits
        /// via "d2": row type 1 and index 3 become messageType="01" and index="03", while 123 stays
        /// "123". The font is written as the plain integer of the enum value.
        /// </summary>
        internal static void PrintRecMessage(
                XmlDocument ePOSPrintDocument,
                string PrinterOperatorCode,
                FiscalDevice.RowTypes rowType,
                int index, FiscalDevice.EpsonFontAttributes fontAttributes,
                string message, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                XmlNode newNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNamePrintRecMessage);
                AppendAttribute(newNode, XMLAttrNameOperator, PrinterOperatorCode);
                AppendAttribute(newNode, XMLAttrNameMessageType, ((int)rowType).ToString("d2"));
                AppendAttribute(newNode, XMLAttrNameIndex, index.ToString("d2"));
                AppendAttribute(newNode, XMLAttrNameFont, ((int)fontAttributes).ToString());
                AppendAttribute(newNode, XMLAttrNameMessage, EscapeString(message));
                rootNode.AppendChild(newNode);
            }
        }


        /// <summary>
        /// 1-NormalFontA 2-EmphasizedFontA 3-DoubleHigh 4-DoubleWide 5-DoubleHigh&amp;Wide
        ///6-FontB 7-EmphasizedFontB 8-FontC 9-EmphasizedFontC
        /// </summary>
        internal static void PrintNormal(
                XmlDocument ePOSPrintDocument,
                string PrinterOperatorCode,
                int fontAttributes,
                string message,
                string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                XmlNode newNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNamePrintNormal);
                AppendAttribute(newNode, XMLAttrNameOperator, PrinterOperatorCode);
                // The font number is written as given, without a range check, so any integer
                // reaches the printer unchanged.
                AppendAttribute(newNode, XMLAttrNameFont, fontAttributes.ToString());
                AppendAttribute(newNode, XMLAttrNameMessage, EscapeString(message));
                rootNode.AppendChild(newNode);
            }
        }
        /// <summary>
        /// Appends a setLogo element. A null or empty base64ImageData means no upload content: the
        /// graphicformat attribute and the element text are left out, while location, index, option
        /// and data="base64Data" are still written.
        /// </summary>
        internal static void SetLogo(XmlDocument ePOSPrintDocument, GraphicLocation location, int index, GraphicOption option, GraphicFormat graphicFormat, string base64ImageData, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                bool uploadCommand = !string.IsNullOrEmpty(base64ImageData);
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                XmlNode newNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNameSetLogo);
                AppendAttribute(newNode, XMLAttrNameLocation, ((int)location).ToString());
                AppendAttribute(newNode, XMLAttrNameIndex, index.ToString());
                AppendAttribute(newNode, XMLAttrNameOption, ((int)option).ToString());
                if (uploadCommand)
                {
                    AppendAttribute(newNode, XMLAttrNameGraphicFormat, graphicFormat.ToString());
                }
                AppendAttribute(newNode, XMLAttrNameData, XMLAttrValueBase64Data);
                if (uploadCommand)
                {
                    // The image travels as the element's text rather than as an attribute; the
                    // data attribute above holds only the fixed literal base64Data.
                    newNode.InnerText = base64ImageData;
                }
                rootNode.AppendChild(newNode);
            }
        }
        /// <summary>
        /// https://download4.epson.biz/sec_pubs/pos/reference_en/pos_command_ss/fiscal/printrecitem/index.html
        /// </summary>
        /// <param name="ePOSPrintDocument"></param>
        /// <param name="printOperatorCode"></param>
        /// <param name="description"></param>
        /// <param name="quantity"></param>
        /// <param name="unitPrice"></param>
        /// <param name="department"></param>
        /// <param name="justification"></param>
        /// <param name="comment"></param>
        internal static void PrintRecItem(XmlDocument ePOSPrintDocument, string printOperatorCode, string description, decimal quantity, decimal unitPrice, int department, FiscalDevice.DisplayTextAlignement justification, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                XmlNode newNode = ePOSPrintDocument.CreateElement(
                    
                    XMLNodeNamePrintRecItem);
                AppendAttribute(newNode, XMLAttrNameOperator, printOperatorCode);
                AppendAttribute(newNode, XMLAttrNameDescription, EscapeString(description));
                // Quantity and price use the comma formatter, so quantity 2m and unitPrice 1.50m
                // become quantity="2" and unitPrice="1,50". Department and justification are
                // integers, so the formatter changes nothing for them.
                AppendAttribute(newNode, XMLAttrNameQuantity, quantity.ToString(numberFormat));
                AppendAttribute(newNode, XMLAttrNameUnitPrice, unitPrice.ToString(numberFormat));
                AppendAttribute(newNode, XMLAttrNameDepartment, department.ToString(numberFormat));
                AppendAttribute(newNode, XMLAttrNameJustification, ((int)justification).ToString(numberFormat));
                rootNode.AppendChild(newNode);
            }
        }

        /// <summary>
        /// https://download4.epson.biz/sec_pubs/pos/reference_en/pos_command_ss/fiscal/printrectotal/index.html
        /// </summary>
        internal static void PrintRecTotal(XmlDocument ePOSPrintDocument, string PrinterOperatorCode, string description, decimal payment, int paymentType, int index, int justification, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                XmlNode newNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNamePrintRecTotal);
                AppendAttribute(newNode, XMLAttrNameOperator, PrinterOperatorCode);
                AppendAttribute(newNode, XMLAttrNameDescription, EscapeString(description));
                // Payment 20m is written as "20" and 19.90m as "19,90".
                AppendAttribute(newNode, XMLAttrNamePayment, payment.ToString(numberFormat));
                AppendAttribute(newNode, XMLAttrNamePaymentType, paymentType.ToString());

                // The index is padded to two digits, so 1 becomes "01".
                AppendAttribute(newNode, XMLAttrNameIndex, index.ToString("d2"));
                AppendAttribute(newNode, XMLAttrNameJustification, justification.ToString());
                // A zero or negative payment also gets amount="0"; a positive payment carries no
                // amount attribute.
                if (payment <= decimal.Zero)
                {
                    AppendAttribute(newNode, XMLAttrNameAmount, "0");
                }
                rootNode.AppendChild(newNode);
            }
        }
        /// <summary>
        /// Append an item adjustment line item to an XMLDocument.
        /// </summary>
        /// https://download8.epson.biz/sec_pubs/pos/reference_en/pos_command_ss/ticket_receipt/printrecitemadjustment/index.html
        internal static void PrintRecItemAdjustment(XmlDocument ePOSPrintDocument, string PrinterOperatorCode,
            string description, decimal payment,int paymentType,int index, int justification, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                // This adjustment is sent as a raw directIO command with a packed data string, not
                // as a printRecItemAdjustment element.
                XmlNode newNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNameDirectIO);
                AppendAttribute(newNode, XMLAttrNameCommand, "1090");
                // Fixed-width data string: the operator code, a field of 38 spaces, the payment in
                // hundredths padded to nine digits, paymentType and index padded to two digits
                // each, then justification. For operator "1", payment 2.50m, paymentType 3, index
                // 1 and justification 2, this gives "1" + 38 spaces + "000000250" + "03" + "01" +
                // "2".
                string data = string.Format("{0}{1}{2:000000000}{3:00}{4:00}{5}", 
                    PrinterOperatorCode, 
                    "".PadRight(38,' ').Substring(0,38),
                    payment * 100,
                    paymentType,
                    index,
                    justification);
                AppendAttribute(newNode, XMLAttrNameData, data);
                rootNode.AppendChild(newNode);
            }
        }

        // https://download8.epson.biz/sec_pubs/pos/reference_en/pos_command_ss/fiscal/printreclotteryticket/index.html
        internal static void PrintLotteryCode(XmlDocument ePOSPrintDocument, string LotteryCode, string printerOperatorCode, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                XmlNode newNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNameDirectIO);
                AppendAttribute(newNode, XMLAttrNameCommand, "1135");
                // The data is the operator code, the lottery code right-padded with spaces to 16
                // characters, then the fixed characters 0000; code "AB12" becomes "AB12" plus 12
                // spaces. PadRight never truncates, so a code longer than 16 characters widens the
                // field, and a null code throws NullReferenceException.
                AppendAttribute(newNode, XMLAttrNameData, printerOperatorCode + LotteryCode.PadRight(16, ' ') + "0000");

                rootNode.AppendChild(newNode);
            }
        }
        /// <summary>
        /// Generic pass-through: command and data are written as given, with no padding or
        /// formatting, so the caller must build the exact data string.
        /// </summary>
        internal static void PrintDirectIO(XmlDocument ePOSPrintDocument, string cmd, string data, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                XmlNode newNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNameDirectIO);
                AppendAttribute(newNode, XMLAttrNameCommand, cmd);
                AppendAttribute(newNode, XMLAttrNameData, data);
                rootNode.AppendChild(newNode);
            }
        }

        /// <summary>
        /// Append an adjustment line item to an XMLDocument.
        /// </summary>
        /// <param name="PrinterOperatorCode">operatorCode used</param>
        /// <param name="adjustmentType">
        /// Is definned in https://download4.epson.biz/sec_pubs/pos/reference_en/pos_command_ss/discount_increase/index.html
        /// </param>
        /// <param name="description">Text describing the adjustment</param>
        /// <param name="amount">amount of adjustment</param>
        /// <param name="department">department (for Item adjustments only)</param>
        /// <param name="justification">Value in AdjustmentJustificationEnum</param>
        /// <param name="comment">For trace purposes</param>
        internal static void PrintRecAdjustment(XmlDocument ePOSPrintDocument, string PrinterOperatorCode,
            FiscalDevice.DiscountSupplementType adjustmentType, string description, decimal amount,
            int department, int justification, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                XmlNode newNode;
                // The four subtotal types produce printRecSubtotalAdjustment with no department.
                // Every other type becomes printRecItemAdjustment, with the department written
                // first, so the attribute order differs between the two cases.
                switch (adjustmentType)
                {
                    case FiscalDevice.DiscountSupplementType.DiscountSubTotalPrinted:
                    case FiscalDevice.DiscountSupplementType.DiscountSubTotalNotPrinted:
                    case FiscalDevice.DiscountSupplementType.SurchargeSubTotalPrinted:
                    case FiscalDevice.DiscountSupplementType.SurchargeSubTotalNotPrinted:
                        newNode = ePOSPrintDocument.CreateElement(XMLNodeNamePrintRecSubTotalAdjustment);
                        break;
                    default:
                        newNode = ePOSPrintDocument.CreateElement(XMLNodeNamePrintRecItemAdjustment);
                        AppendAttribute(newNode, XMLAttrNameDepartment, department.ToString());
                        break;
                }
                AppendAttribute(newNode, XMLAttrNameOperator, PrinterOperatorCode);
                // The adjustment type is sent as the enum's integer value, not its name.
                AppendAttribute(newNode, XMLAttrNameAdjustmentType, ((int)adjustmentType).ToString());
                AppendAttribute(newNode, XMLAttrNameDescription, EscapeString(description));
                // Amount 5m gives "5" and 0.75m gives "0,75".
                AppendAttribute(newNode, XMLAttrNameAmount, amount.ToString(numberFormat));
                AppendAttribute(newNode, XMLAttrNameJustification, justification.ToString());
                rootNode.AppendChild(newNode);
            }
        }
        /// <summary>
        /// 
        /// https://download.epson.biz/sec_pubs/pos/reference_en/pos_command_ss/printing/barcode/index.html
        /// </summary>
        /// <param name="position">0,1,2  Center, left, right</param>
        /// <param name="width">Barcode width in discplay dots</param>
        /// <param name="height">Barcode height in display dots</param>
        /// <param name="HRIPosition">0-3; TSPLCommand.HRI_POSITION_NONE;.HRI_POSITION_ABOVE; _BELOW and _ABOVE_AND_BELOW</param>
        /// <param name="HRIFont"> 0 - 4; always use font 0</param>
        /// <param name="codeType">TSPLCommand.NoJustification: CODE_TYPE_UPC_A, etc + CODE_TYPE_QRCODE_MODEL_2, _1 and CODE_TYPE_CODE128</param>
        /// <param name="code">Print barcode based on epos</param>
        /// <param name="comment">e.g bar code type UPC_A</param>
        internal static void PrintBarCode(XmlDocument ePOSPrintDocument, string printerOperatorCode,
                        int position, int width, int height,
                        int HRIPosition, int HRIFont,
                        int codeType,
                        string code, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                // e.g: comment "Barcode: encoded in type UPC_A string 435687489713"
                XmlNode newNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNamePrintBarCode);
                AppendAttribute(newNode, XMLAttrNameOperator, printerOperatorCode);
                // Position, sizes and HRI settings are plain integers, so the comma formatter
                // leaves them unchanged.
                AppendAttribute(newNode, XMLAttrNamePosition, position.ToString(numberFormat));
                AppendAttribute(newNode, XMLAttrNameWidth, width.ToString(numberFormat));
                AppendAttribute(newNode, XMLAttrNameHeight, height.ToString(numberFormat));
                AppendAttribute(newNode, XMLAttrNameHRIPosition, HRIPosition.ToString(numberFormat));
                AppendAttribute(newNode, XMLAttrNameHRIFont, HRIFont.ToString(numberFormat));
                // The codeType attribute is taken from the comment text: everything after the
                // first "type ", uppercased. Comment "Barcode type ean13" yields "EAN13", while
                // "Barcode: encoded in type UPC_A string 435687489713" yields "UPC_A STRING
                // 435687489713". Without "type ", IndexOf returns -1, so the substring starts at
                // index 4.
                AppendAttribute(newNode, XMLAttrNameCodeType, comment.Substring(comment.IndexOf("type ") + 5).ToUpper());
                AppendAttribute(newNode, XMLAttrNameCode, code);
                rootNode.AppendChild(newNode);
            }
        }

        internal static void PrintGraphicCoupon(XmlDocument ePOSPrintDocument, string printerOperatorCode,
                                            GraphicFormat graphicFormat, string base64GraphicData, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                XmlNode newNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNamePrintGraphicCoupon);
                AppendAttribute(newNode, XMLAttrNameOperator, printerOperatorCode);
                // As in SetLogo, the format is written by enum name and the base64 image goes into
                // the element text. Here the text is assigned unconditionally.
                AppendAttribute(newNode, XMLAttrNameGraphicFormat, graphicFormat.ToString());
                newNode.InnerText = base64GraphicData;
                rootNode.AppendChild(newNode);
            }
        }

        internal static void PrintQRCode(XmlDocument ePOSPrintDocument, string printerOperatorCode,
            int QRCodeAlignment, int QRCodeSize, int QRCodeErrorCorrection, int codeType, string code, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                string qrType = "";
                // Only codeType 91 selects QRCODE1; any other value, including 0, gives QRCODE2.
                if (codeType == 91)
                {
                    qrType = "QRCODE1";
                }
                else
                {
                    qrType = "QRCODE2";
                }
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                // A QR code reuses the printBarCode element name but carries the qRCode alignment,
                // size and error-correction attributes instead of position, width, height and HRI.
                XmlNode newNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNamePrintBarCode);
                AppendAttribute(newNode, XMLAttrNameOperator, printerOperatorCode);
                AppendAttribute(newNode, XMLAttrNameQRCodeAlignment, QRCodeAlignment.ToString(numberFormat));
                AppendAttribute(newNode, XMLAttrNameQRCodeSize, QRCodeSize.ToString(numberFormat));
                AppendAttribute(newNode, XMLAttrNameQRCodeErrorCorrection, QRCodeErrorCorrection.ToString(numberFormat));
                AppendAttribute(newNode, XMLAttrNameCodeType, qrType);
                AppendAttribute(newNode, XMLAttrNameCode, code);
                rootNode.AppendChild(newNode);
            }
        }
        /// <summary>
        /// https://download4.epson.biz/sec_pubs/pos/reference_en/pos_command_ss/fiscal/printrecrefund/index.html
        /// </summary>
        internal static void PrintRecRefund(XmlDocument ePOSPrintDocument, string printerOperatorCode, string description, decimal quantity, decimal unitPrice, int department, FiscalDevice.DisplayTextAlignement justification, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                XmlNode newNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNamePrintRecRefund);
                // Same attribute set and formatting as PrintRecItem, under a printRecRefund
                // element; quantity 1m and unitPrice 9.99m become "1" and "9,99".
                AppendAttribute(newNode, XMLAttrNameOperator, printerOperatorCode);
                AppendAttribute(newNode, XMLAttrNameDescription, EscapeString(description));
                AppendAttribute(newNode, XMLAttrNameQuantity, quantity.ToString(numberFormat));
                AppendAttribute(newNode, XMLAttrNameUnitPrice, unitPrice.ToString(numberFormat));
                AppendAttribute(newNode, XMLAttrNameDepartment, department.ToString());
                AppendAttribute(newNode, XMLAttrNameJustification, ((int)justification).ToString());
                rootNode.AppendChild(newNode);
            }
        }
        /// <summary>
        /// https://download4.epson.biz/sec_pubs/pos/reference_en/pos_command_ss/fiscal/escfiscalreceiptend/index.html
        /// </summary>
        /// <param name="ePOSPrintDocument"></param>
        /// <param name="PrinterOperatorCode"></param>
        /// <param name="comment"></param>
        internal static void CloseFiscalReceipt(XmlDocument ePOSPrintDocument, string PrinterOperatorCode, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                // Appended after everything added so far, so any element added after this call
                // would follow the end command in the document.
                XmlNode endNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNameEndFiscalReceipt);
                AppendAttribute(endNode, XMLAttrNameOperator, PrinterOperatorCode);
                rootNode.AppendChild(endNode);
            }
        }
        internal static void CloseNonFiscalReceipt(XmlDocument ePOSPrintDocument, string PrinterOperatorCode, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                // Non-fiscal counterpart of CloseFiscalReceipt: endNonFiscal with only the
                // operator attribute.
                XmlNode endNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNameEndNonFiscalReceipt);
                AppendAttribute(endNode, XMLAttrNameOperator, PrinterOperatorCode);
                rootNode.AppendChild(endNode);
            }
        }

        internal static void CloseFreeInvoice(XmlDocument ePOSPrintDocument, string printerOperatorCode, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                // Free invoices end with endFiscalDocument plus operationType="0", which
                // CloseDirectInvoice leaves out.
                XmlNode endNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNameEndFiscalDocument);
                AppendAttribute(endNode, XMLAttrNameOperator, printerOperatorCode);
                AppendAttribute(endNode, XMLAttrNameOperationType, "0");
                rootNode.AppendChild(endNode);
            }
        }
        internal static void CloseFreeInvoiceFromTicket(XmlDocument ePOSPrintDocument, string printerOperatorCode, string comment)
        {
            XmlNode rootNode = ePOSPrintDocument?.DocumentElement;
            if (rootNode != null)
            {
                FiscalDevice.MyInstance.Utils.Trc(string.Format("EPOSPrintXMLHelper: {0}", comment));
                // Pairs with OpenFreeInvoiceFromTicket: that document is closed by another
                // directIO command whose data is the operator code followed by six zero
                // characters.
                XmlNode endNode = ePOSPrintDocument.CreateElement(
                    XMLNodeNameDirectIO);
                AppendAttribute(endNode, XMLAttrNameCommand, "1097");
                AppendAttribute(endNode, XMLAttrNameData, printerOperatorCode+"000000");
                rootNode.AppendChild(endNode);
            }
        }
        internal static XmlAttribute AppendAttribute(XmlNode node, string attributeName
                                                    , string attributeValue)
        {
            // The attribute is created through the node's OwnerDocument, so the node must be an
            // element that belongs to a document. The value is stored as plain text and escaped by
            // the XML writer on output.
            XmlAttribute newAttribute = node.OwnerDocument.CreateAttribute(attributeName);
            newAttribute.Value = attributeValue;
            node.Attributes.Append(newAttribute);
            return newAttribute;
        }

        static EPOSPrintXMLHelper()
        {
            // The invariant NumberFormatInfo is read-only, so it is cloned before its separators
            // are changed; setting them on the original would throw InvalidOperationException.
            numberFormat = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
            // The chained assignment sets all three decimal separators to a comma.
            numberFormat.CurrencyDecimalSeparator =
                numberFormat.NumberDecimalSeparator =
                numberFormat.PercentDecimalSeparator = ",";
            // Group separators are emptied. Decimal's default "G" format emits no grouping anyway,
            // so 1234567.8m is written as "1234567,8".
            numberFormat.CurrencyGroupSeparator =
                numberFormat.NumberGroupSeparator =
                numberFormat.PercentGroupSeparator = "";
        }

        public static string EscapeString(string line)
        {
            // Returns the input as is. Characters such as & and < in attribute values are still
            // escaped by the XML writer when the document is saved.
            return line;
        }
    }
}
