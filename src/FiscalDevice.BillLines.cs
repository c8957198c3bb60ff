/*
 * Builds and sends the printer command frames for fiscal receipts and non-fiscal documents. It
 * covers opening a receipt (with an optional e-receipt recipient and a refund or void reference),
 * item, returned-item, discount, supplement, text and VAT-code lines, and closing non-fiscal slips
 * with retries. Each frame is a four-digit command code, then PrinterOperatorCode, then
 * fixed-width fields sent through the connection. CleanOpenBills resets the per-receipt state
 * (_subtotal, _vatId, _lastArticleDepartment, payments, afterPaymentTextLine) when a receipt
 * opens. The item methods then set _vatId, which picks the department that later discounts and
 * supplements reuse, and PrintText switches to trailer rows once payments exist.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Xml;
using TCPOS.Debug;
using TCPOS.DbHelper;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;
using FiscalPrinterEpsonFP90III.DataClasses;
using System.Globalization;
using System.Net;
using Translation = TCPOS.Translation;

namespace FiscalPrinterEpsonFP90III
{
    public partial class FiscalDevice : TCPOS.FrontEnd.Devices.FiscalPrinters.FiscalPrinterBase, TCPOS.FrontEnd.Devices.Interfaces.IDrawer, TCPOS.FrontEnd.Devices.SharedInterfaces.IDisplay, TCPOS.FrontEnd.Devices.Interfaces.ISlipPrinter, System.IDisposable
    {

        /// <summary>
        /// Tries to close the open non-fiscal document with command 1065, making at most three
        /// attempts. After an answer starting with "ERR", it reads status 1074 and decides from two
        /// status characters whether to stop. Reaching the retry limit only traces and returns; no
        /// exception reaches the caller.
        /// </summary>
        public virtual void SendCloseNonFiscalBillCommand(string comment)
        {
            var isClosed = false;
            int retrycounter = 0;
            // The queued barcode commands and the escape-mode buffer are sent before the close
            // frame, so they still belong to the document being closed.
            if (ShouldTransmitEscModeBuffer)
            {
                SendBarcodesESCCommand();
                MySerialBaseConnection.SendBuffer(escModeBuffer);
            }
            while (!isClosed)
            {
                retrycounter++;
                // The close frame uses a 20-second timeout, which is longer than MyTimeOut.
                isClosed = MySerialBaseConnection.SendFrame("1065" + PrinterOperatorCode, out var answer, 20000, Translation.Trl.T(comment));
                if (!isClosed && answer != null && answer.StartsWith("ERR"))
                {
                    var status = string.Empty;
                    MySerialBaseConnection.SendFrameNoCheck("1074" + PrinterOperatorCode, out status, MyTimeOut, string.Format(Translation.Trl.T("Printer operator") + " {0} " + Translation.Trl.T("ask printer status"), PrinterOperatorCode));
                    // The length check guarantees that indices 16 and 19 exist before they are
                    // read; a shorter or foreign answer skips the recovery logic and falls through
                    // to the retry count.
                    if (status != null && status.StartsWith("1074") && status.Length > 19)
                    {
                        if (status[16] == '0') // Check if a new non fiscal receipt is needed
                        {
                            // These are static fields, so the change affects every FiscalDevice
                            // instance and not just this call.
                            FiscalDevice.MaxRetrycounter = 1;
                            FiscalDevice.FlagRispostaNear = false;
                        }
                        Trace.Trc("Error on CloseNonFiscalBill, Check status : {0}", status);
                        // A '1' at index 19 is treated as the document already being closed, so
                        // the loop stops without another 1065 attempt.
                        if (status[19] == '1') //Check if Non Fiscal Bill not closed
                        {
                            Trace.Trc("NonFiscalBill Already Closed, continue!!!");
                            isClosed = true;
                            break;
                        }
                        Trace.Trc("NonFiscalBill Not Yet Closed, retry!!!");
                        // When the static flagDocFiscalOK is set, a reset frame 1088 is sent
                        // through MyInstance's connection and the close is treated as done.
                        if (FiscalDevice.flagDocFiscalOK)
                        {
                            Trace.Trc("FiscalBill Closed, try reset printer and exit!!!");
                            FiscalDevice.MyInstance.MyConnection.SendFrameNoCheck("1088"+ FiscalDevice.MyInstance.PrinterOperatorCode, out var _, MyTimeOut, string.Format("Printer operator {0} reset printer", FiscalDevice.MyInstance.PrinterOperatorCode));
                            isClosed = true;
                            break;
                        }
                    }
                }
                // This is checked after each failed attempt, so attempts 1 and 2 retry and a third
                // failure ends the loop with isClosed still false.
                if (!isClosed && retrycounter >= 3)
                {
                    Trace.Trc("Too many retry, exit!!!");
                    break;
                }
            }
        }

        /// <summary>
        /// The text is converted and padded to CharsPerLine, then wrapped as "1064" + operator code
        /// + "1" + text and sent with a 10-second timeout. The printer answer is discarded.
        /// </summary>
        public virtual void PrintNonFiscalText(string line)
        {
            var trcMsg = string.Format("{0}: " + Translation.Trl.T("Printer operator") + " {1} " + Translation.Trl.T("printing text") + " {2}", Name, PrinterOperatorCode, line);
            var formattedLine = FormatString(ConvertString(line, true), CharsPerLine);
            formattedLine = $"1064{PrinterOperatorCode}1{formattedLine}";
            MyConnection.SendFrame(formattedLine, out var _, 10000, trcMsg);
        }

        /// <summary>
        /// Prints a non-fiscal document between OpenNonFiscalBill and CloseNonFiscalBill. If the
        /// open fails, nothing is printed and the close is not attempted.
        /// </summary>
        protected override void PrintNonFiscalLines(string[] lines, int maxLen)
        {
            var openNonFiscalBillResult = OpenNonFiscalBill();
            if (!openNonFiscalBillResult)
            {
                Trace.Trc("Stampante OFFLINE, salto la stampa della parte non fiscale!!!");
                return;
            }
            foreach (var line in lines)
            {
                // A line must both start with "<barcode" and end with "</barcode>" to be parsed as
                // a barcode; anything else, including a partial tag, is printed as literal text.
                if (line.StartsWith("<barcode") && line.EndsWith("</barcode>"))
                {
                    NameValueCollection attributes = default;
                    string barcode = default;
                    ParseXml(line, ref attributes, ref barcode);
                    PrintFiscalBarcode(attributes, barcode);
                    continue;
                }
                PrintNonFiscalText(line);
            }
            CloseNonFiscalBill();
        }

        public static bool EmailIsValid(string email)
        {
            string expresion = "^([\\w-\\.]+)@((\\[[0-9]{1,3}\\.[0-9]{1,3}\\.[0-9]{1,3}\\.)|(([\\w-]+\\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\\]?)$";
            return Regex.IsMatch(email, expresion);
        }
        /// <summary>
        /// Accepts an optional "+39" prefix followed by exactly ten digits starting with 3, e.g.
        /// "+393331234567" or "3331234567". Spaces, dashes and numbers starting with 0 fail.
        /// </summary>
        public static bool IsPhoneNumber(string number)
        {
            return Regex.Match(number, "^([+]39)?(3[\\d]{2})([\\d]{7})$").Success;
        }
        /// <summary>
        /// Opens a fiscal receipt after resetting per-receipt state. On suitable firmware it
        /// registers an e-receipt recipient, then either begins a normal sale or writes the refund
        /// or void reference lines. A second firmware-gated block handles the
        /// RT_DOCUMENT_NUMBER_PLUS custom field and records its void numbers in the database.
        /// </summary>
        protected override void OpenFiscalBill(XmlNode node, string voidCode, int transNum, int logoIndex)
        {
            CleanOpenBills(node,logoIndex);
            OpenFiscalReceipt(string.Format("{0}: printer operator {1} open fiscal bill", Name, PrinterOperatorCode));
            // CpuSwRelease is parsed with the invariant culture, so "8.01" qualifies and "7.50"
            // does not. A non-numeric release string throws here.
            if (FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 8.00m)
            {
                // An e-mail is tested first, then a phone number. Any other non-empty value is
                // sent as a customer ID with subtype "00" instead of "01" or "02".
                string text = SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_ERECEIPT"));
                if (!String.IsNullOrEmpty(text)) {
                    if (EmailIsValid(text))
                    {
                        MyConnection.SendFrame("1133010102", out var _, MyTimeOut, Translation.Trl.T("Setting Receipt Type"));
                        // PadRight only lengthens the value to 256 characters; a longer value is
                        // sent unshortened.
                        MyConnection.SendFrame("11320101" + text.PadRight(256, ' '), out var _, MyTimeOut, Translation.Trl.T("Setting email of customer"));
                    }
                    else if (IsPhoneNumber(text))
                    {
                        MyConnection.SendFrame("1133010102", out var _, MyTimeOut, Translation.Trl.T("Setting Receipt Type"));
                        MyConnection.SendFrame("11320102" + text.PadRight(256, ' '), out var _, MyTimeOut, Translation.Trl.T("Setting tel of customer"));
                    }
                    else
					{
                        MyConnection.SendFrame("1133010102", out var _, MyTimeOut, Translation.Trl.T("Setting Receipt Type"));
                        MyConnection.SendFrame("11320100" + text.PadRight(256, ' '), out var _, MyTimeOut, Translation.Trl.T("Setting ID of customer"));
                    }
                }
                
            }
            // An empty voidCode means an ordinary sale, so none of the refund or void handling
            // below runs.
            if (string.IsNullOrEmpty(voidCode))
            {
                BeginFiscalReceipt(string.Format("{0}: printer operator {1} begin fiscal bill", Name, PrinterOperatorCode));
            }
            else
            {
                if (voidCode != null && FiscalTelematicRecorder.cont_dim_array_split > 0 && FiscalTelematicRecorder.array_split != null)
                {
                    // This stores "split#closing-bill#transNum" for the split that this
                    // transaction belongs to. For example, closing 12 read and incremented to 13,
                    // bill 7, split-num "2" and transNum 55 give array_split[2] = "2#13-0007#55".
                    var vNumber = FiscalDevice.MyInstance.GetLastBillNumber(true);
                    int closingNum;
                    decimal grandTotal;
                    if (FiscalDevice.MyInstance.GetGrandTotal(out closingNum, out grandTotal))
                    {
                        closingNum++;
                    }
                    string documentVoid = string.Format("{0}-{1}", SafeConvert.ToString(closingNum), SafeConvert.ToString(vNumber).PadLeft(4, '0'));
                    // Only the first child element named "transaction" (compared
                    // case-insensitively) is used, because of the break.
                    foreach (XmlNode transNode in node.SelectNodes("*"))
                    {
                        if (transNode.Name.ToLower() == "transaction")
                        {
                            string transSplitNum = GetStringNodeValue(transNode, "split-num");
                            string voidStr = string.Format("{0}#{1}#{2}", transSplitNum, documentVoid, transNum);
                            FiscalTelematicRecorder.array_split[SafeConvert.ToInt32(transSplitNum)] = voidStr;
                            break;
                        }
                    }
                }
                // Without an IP address the reference is delegated to ProcessVoidCode. Otherwise
                // the 1078 reference frames are built here from the '#'-separated parts
                // closing#bill#serial-or-origin#date.
                if (string.IsNullOrEmpty(IPAddress))
                {
                    ProcessVoidCode(voidCode);
                }
                else
                {
                    string[] voidCodeParts = ("9999#9999#99999999999#" + DateTime.Now.ToString("ddMMyyyy")).Split('#'); // refund without the original document, as ProcessVoidCode
                    // For negative articles, RT_VOID_CODE replaces the default reference when it
                    // is set; otherwise the caller's voidCode is used.
                    if (FlagArticleNegative)
                    {
                        if (!string.IsNullOrEmpty(SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_VOID_CODE"))))
                        {
                            voidCodeParts = SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_VOID_CODE")).Split('#');
                        }
                    }
                    else
                    {
                        voidCodeParts = voidCode.Split('#');
                    }
                    // A refund-type delete whose closing and bill numbers are both 0 takes them
                    // from the transaction's AdditionalTransaction, and the numeric delete type
                    // replaces part 2.
                    if (FiscalTelematicRecorder.CurrentDeleteType == TransactionResumeData.DeleteTypes.RefundOrUnreversableZTransaction && SafeConvert.ToInt32(voidCodeParts[0]) == 0 && SafeConvert.ToInt32(voidCodeParts[1]) == 0)
                    {
                        voidCodeParts[0] = SafeConvert.ToString(BL.CurrentTransaction.AdditionalTransaction.FiscalClosingNum);
                        voidCodeParts[1] = SafeConvert.ToString(BL.CurrentTransaction.AdditionalTransaction.FiscalBillNum);
                        voidCodeParts[2] = SafeConvert.ToString(SafeConvert.ToInt32(FiscalTelematicRecorder.CurrentDeleteType));
                    }
                    // Both numbers must be positive for any reference line to be sent. The default
                    // "9999#9999" passes this check.
                    if (SafeConvert.ToInt32(voidCodeParts[0]) > 0 && SafeConvert.ToInt32(voidCodeParts[1]) > 0)
                    {
                        DateTime documentDate = default(DateTime);
                        // A date part longer than 8 characters is read as year, month, day, hour,
                        // minute and second, which needs at least 14 characters. Exactly 8
                        // characters are parsed as ddMMyyyy; anything else throws.
                        if (voidCodeParts[3].Length > 8)
                        {
                            documentDate = new DateTime(int.Parse(voidCodeParts[3].Substring(0, 4)), int.Parse(voidCodeParts[3].Substring(4, 2)), int.Parse(voidCodeParts[3].Substring(6, 2)), int.Parse(voidCodeParts[3].Substring(8, 2)), int.Parse(voidCodeParts[3].Substring(10, 2)), int.Parse(voidCodeParts[3].Substring(12, 2)));
                        }
                        else
                        {
                            documentDate = DateTime.ParseExact(voidCodeParts[3], "ddMMyyyy", CultureInfo.InvariantCulture);
                        }
                        // A negative article is a refund regardless of the delete type. Otherwise
                        // only the RefundOrUnreversableZTransaction delete type makes it a refund,
                        // and every other type produces a VOID line.
                        var isRefund = (!FlagArticleNegative) ? (FiscalTelematicRecorder.CurrentDeleteType == TransactionResumeData.DeleteTypes.RefundOrUnreversableZTransaction) : true;
                        if (isRefund)
                        {

                            // Part 2 values starting with "POS", "VR" or "ND" are sent verbatim.
                            // Otherwise a non-empty deleteSerialNumber takes precedence over part
                            // 2.
                            if (voidCodeParts[2].StartsWith("POS") || voidCodeParts[2].StartsWith("VR") || voidCodeParts[2].StartsWith("ND"))
                            {
                                SendDirectIOCommand("1078", PrinterOperatorCode + "40101REFUND " + Utils.FormatInteger(SafeConvert.ToInt32(voidCodeParts[0]), 4) + " " + Utils.FormatInteger(SafeConvert.ToInt32(voidCodeParts[1]), 4) + " " + documentDate.ToString("ddMMyyyy") + " " + voidCodeParts[2], "Refund");
                            }
                            else
                            {
                                SendDirectIOCommand("1078", PrinterOperatorCode + "40101REFUND " + Utils.FormatInteger(SafeConvert.ToInt32(voidCodeParts[0]), 4) + " " + Utils.FormatInteger(SafeConvert.ToInt32(voidCodeParts[1]), 4) + " " + documentDate.ToString("ddMMyyyy") + " " + ((!string.IsNullOrEmpty(FiscalTelematicRecorder.deleteSerialNumber)) ? FiscalTelematicRecorder.deleteSerialNumber : voidCodeParts[2]), "Refund");
                            }
                        }
                        else
                        {
                            // The void reference goes straight through SendFrame with a 10-second
                            // timeout, whereas refunds use SendDirectIOCommand.
                            MyConnection.SendFrame("1078" + PrinterOperatorCode + "40101" + "VOID " + Utils.FormatInteger(SafeConvert.ToInt32(voidCodeParts[0]), 4) + " " + Utils.FormatInteger(SafeConvert.ToInt32(voidCodeParts[1]), 4) + " " + documentDate.ToString("ddMMyyyy") + " " + ((!string.IsNullOrEmpty(FiscalTelematicRecorder.deleteSerialNumber)) ? FiscalTelematicRecorder.deleteSerialNumber : voidCodeParts[2])
                                , out var _, 10000, "Void ");
                        }
                       
                    }
                }
                // Because && binds tighter than ||, this reads as (TRType "M" and release ≥ 10.04)
                // or (TRType "I" and release ≥ 6.04).
                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) &&(FiscalDevice.MyInstance.TRType == "M" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04m || FiscalDevice.MyInstance.TRType == "I" && decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.04m))
                {
                    string docVdRef = SafeConvert.ToString(BL.CurrentTransaction.GetCustomField("RT_DOCUMENT_NUMBER_PLUS"));
                    XmlNodeList xmlNodeList = node.SelectNodes("payment");
                    // Only the branch with a non-empty docVdRef sends anything; a subsidy payment
                    // alone passes both checks but does nothing further.
                    if (xmlNodeList != null && xmlNodeList.Count >= 2 || !String.IsNullOrEmpty(docVdRef))
                    {
                        var xmlNodeSubsidyList = node.SelectNodes("payment[@type='subsidy']");
                        if (xmlNodeSubsidyList.Count != 0 || !String.IsNullOrEmpty(docVdRef))
                        {
                            string[] voidCodeParts = voidCode.Split('#');
                            if (!string.IsNullOrEmpty(docVdRef))
                            {
                                // The last four characters of docVdRef are the bill number, and
                                // the characters before the separator are the closing number. E.g.
                                // "0012-0034" gives bill 34 and closing 12, rebuilt as "12#34#…".
                                // voidCode needs at least four '#' parts, or the index access
                                // throws.
                                int fiscalBillNumberVdRef = SafeConvert.ToInt32(docVdRef.Substring(docVdRef.Length - 4));
                                int fiscalClosingNumberVdRef = SafeConvert.ToInt32(docVdRef.Substring(0, docVdRef.Length - 5));
                                voidCode = $"{fiscalClosingNumberVdRef}#{fiscalBillNumberVdRef}#{voidCodeParts[2]}#{voidCodeParts[3]}";
                                DateTime documentDate = voidCodeParts[3].Length > 8 ? new DateTime(int.Parse(voidCodeParts[3].Substring(0, 4)), int.Parse(voidCodeParts[3].Substring(4, 2)), int.Parse(voidCodeParts[3].Substring(6, 2)), int.Parse(voidCodeParts[3].Substring(8, 2)), int.Parse(voidCodeParts[3].Substring(10, 2)), int.Parse(voidCodeParts[3].Substring(12, 2))) : DateTime.ParseExact(voidCodeParts[3], "ddMMyyyy", CultureInfo.InvariantCulture);
                               
                                if (string.IsNullOrEmpty(IPAddress))
                                {
                                    ProcessVoidCode(voidCode);
                                }
                                else
                                {
                                    // On the IP path the VOID line uses this device's SerialNumber
                                    // instead of the third voidCode part.
                                    MyConnection.SendFrame("1078" + PrinterOperatorCode + "40101VOID " + Utils.FormatInteger(fiscalClosingNumberVdRef, 4) + " " + Utils.FormatInteger(fiscalBillNumberVdRef, 4) + " " + documentDate.ToString("ddMMyyyy") + " " + SerialNumber, out var _, 10000, "Void Plus");
                                }
                                // The stored void numbers are the last bill number minus one and
                                // the read closing number plus one. For example, a last bill of 8
                                // and closing 12 store 7 and 13.
                                var voidBillNum = FiscalDevice.MyInstance.GetLastBillNumber(true) - 1;
                                decimal grandTotal;
                                if (FiscalDevice.MyInstance.GetGrandTotal(out var voidClosingNum, out grandTotal))
                                {
                                    voidClosingNum++;
                                }
                                // Single quotes in docVdRef are doubled, so a value like "A'B"
                                // stays one SQL literal.
                                string sql = $"UPDATE trans_rt_fiscal_docs SET rt_void_fiscal_closing_num = {voidClosingNum}, rt_void_fiscal_bill_num = {voidBillNum}  WHERE rt_document_number = '{docVdRef.Replace("'", "''")}' ";
                                DbComplexRecord dbComplexRecord = new DbComplexRecord();
                                dbComplexRecord.PreStatements.Add(sql);
                                BL.DB.InsertComplexRecord(dbComplexRecord);
                            }

                        }
                    }
                }

            }
        }

        /// <summary>
        /// Resets the running subtotal, department, VAT id, payments and trailer counter, and
        /// records the last bill number in calculateTransNum before voiding any open documents. A
        /// logoIndex of -1 skips the logo setup frames.
        /// </summary>
        protected virtual void CleanOpenBills(XmlNode node, int logoIndex)
        {
            _subtotal = 0M;
            _lastArticleDepartment = 0;
            _vatId = string.Empty;
            calculateTransNum = GetLastBillNumber(true);
            VoidOpenBills(node);
            payments.Clear();
            afterPaymentTextLine = 0;
            if (logoIndex != -1)
            {
                // The index is zero-padded to three digits, so logo 5 becomes "401509005". The
                // next two frames send the fixed values 002 and 001.
                MyConnection.SendFrame("401509" + $"{logoIndex:000}", out var _, MyTimeOut, string.Format(Translation.Trl.T("Set graphic logo index") + " = {0}", logoIndex));
                MyConnection.SendFrame("401510" + $"{2:000}", out var _, MyTimeOut, Translation.Trl.T("Set footer logo to the second bitmap sent"));
                MyConnection.SendFrame("401522" + $"{1:000}", out var _, MyTimeOut, Translation.Trl.T("Centred logo"));
            }
        }

        /// <summary>
        /// Before any payment, text goes out as an additional-description row with index 0. After a
        /// payment, each call becomes the next trailer row, numbered 1, 2, 3, and so on. Attribute
        /// bit 1 selects bold and bit 2 double height.
        /// </summary>
        protected override void PrintText(string text, TCPOS.FrontEnd.Devices.FiscalPrinters.FiscalPrinterBase.FontAttributes attributes)
        {
            Utils.Trc("{0}: Printer operator {3} printText Attributes={1}, '{2}'", Name, attributes, text, PrinterOperatorCode);

            string comment = "Adding additional description";

            var rowType = FiscalDevice.RowTypes.AdditionalDescription;
            var index = 0;
            if (payments.Count > 0)
            {
                afterPaymentTextLine++;
                rowType = FiscalDevice.RowTypes.Trailer;
                index = afterPaymentTextLine;
                comment = string.Format("Adding additional row {0}", afterPaymentTextLine);
            }

            var fontAttributes = FiscalDevice.EpsonFontAttributes.Normal;
            if (((int)attributes & 1) > 0)
            {
                fontAttributes = FiscalDevice.EpsonFontAttributes.Bold;
                comment += " [Bold]";
            }

            // When both bits are set, double height overrides bold for the font, although the
            // comment gets both tags.
            if (((int)attributes & 2) > 0)
            {
                fontAttributes = FiscalDevice.EpsonFontAttributes.DoubleHeight;
                comment += " [High]";
            }

            var formattedArticle = FormatString(ConvertString(text), CharsPerLine);
            SendTextCommand(formattedArticle, comment, rowType, fontAttributes, index);
        }

        /// <summary>
        /// Frame layout is "1078" + operator + row type (1 digit) + index (2 digits) + "0" + font
        /// digit + text; index 3 becomes "03".
        /// </summary>
        public virtual bool SendTextCommand(string message, string comment, FiscalDevice.RowTypes rowType, FiscalDevice.EpsonFontAttributes fontAttributes, int index)
        {
            var expectedAnswer = string.Format("1078" + PrinterOperatorCode);
            var frame = string.Format("{4}{0:d1}{1:d2}0{2}{3}", (int)rowType, index, (int)fontAttributes, message, expectedAnswer);
            var sent = MyConnection.SendFrame(frame, out var answer, MyTimeOut, Translation.Trl.T(comment));
            // The result is true only when the send succeeded and the answer equals exactly "1078"
            // + operator code. A null answer compares as greater, so it yields false.
            return sent && expectedAnswer.CompareTo(answer) == 0;
        }

        /// <summary>
        /// For zero-VAT items on TR devices, rt-vat-id sets _vatId, and "0" clears it. If the node
        /// lacks rt-vat-id, _vatId keeps the previous item's value, which then drives the
        /// department choice.
        /// </summary>
        protected override void PrintArticle(XmlNode node, string description, string quantityDescription, decimal quantity, decimal weight, decimal unitAmount, decimal totalPrice, decimal discountAmount, decimal? taxableAmount, decimal vatPercent)
        {
            if (isTR && vatPercent == 0M)
            {
                var vatIDRt = node.SelectSingleNode("rt-vat-id");
                if (vatIDRt != null)
                {
                    _vatId = vatIDRt.InnerText;
                    if (_vatId == "0")
                    {
                        _vatId = string.Empty;
                    }
                }
            }
            ManageArticleSplittingAndSendCommands(description, quantityDescription, quantity, totalPrice, discountAmount, taxableAmount, vatPercent, SendArticleCommand, string.Format("{0}: Printer operator {3} printArticle,{1} - {2:N}", Name, description, totalPrice, PrinterOperatorCode));
            _subtotal += totalPrice;
        }

        protected override void PrintReturnedArticle(XmlNode node, string description, string quantityDescription, decimal quantity, decimal weight, decimal unitAmount, decimal absoluteTotalPrice, decimal discountAmount, decimal? absoluteTaxableAmount, decimal vatPercent)
        {
            // The discount takes the sign of the quantity: a discount of 2 with quantity -3
            // becomes -2, and quantity 0 makes it 0.
            discountAmount *= Math.Sign(quantity);
            List<ArticleInfo> list = new List<ArticleInfo>
            {
                new ArticleInfo(description, quantityDescription, 1M, 0M, 0M, absoluteTotalPrice, discountAmount, absoluteTaxableAmount, vatPercent, string.Format("{0}: Printer operator {3} printing returned article, {1} - {2:N}", Name, description, absoluteTotalPrice, PrinterOperatorCode))
            };
            // Unlike PrintArticle, the lookup also runs when _vatId is empty. If rt-vat-id is
            // missing, it falls back to the rt_vat_id field of the VAT record whose code matches
            // vat-code.
            if (isTR && (vatPercent == 0M || string.IsNullOrEmpty(_vatId)))
            {
                var vatIDRt = node.SelectSingleNode("rt-vat-id");
                if (vatIDRt != null)
                {
                    _vatId = vatIDRt.InnerText;
                    if (_vatId == "0")
                    {
                        _vatId = string.Empty;
                    }
                }
                else if (node.SelectSingleNode("vat-code") != null)
                {
                    var nodenew = node.SelectSingleNode("vat-code");
                    DbVat dbVat = null;
                    // The loop has no break, so if several VAT records share the code, the last
                    // one wins.
                    foreach (var item in BL.DB.Vats)
                    {
                        if (item.Code == nodenew.InnerText)
                        {
                            dbVat = item;
                        }
                    }
                    if (dbVat != null)
                    {
                        var other = dbVat.GetOtherFieldByname("rt_vat_id");
                        if (other != null)
                        {
                            _vatId = other.Value.ToString();
                        }
                    }
                }
            }
            if (list != null)
            {
                foreach (ArticleInfo item2 in list)
                {
                    ManageArticleSplittingAndSendCommands(item2, SendReturnedArticleCommand);
                }
            }
            // The subtotal is reduced by the absolute price, mirroring the addition in
            // PrintArticle.
            _subtotal -= absoluteTotalPrice;
        }

        protected void ManageArticleSplittingAndSendCommands(ArticleInfo articleInfo, DelegateSendArticleCommand sendArticleDelegate)
        {
            ManageArticleSplittingAndSendCommands(articleInfo.Description, articleInfo.QuantityDescription, articleInfo.Quantity, articleInfo.DiscountedPrice, articleInfo.Discount, articleInfo.TaxableAmount, articleInfo.VatPercent, sendArticleDelegate, articleInfo.Comment);
        }

        /// <summary>
        /// This picks the department into _lastArticleDepartment, which later discounts also use,
        /// and then sends the item through the given delegate. With TR, zero VAT and a set _vatId,
        /// ids 5–9 map to departments 10–14. Other ids are looked up in VatConverter.vatsRTIDDep
        /// when CheckVatDep allows it, and everything else falls back to 99.
        /// </summary>
        protected void ManageArticleSplittingAndSendCommands(string description, string quantityDescription, decimal quantity, decimal discountedPrice, decimal discount, decimal? taxableAmount, decimal vatPercent, DelegateSendArticleCommand sendArticleDelegate, string comment)
        {
            var checkVatDep = CheckVatDep();
            if (isTR && vatPercent == 0 && !string.IsNullOrEmpty(_vatId))
            {
                switch (_vatId)
                {
                    case "5":
                        _lastArticleDepartment = 10;
                        break;
                    case "6":
                        _lastArticleDepartment = 11;
                        break;
                    case "7":
                        _lastArticleDepartment = 12;
                        break;
                    case "8":
                        _lastArticleDepartment = 13;
                        break;
                    case "9":
                        _lastArticleDepartment = 14;
                        break;
                    default:
                        // For example, _vatId "7" gives 12, while "3" gives the vatsRTIDDep entry
                        // for 3 if present, otherwise 99.
                        _lastArticleDepartment = checkVatDep ? VatConverter.vatsRTIDDep.ContainsKey(SafeConvert.ToInt32(_vatId)) ? VatConverter.vatsRTIDDep[SafeConvert.ToInt32(_vatId)] : 99 : 99;
                        break;
                }
            }
            else
            {
                _lastArticleDepartment = checkVatDep ? (VatConverter.vatsRTIDDep.ContainsKey(SafeConvert.ToInt32(_vatId)) ? VatConverter.vatsRTIDDep[SafeConvert.ToInt32(_vatId)] : 99) : 99;
            }

            decimal VATSubjectAmount, VATExemptAmount;
             taxableAmount = 0m;
            if (vatPercent != 0 && DoPartialVatExemption(discountedPrice, discount, taxableAmount, out VATSubjectAmount, out VATExemptAmount))
            {
                quantityDescription = string.Format("{0} {1}", quantityDescription, description);
                description = "";
                PrintText(quantityDescription);
                sendArticleDelegate(description, 1, VATSubjectAmount, _lastArticleDepartment, DisplayTextAlignement.DisplayFirstCharacters, comment + ": Taxed fraction");
                sendArticleDelegate(description, 1, VATExemptAmount, 1/*exempt department*/, DisplayTextAlignement.DisplayFirstCharacters, comment + ": Tax free fraction");
            }
            else
            {
                // A quantity description is printed as its own text line first, and the item is
                // then sent with quantity 1 so that the price field carries the line total.
                if (!string.IsNullOrEmpty(quantityDescription))
                {
                    PrintText(quantityDescription);
                    quantity = 1;
                }
                sendArticleDelegate(description,
                                      quantity,
                                      discountedPrice,
                                      _lastArticleDepartment, 
                                      DisplayTextAlignement.DisplayFirstCharacters, 
                                      comment);
            }
        }

        /// <summary>
        /// The split is made against the pre-discount price. For example, discounted 8 plus
        /// discount 2 gives an original of 10; a taxable amount of 6 yields 6 subject and 4 exempt.
        /// A taxable amount of 12 caps the subject at 10 with 0 exempt, but still returns true.
        /// </summary>
        protected bool DoPartialVatExemption(decimal discountedPrice, decimal discount, decimal? taxableAmount, out decimal VATSubjectAmount, out decimal VATExemptAmount)
        {
            decimal originalPrice = discountedPrice + discount;
            VATSubjectAmount = originalPrice;
            VATExemptAmount = 0.0m;
            bool doSplit = taxableAmount.HasValue && (taxableAmount.Value != originalPrice && taxableAmount.Value != 0 && originalPrice != 0);
            if (doSplit)
            {
                VATSubjectAmount = Math.Abs(taxableAmount.Value) < Math.Abs(originalPrice) ? ((decimal)taxableAmount) : originalPrice;
                VATExemptAmount = originalPrice - VATSubjectAmount;
            }
            return doSplit;
        }

        public virtual void SendArticleCommand(string description, decimal quantity, decimal totalPrice, int department, DisplayTextAlignement justification, string comment)
        {
            // Frame: "1080" + operator + 32-character description + quantity×1000 as 7 digits +
            // price×100 as 9 digits + department as 2 digits + alignment digit. For example,
            // quantity 2, price 7.50 and department 12 give "0002000", "000000750" and "12".
            var cmd = "1080" + PrinterOperatorCode + FormatString(ConvertString(description, true), 32) + $"{quantity * 1000:0000000}{totalPrice * 100:000000000}{department:00}{(int)justification}";
            MyConnection.SendFrame(cmd, out var _, MyTimeOut, Translation.Trl.T(comment));
        }

        public virtual void SendReturnedArticleCommand(string quantityDescription, decimal returnQuantity, decimal totalPrice, int department, DisplayTextAlignement justification, string comment)
        {
            // This uses the same layout as the sale frame, but with command 1081 and a fixed
            // 10-second timeout.
            var cmd = "1081" + PrinterOperatorCode + FormatString(ConvertString(quantityDescription, true), 32) + $"{returnQuantity * 1000:0000000}{totalPrice * 100:000000000}{department:00}{(int)justification}";
            MyConnection.SendFrame(cmd, out var _, 10000, Translation.Trl.T(comment));
        }

        protected override void PrintDiscount(XmlNode node, string description, decimal totalPrice)
        {
            ManageDiscountSupplement(node, description, totalPrice, false);
        }

        protected override void PrintSupplement(XmlNode node, string description, decimal totalPrice)
        {
            ManageDiscountSupplement(node, description, totalPrice, true);
        }

        protected void ManageDiscountSupplement(XmlNode node, string description, decimal amount, bool isSupplement)
        {
            // The department comes from _lastArticleDepartment, so a discount or supplement
            // follows whatever department the most recently printed item set.
            ManageDiscountSupplement(node, description, amount, MapTCPOSDiscountType(GetTCPOSDiscountType(node), isSupplement), _lastArticleDepartment);
        }

        internal void ManageDiscountSupplement(XmlNode node, string description, decimal amount, DiscountSupplementType discountSupplementType, int departmentNumber)
        {
            var isSupplement = discountSupplementType.IsSupplement();
            var trcMsg = string.Format("{0}: Printer operator {3} {4}, {1} - {2:N}", Name, description, amount, PrinterOperatorCode, isSupplement ? "PrintSupplement" : "PrintDiscount");
            // A zero amount is printed as a zero-price item through PrintArticle instead of
            // command 1083. That path may also update _vatId from the node and adds 0 to the
            // subtotal.
            if (amount == 0)
            {
                Utils.Trc(trcMsg);
                this.PrintArticle(node, description, "", 1, 0, amount, amount, 0m, amount, 0);
                return;
            }
            SendPrintDiscountSupplementCommand(description, amount, discountSupplementType, departmentNumber, 1, trcMsg);
            // Supplements raise and discounts lower the running subtotal; for example, a discount
            // of 1.50 on 10.00 leaves 8.50.
            _subtotal += (amount * ((isSupplement) ? 1 : -1));
        }

        protected DbDiscount.ApplicationType GetTCPOSDiscountType(XmlNode nodeDiscount)
        {
            // A missing node, missing attribute or non-integer value defaults to
            // ApplicationType.Total.
            var discountValue = int.TryParse((nodeDiscount?.SelectSingleNode("applied-on/@numeric-value") as XmlAttribute)?.InnerText, out var appliedOn) ? appliedOn : (int)DbDiscount.ApplicationType.Total;
            return (DbDiscount.ApplicationType)discountValue;
        }

        /// <summary>
        /// Only SelectedArticle maps to a last-sale adjustment. Total, Subtotal, Key and any other
        /// type become a subtotal adjustment, and the unsupported ones also write a trace line.
        /// </summary>
        protected DiscountSupplementType MapTCPOSDiscountType(DbDiscount.ApplicationType TCPOSDiscountType, bool isSupplement)
        {
            DiscountSupplementType result;
            switch (TCPOSDiscountType)
            {
                // Subtotal
                case DbDiscount.ApplicationType.Total:
                case DbDiscount.ApplicationType.Subtotal:
                    result = isSupplement ? DiscountSupplementType.SurchargeSubTotalNotPrinted : DiscountSupplementType.DiscountSubTotalNotPrinted;
                    break;
                // Items
                case DbDiscount.ApplicationType.SelectedArticle:
                    result = isSupplement ? DiscountSupplementType.SurchargeLastSale : DiscountSupplementType.DiscountLastSale;
                    break;
                // Not supported; will go to subtotal
                case DbDiscount.ApplicationType.Key:
                default:
                    result = isSupplement ? DiscountSupplementType.SurchargeSubTotalNotPrinted : DiscountSupplementType.DiscountSubTotalNotPrinted;
                    Utils.Trc("Discount of type " + TCPOSDiscountType + " is not supported on fiscal device; will be applied to subtotal");
                    break;
            }

            return result;
        }

        public virtual void SendPrintDiscountSupplementCommand(string description, decimal totalPrice, DiscountSupplementType supplementType, int department, int justification, string comment)
        {
            // Frame: "1083" + operator + 32-character description + amount×100 as 9 digits + the
            // numeric adjustment type + department as 2 digits + justification; for example, 1.50
            // becomes "000000150".
            var cmd = "1083" + PrinterOperatorCode + FormatString(ConvertString(description, true), 32) + $"{(totalPrice * 100):000000000}{(int)supplementType}{department:00}{justification}";
            MyConnection.SendFrame(cmd, out var _, MyTimeOut, Translation.Trl.T(comment));
        }

        protected override void PrintVATCode(string vatCode)
        {
            string Comment = string.Format("{0}: Printer operator {1} PrintVAT", Name, PrinterOperatorCode);
            var VATCodeMsg = FormatString(vatCode, CharsPerLine);
            SendPrintVATCodeCommand(vatCode, VATCodeMsg, Comment);
        }

        public virtual void SendPrintVATCodeCommand(string vatCode, string VATCodeMsg, string comment)
        {
            // The command is chosen by the raw code's length, not the padded text: a 16-character
            // code uses 1061 and any other length uses 1060.
            var code = vatCode.Length == 16 ? 1061 : 1060;
            var cmd = $"{code:D4}{PrinterOperatorCode}{VATCodeMsg}";
            MyConnection.SendFrame(cmd, out var _, MyTimeOut, Translation.Trl.T(comment));
        }
    }
}
