/*
 * Queries an RT fiscal printer through numeric command frames sent with SendFrame, and reads each
 * answer by fixed character positions after checking that it starts with the echoed command. Most
 * queries return a sentinel value, or leave their outputs untouched, when the answer is empty,
 * short or does not match. SaveRTInfo is the main consumer: it reads the recorder status block,
 * reads the lottery, authentication and e-receipt blocks when the device type and firmware release
 * allow it, calls GetLanInfo six times, and inserts one rt_status row. Its daily counters come
 * from the shared dataXML object, which only GetDataXML fills; if GetDataXML has not run first,
 * those counters are stored as zero. checkVoidable also sets the shared VoidAbleotherEJ flag.
 */
using FiscalPrinterEpsonFP90III.Enums;
using System;
using System.Linq;
using System.Xml.Serialization;
using System.Globalization;
using TCPOS.Debug;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.Devices.Discounts;
using TCPOS.FrontEnd.Devices.FiscalPrinters;
using TCPOS.FrontEnd.LocalDatabase;
using TCPOS.FrontEnd.Logic;
using TCPOS.Translation;
using TCPOS.Utilities;
using TCPOS.DbHelper;
using TCPOS.FrontEnd.DynamicScreens;
using TCPOS.FrontEnd.UserInterface.Controls;
using TCPOS.FrontEnd.Devices.Interfaces;
using TCPOS.FrontEnd.Devices;

namespace FiscalPrinterEpsonFP90III
{
    public partial class FiscalDevice : FiscalPrinterBase, IDrawer, ISlipPrinter
    {
        #region Methods

        public bool checkVoidable(int numFiscalClosing, int numFiscalDocument, DateTime documentDateTime, int operationType, string deleteSerialNumber, out string mess)
        {
            // The request is built from operationType as given, the serial number right-padded
            // with spaces to 11 characters, the date as ddMMyyyy, and then the four-digit document
            // and closing numbers. deleteSerialNumber must not be null, because PadRight is called
            // on it.
            var cmd = string.Format("9205{0}{1}{2}{3:0000}{4:0000}", operationType, deleteSerialNumber.PadRight(11, ' '), documentDateTime.ToString("ddMMyyyy"), Utils.FormatInteger(numFiscalDocument, 4), Utils.FormatInteger(numFiscalClosing, 4));

            string ans;

            // The answer is passed through ans, and the return value of SendFrame is not checked.
            // Only the content of the answer decides the result.
            MyInstance.MyConnection.SendFrame(cmd, out ans, MyTimeOut, string.Format(Trl.T("Check document voidable or refundable SN") + " {0} Zrep {1} Rec {2}", deleteSerialNumber, numFiscalClosing, numFiscalDocument));

            var ret = false;

            mess = String.Empty;

            // The character at index 4 is the outcome digit that follows the four-character echo.
            // A null answer, or one of four characters or fewer, skips the switch, so the method
            // returns false and mess stays empty.
            if (ans != null && ans.Length > 4)
            {
                var ansType = ans[4];

                switch(ansType)
                {
                    case '0':
                        Trace.Trc("voidable or refundable");
                        // VoidAbleotherEJ is written only by the two success codes. A failing or
                        // unknown code leaves the value from an earlier call in place.
                        VoidAbleotherEJ = false;
                        ret = true;                        
                        break;

                    case '1':
                        Trace.Trc("voidable or refundable but from other EJ card");
                        VoidAbleotherEJ = true;
                        ret = true;
                        break;

                    case '2':
                        Trace.Trc("Input parameters out of range");
                        mess = Trl.T("Input parameters out of range");
                        ret = false;
                        break;

                    case '3':
                        Trace.Trc("receipt already refund");
                        mess = Trl.T("receipt already refund");
                        ret = false;
                        break;

                    case '4':
                        Trace.Trc("receipt already void");
                        mess = Trl.T("receipt already void");
                        ret = false;
                        break;

                    case '5':
                        Trace.Trc("this is a refund receipt");
                        mess = Trl.T("this is a refund receipt");
                        ret = false;
                        break;

                    case '6':
                        Trace.Trc("this is a void receipt");
                        mess = Trl.T("this is a void receipt");
                        ret = false;
                        break;

                    // An unknown digit returns false with an empty mess, so the caller gets no
                    // text to show.
                    default:
                        ret = false;
                        break;
                }
            }

            return ret;
        }
        public bool checkDateFromMidnight(DateTime dataTrans, int dayOffset)
        {
            // When dayOffset is 1, the reference point is the midnight that ends the day. For any
            // other value, including -1, it is the midnight that starts the same day.
            var dataNew = (dayOffset == 1 ? dataTrans.AddDays(dayOffset) : dataTrans).Date;

            var dif = dataNew.Subtract(dataTrans);

            // The gap is taken as an absolute number of minutes. For example, 23:55 with offset 1
            // is 5 minutes from the next midnight, so the method returns true. 00:07 with offset 0
            // is 7 minutes after midnight, so it also returns true. 12:00 is 720 minutes from
            // either midnight and returns false.
            var dif2 = Math.Abs(dif.TotalMinutes);

            // Se il dataTrans è nei 10 mint dallMezzanotte siginfica chje cl è sfridamento di date
            if (dif2 <= 10)
            {
                if (dayOffset == 1)
                {
                    Trace.Trc("siamo nell'intorno delle 24:00, cerco rt_document su RT il giorno dopo");
                }
                else
                {
                    Trace.Trc("siamo nell'intorno delle 24:00, cerco rt_document su RT il giorno prima");
                }

                return true;
            }

            return false;
        }
        public bool ExecRePrint()
        {
            bool bRes = false;
            string Ans;

            // This is a fixed frame with no parameters. Success depends only on the answer being
            // at least six characters long and starting with "1047".
            MyConnection.SendFrame("104701", out Ans, MyTimeOut, Trl.T("RePrint Last Bill"));
            Trace.Trc("answer: {0}", Ans);
            
            if (!String.IsNullOrEmpty(Ans))
            {
                if (Ans.Length >= 6)
                {
                    if (Ans.Substring(0, 4) == "1047")
                    {
                        bRes = true;
                    }
                }
            }

            return bRes;
        }

        public bool GetGrandTotalRefunds(out decimal grandTotalRefunds)
        {
            // -1 is the value left when the answer does not echo "2051". bRes is set to true for
            // any non-empty answer, so callers must check both the result and the -1.
            grandTotalRefunds = new decimal(-1);
            bool bRes = false;
            string Ans;

            MyConnection.SendFrame("20513800", out Ans, MyTimeOut, Trl.T("Querying grand totals refunds"));
            if (!String.IsNullOrEmpty(Ans))
            {
                if (Ans.Length >= 6)
                {
                    if (Ans.Substring(0, 4) == "2051")
                    {
                        // Characters 18 to 31 hold an amount in cents. For example,
                        // "00000000012345" becomes 123.45.
                        grandTotalRefunds = decimal.Parse(Ans.Substring(18, 14)) / 100;
                    }
                }
                bRes = true;
            }

            return bRes;
        }

        public string GetLanInfo(string val)
        {
            string info = String.Empty;
            string Ans = String.Empty;
            // val is a string, so the "00" format specifier has no effect and val is inserted
            // exactly as given. Callers pass two-character codes such as "10".
            var value = string.Format("42190{0:00}", val);

            MyConnection.SendFrame(value, out Ans, MyTimeOut, Trl.T("Querying Lan Info"));
            Trace.Trc("answer: {0}", Ans);

            if (!String.IsNullOrEmpty(Ans))
            {
                if (Ans.Length >= 15)
                {
                    if (Ans.Substring(0, 4) == "4219")
                    {
                        // The 15 characters from index 7 are returned as they are, with any
                        // padding kept. A missing or mismatched answer returns an empty string.
                        info = Ans.Substring(7, 15);
                    }
                }
            }
            return info;
        }

        public bool GetLotterySingleStatus(string NumChiusura, string NumDoc, string DocDate, ref string _result, ref string _errCode, ref string _idAnsw, ref string _errType)
        {
            string Ans = string.Empty;
            // The closing and document numbers are left-padded with zeros to four digits and the
            // date to six, between a fixed prefix and a fixed "00" suffix. For example, "12" and
            // "7" become "0012" and "0007".
            var value = string.Format("921800000000{0}{1}{2}00", NumChiusura.PadLeft(4,'0'), NumDoc.PadLeft(4, '0'), DocDate.PadLeft(6, '0'));

            MyConnection.SendFrame(value, out Ans, MyTimeOut, "Querying Lottery Single Status");
            Trace.Trc("answer: {0}", Ans);

            // An empty, short or non-matching answer falls through to return true and leaves every
            // ref argument unchanged.
            if (!String.IsNullOrEmpty(Ans))
            {
                if (Ans.Length >= 15)
                {
                    if (Ans.Substring(0, 4) == "9218")
                    {
                        // Characters 26 and 27 hold the result code, which is cast to
                        // LotterySSResult. The 50 characters from index 33 become _idAnsw.
                        LotteryClass.LotterySSResult rep = (LotteryClass.LotterySSResult)int.Parse(Ans.Substring(26, 2));
                        _result = LotteryClass.GetEnumDescription(rep);
                        _idAnsw= SafeConvert.ToString(Ans.Substring(33, 50));

                        // Only result codes "03" and "04" carry an error. Every path inside this
                        // block returns false, and every other result code returns true.
                        if (Ans.Substring(26, 2) == "03" || Ans.Substring(26, 2) == "04")
                        {
                            // The five-digit error code at index 28 is parsed as an integer before
                            // the cast, so "00302" maps to enum value 302.
                            LotteryClass.LotterySSErrCode lerrcode= (LotteryClass.LotterySSErrCode)int.Parse(Ans.Substring(28, 5));
                            _errCode = LotteryClass.GetEnumDescription(lerrcode);

                            switch(SafeConvert.ToString(Ans.Substring(28, 5)))
                            {
                                case "00000":
                                case "00300":
                                case "00301":
                                    _errType = "Error Blocked. It is needed that a technical person fix the trouble";
                                    break;

                                case "00302":
                                    _errType = "Error Temporary. RT printer will try to resend the lottery receipt avery 30 minutes";
                                    break;

                                case "00303":
                                case "00304":
                                case "00305":
                                case "00306":
                                    _errType = "Error Blocked. It is needed that a technical person fix the trouble";
                                    break;

                                case "00307":
                                case "00308":
                                    _errType = "Error Warning. It depends from the error: we are waiting from Tax Authory the specification";
                                    break;

                                case "00309":
                                    _errType = "Error Temporary. RT printer will try to resend the lottery receipt avery 30 minutes";
                                    break;

                                case "99999":
                                    _errType = "Error Blocked. It is needed that a technical person fix the trouble";
                                    break;

                                // An error code that is not listed also returns false, but leaves
                                // _errType with the caller's value.
                                default:
                                    return false;
                            }
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        public void SaveRTInfo(LocalDB DB,decimal GrandTotalAmount, int NClosing, decimal GrandTotalRefunds, decimal dailyTotal, decimal dailyRefunds, decimal dailyVoids, decimal GranTotalVoids,DateTime bookkeepingDate)
        {
            string ReadBuf;
            string ReadBuf1="";

            //Recupera le Info RT
            FiscalTelematicRecorder.GetTRInfo(MyConnection, out ReadBuf);
                        
            // CpuSwRelease is parsed with the invariant culture, so it must use a dot as the
            // decimal separator. For example, type "I" with release "6.02" gets lottery data but
            // neither authentication data nor e-receipt data. Type "M" needs at least 10.01.
            if (!string.IsNullOrEmpty(MyInstance.TRType) && (
                (MyInstance.TRType == "M" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.01m) || 
                (MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.01m)
                ))
            {
                FiscalTelematicRecorder.GetLotteryInfo(MyConnection, NClosing, out ReadBuf1);
            }

            string ReadBufR = string.Empty;
            // The authentication block uses the same device-type split as the lottery block, with
            // the higher thresholds 10.04 and 6.04.
            if (!string.IsNullOrEmpty(MyInstance.TRType) && (
                (MyInstance.TRType == "M" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04m) || 
                (MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.04m)
                ))
            {
                FiscalTelematicRecorder.GetRTAuthInfo(MyConnection, out ReadBufR);
            }

            string ReadBufE = string.Empty;
            // The e-receipt block is read only for type "I" from release 8.00. A null TRType
            // compares unequal here, so the Parse call is skipped.
            if (MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 8.00m)
            {
                FiscalTelematicRecorder.GetRTEReceiptInfo(MyConnection, NClosing, out ReadBufE);
            }

            string dataOperatore = ReadBuf.Substring(25, 6);
            // The status block stores expiry dates as ddMMyy. Inserting "20" before the two-digit
            // year turns ddMMyy into ddMM20yy, which matches the ddMMyyyy format used by
            // ParseExact below.
            string ExpiryCD = dataOperatore.Substring(0, 4) + "20" + dataOperatore.Substring(4, 2);

            string dataFee = ReadBuf.Substring(31, 6);
            string ExpiryCA = dataFee.Substring(0, 4) + "20" + dataFee.Substring(4, 2);

            string IpAddr = string.Empty;
            // Codes 10 to 60 give, in order, the address, netmask, gateway, proxy and the two DNS
            // values stored below. Each one is a separate round trip to the printer.
            IpAddr = GetLanInfo("10");
            string IpNet = string.Empty;
            IpNet = GetLanInfo("20");
            string IpGat = string.Empty;
            IpGat = GetLanInfo("30");
            string IpPro = string.Empty;
            IpPro = GetLanInfo("40");
            string IpDns1 = string.Empty;
            IpDns1 = GetLanInfo("50");
            string IpDns2 = string.Empty;
            IpDns2 = GetLanInfo("60");
            String Firmware = ValueOfCpuSwRelease;

            // Each optional block that was not read leaves an empty buffer. Its fields then fall
            // back to 0, to "NA" for authentication, or to the constant date parsed from "010101".
            // When dataXML is null, all daily amounts are stored as 0.
            var dBrtstatus = new DbRtData()
            {
                ShopID = DB.Shop.ID,
                TillID = DB.Till.ID,
                RTType = SafeConvert.ToString(ReadBuf.Substring(6, 1)),
                SerialNumber = MyInstance.SerialNumber,
                MainStatus = SafeConvert.ToString((Enums.MainStatus)int.Parse(ReadBuf.Substring(7, 2))), // FiscalPrinterEpsonFP90III.Enums.MainStatus
                SubStatus = SafeConvert.ToString((Enums.SubStatus)int.Parse(ReadBuf.Substring(9, 2))), // FiscalPrinterEpsonFP90III.Enums.SubStatus
                DailyOpen = int.Parse(ReadBuf.Substring(11, 1)),
                NoWorkingPeriod = SafeConvert.ToInt32((Enums.NonWorkingPeriod)int.Parse(ReadBuf.Substring(12, 1))), // FiscalPrinterEpsonFP90III.Enums.NonWorkingPeriod
                FileToSend = int.Parse(ReadBuf.Substring(13, 4)),
                OldFileToSend = int.Parse(ReadBuf.Substring(17, 4)),
                FileRejected = int.Parse(ReadBuf.Substring(21, 4)),
                ExpiryCD = DateTime.ParseExact(ExpiryCD, "ddMMyyyy", CultureInfo.InvariantCulture),
                ExpiryCA = DateTime.ParseExact(ExpiryCA, "ddMMyyyy", CultureInfo.InvariantCulture),
                BuilNumber = int.Parse(ReadBuf.Substring(37, 4)),
                DGFEFIleSystem = int.Parse(ReadBuf.Substring(41, 1)),
                TrainingMode = int.Parse(ReadBuf.Substring(42, 1)),
                LastFWUpdateResult = int.Parse(ReadBuf.Substring(43, 1)),
                ArchivedRejFiles = int.Parse(ReadBuf.Substring(44, 4)),
                OutOfService = int.Parse(ReadBuf.Substring(48, 1)),
                RecoveryCertificate = int.Parse(ReadBuf.Substring(49, 1)),
                RTTimestamp = DateTime.Now,
                GrandTotalAmount = GrandTotalAmount,
                NumberFiscalDailyClosure = NClosing,
                CreditNotesGrandTotalAmount = GrandTotalRefunds,
                DailyTotalAmount = dailyTotal,
                DailyRefundsAmount = dailyRefunds,
                DailyVoidsAmount = dailyVoids,
                GrandTotalVoids = GranTotalVoids,
                BookKeepingDate = bookkeepingDate,
                IpAddr = IpAddr,
                IpNet = IpNet,
                IpGat = IpGat,
                IpPro = IpPro,
                IpDns1 = IpDns1,
                IpDns2 = IpDns2,
                Firmware = Firmware,
                LotteryZrepNum = string.IsNullOrEmpty(ReadBuf1) ? 0 : int.Parse(ReadBuf1.Substring(14, 4)),
                LotteryRequestDate = string.IsNullOrEmpty(ReadBuf1) ? DateTime.ParseExact("010101", "ddMMyy", CultureInfo.InvariantCulture) : DateTime.ParseExact(ReadBuf1.Substring(18, 6), "ddMMyy", CultureInfo.InvariantCulture),
                LotteryFilesToSend = string.IsNullOrEmpty(ReadBuf1) ? 0 : int.Parse(ReadBuf1.Substring(26, 4)),
                LotteryOldFiles = string.IsNullOrEmpty(ReadBuf1) ? 0 : int.Parse(ReadBuf1.Substring(30, 4)),
                LotteryRejFiles = string.IsNullOrEmpty(ReadBuf1) ? 0 : int.Parse(ReadBuf1.Substring(34, 4)),
                LotteryReceiptInTheArray = string.IsNullOrEmpty(ReadBuf1) ? 0 : int.Parse(ReadBuf1.Substring(38, 4)),
                LotteryReceiptInTheFolderToSend = string.IsNullOrEmpty(ReadBuf1) ? 0 : int.Parse(ReadBuf1.Substring(42, 4)),
                LotteryReceiptOK = string.IsNullOrEmpty(ReadBuf1) ? 0 : int.Parse(ReadBuf1.Substring(46, 4)),
                LotteryReceiptRej = string.IsNullOrEmpty(ReadBuf1) ? 0 : int.Parse(ReadBuf1.Substring(50, 4)),
                RTFwAuthentication = string.IsNullOrEmpty(ReadBufR) ? "NA" : ReadBufR.Substring(8, 1),
                RTDailyPartialPayment = dataXML == null ? 0 : dataXML.Acconti,
                RTDailyFreeOfCharge = dataXML == null ? 0 : dataXML.Omaggi,
                RTDailyDisposableVouchers = dataXML == null ? 0 : dataXML.BuoniMonouso,
                RTDailyNoPaidGoodsService = dataXML == null ? 0 : dataXML.NonRiscossoBeniServizi,
                RTDailyNoPaidGoods = dataXML == null ? 0 : dataXML.NonRiscossoBeni,
                RTDailyNoPaidService = dataXML == null ? 0 : dataXML.NonRiscossoServizi,
                RTDailyNoPaidInvoice = dataXML == null ? 0 : dataXML.NonRiscossoSegueFattura,
                RTDailyNoPaidSSN = dataXML == null ? 0 : dataXML.NonRiscossoSSN,
                RTDailyDiscountOfPayment = dataXML == null ? 0 : dataXML.ScontoPagareGenerici,
                RTDailyMultiDiscountOfPayment = dataXML == null ? 0 : dataXML.ScontoPagareMultiuso,
                RTDailyRoundedUp = dataXML == null ? 0 : dataXML.ArrotondamentoUp,
                RTDailyRoundedDown = dataXML == null ? 0 : dataXML.ArrotondamentoDown,
                RTEReceiptDate = string.IsNullOrEmpty(ReadBufE) ? DateTime.ParseExact("010101", "ddMMyy", CultureInfo.InvariantCulture) : DateTime.ParseExact(ReadBufE.Substring(18, 6), "ddMMyy", CultureInfo.InvariantCulture),
                RTEReceiptZrepNum = string.IsNullOrEmpty(ReadBufE) ? 0 : int.Parse(ReadBufE.Substring(14, 4)),
                RTEReceiptFilesToSend = string.IsNullOrEmpty(ReadBufE) ? 0 : int.Parse(ReadBufE.Substring(26, 4)),
                RTEReceiptFilesSent = string.IsNullOrEmpty(ReadBufE) ? 0 : int.Parse(ReadBufE.Substring(30, 4)),
                RTEReceiptRejFiles = string.IsNullOrEmpty(ReadBufE) ? 0 : int.Parse(ReadBufE.Substring(34, 4)),
                RTEReceiptKind = string.IsNullOrEmpty(ReadBufE) ? 0 : int.Parse(ReadBufE.Substring(24, 2))

            };

            // Salva le info del RT
            var grec = new DbGenericRecord();
            // The row is filled from the DbRtData object rather than from the buffers, so any
            // change to a parsed field is carried into the record.
            grec.SetTableName("rt_status");
            grec["shop_id"] = dBrtstatus.ShopID;
            grec["till_id"] = dBrtstatus.TillID;
            grec["rttype"] = dBrtstatus.RTType;
            grec["serial_number"] = dBrtstatus.SerialNumber;
            grec["main_status"] = dBrtstatus.MainStatus;
            grec["sub_status"] = dBrtstatus.SubStatus;
            // Any positive daily-open value is stored as 1, so the column only ever holds 0 or 1.
            // Training mode is handled the same way below.
            if (dBrtstatus.DailyOpen > 0) dBrtstatus.DailyOpen = 1;
            grec["daily_open"] = dBrtstatus.DailyOpen;
            grec["no_working_period"] = dBrtstatus.NoWorkingPeriod;
            grec["file_to_send"] = dBrtstatus.FileToSend;
            grec["old_file_to_send"] = dBrtstatus.OldFileToSend;
            grec["file_rejected"] = dBrtstatus.FileRejected;
            grec["expiry_cd"] = dBrtstatus.ExpiryCD;
            grec["expiry_ca"] = dBrtstatus.ExpiryCA;
            grec["rt_build_number"] = dBrtstatus.BuilNumber;
            if (dBrtstatus.TrainingMode > 0) dBrtstatus.TrainingMode = 1;
            grec["training_mode"] = dBrtstatus.TrainingMode;
            grec["rttimestamp"] = dBrtstatus.RTTimestamp;
            grec["grand_total_amount"] = dBrtstatus.GrandTotalAmount;
            grec["cn_grand_total_amount"] = dBrtstatus.CreditNotesGrandTotalAmount;
            grec["number_fiscal_daily_closure"] = dBrtstatus.NumberFiscalDailyClosure;
            grec["daily_total_amount"] = dBrtstatus.DailyTotalAmount;
            grec["daily_refund_amount"] = dBrtstatus.DailyRefundsAmount;
            grec["daily_void_amount"] = dBrtstatus.DailyVoidsAmount;
            grec["grand_total_void"] = dBrtstatus.GrandTotalVoids;
            grec["bookkeeping_date"] = dBrtstatus.BookKeepingDate;
            grec["ip_address"] = dBrtstatus.IpAddr;
            grec["ip_netmask"] = dBrtstatus.IpNet;
            grec["ip_gateway"] = dBrtstatus.IpGat;
            grec["ip_proxy"] = dBrtstatus.IpPro;
            grec["ip_dns1"] = dBrtstatus.IpDns1;
            grec["ip_dns2"] = dBrtstatus.IpDns2;
            grec["Firmware"] = dBrtstatus.Firmware;
            grec["DGFE_File_System"] = dBrtstatus.DGFEFIleSystem;
            grec["Last_FW_Update_Result"] = dBrtstatus.LastFWUpdateResult;
            grec["Archived_Rej_Files"] = dBrtstatus.ArchivedRejFiles;
            grec["Out_Of_Service"] = dBrtstatus.OutOfService;
            grec["Recovery_Certificate"] = dBrtstatus.RecoveryCertificate;
            grec["Lottery_Request_Date"] = dBrtstatus.LotteryRequestDate;
            grec["Lottery_Zrep_Num"] = dBrtstatus.LotteryZrepNum;
            grec["Lottery_Files_To_Send"] = dBrtstatus.LotteryFilesToSend;
            grec["Lottery_Old_Files"] = dBrtstatus.LotteryOldFiles;
            grec["Lottery_Rej_Files"] = dBrtstatus.LotteryRejFiles;
            grec["Lottery_Receipt_In_The_Array"] = dBrtstatus.LotteryReceiptInTheArray;
            grec["Lottery_Receipt_In_FolderToSnd"] = dBrtstatus.LotteryReceiptInTheFolderToSend;
            grec["Lottery_Receipt_OK"] = dBrtstatus.LotteryReceiptOK;
            grec["Lottery_Receipt_Rej"] = dBrtstatus.LotteryReceiptRej;
            grec["rt_firmware_authentication"] = dBrtstatus.RTFwAuthentication;
            grec["rt_daily_partial_payment"] = dBrtstatus.RTDailyPartialPayment;
            grec["rt_daily_free_of_charge"] = dBrtstatus.RTDailyFreeOfCharge;
            grec["rt_daily_disposable_vouchers"] = dBrtstatus.RTDailyDisposableVouchers;
            grec["rt_daily_no_paid_goods_service"] = dBrtstatus.RTDailyNoPaidGoodsService;
            grec["rt_daily_no_paid_goods"] = dBrtstatus.RTDailyNoPaidGoods;
            grec["rt_daily_no_paid_service"] = dBrtstatus.RTDailyNoPaidService;
            grec["rt_daily_no_paid_invoice"] = dBrtstatus.RTDailyNoPaidInvoice;
            grec["rt_daily_no_paid_ssn"] = dBrtstatus.RTDailyNoPaidSSN;
            grec["rt_daily_discount_of_payment"] = dBrtstatus.RTDailyDiscountOfPayment;
            grec["rt_daily_m_discount_of_payment"] = dBrtstatus.RTDailyMultiDiscountOfPayment;
            grec["rt_daily_rounded_up"] = dBrtstatus.RTDailyRoundedUp;
            grec["rt_daily_rounded_down"] = dBrtstatus.RTDailyRoundedDown;
            grec["rt_ereceipt_date"] = dBrtstatus.RTEReceiptDate;
            grec["rt_ereceipt_zrep_num"] = dBrtstatus.RTEReceiptZrepNum;
            grec["rt_ereceipt_files_to_send"] = dBrtstatus.RTEReceiptFilesToSend;
            grec["rt_ereceipt_sent"] = dBrtstatus.RTEReceiptFilesSent;
            grec["rt_ereceipt_rej_files"] = dBrtstatus.RTEReceiptRejFiles;
            grec["rt_ereceipt_kind"] = dBrtstatus.RTEReceiptKind;

            // One new row is inserted on every call. Nothing here updates or replaces an earlier
            // row for the same till.
            DB.InsertPluginRecord(grec);
        }

        public void GetDataXML()
        {
            // The object is created once and reused. Only the three accumulated totals need a
            // reset, because every other field is overwritten below.
            if (dataXML == null)
            {
                dataXML = new RTFIscalPrinterClosingDataXML7();
            }

            dataXML.Acconti = 0;
            dataXML.Omaggi = 0;
            dataXML.BuoniMonouso = 0;

            // Departments 90 to 99 are queried for each of the three indexes, which makes 30
            // frames. The results are summed across those departments.
            for (int i = 90; i <= 99; i++)
            {
                dataXML.Acconti     += GetDailyAmount(70, i, $"Acconti reparto {i}");
                dataXML.Omaggi      += GetDailyAmount(71, i, $"Omaggi reparto {i}");
                dataXML.BuoniMonouso+= GetDailyAmount(72, i, $"BuonoMonouso reparto {i}");
            }

            // For these indexes, rep 0 makes GetDailyAmount send the index with no department
            // suffix.
            dataXML.NonRiscossoBeniServizi = GetDailyAmount(73, 0, "NonRiscossoBeniServizi");
            dataXML.NonRiscossoBeni = GetDailyAmount(74, 0, "NonRiscossoBeni");
            dataXML.NonRiscossoServizi = GetDailyAmount(75, 0, "NonRiscossoServizi");
            dataXML.NonRiscossoSegueFattura = GetDailyAmount(76, 0, "NonRiscossoSegueFattura");
            dataXML.NonRiscossoFattureDirette = GetDailyAmount(77, 0, "NonRiscossoFattureDirette");
            dataXML.NonRiscossoSSN = GetDailyAmount(78, 0, "NonRiscossoSSN");
            dataXML.ScontoPagareGenerici = GetDailyAmount(79, 0, "ScontoPagareGenerici");
            dataXML.ScontoPagareMultiuso = GetDailyAmount(80, 0, "ScontoPagareMultiuso");
            dataXML.ArrotondamentoDown = GetDailyAmount(81, 0, "ArrotondamentoDown");
            dataXML.ArrotondamentoUp = GetDailyAmount(82, 0, "ArrotondamentoUp");
        }

        public decimal GetDailyAmount(int index, int rep, string desc)
        {
            var ret = new decimal(0);

            var request= string.Empty;

            if (rep != 0)
            {
                // The index and department are appended without padding. For example, index 70
                // with department 95 gives "20507095", and index 73 with rep 0 gives "205073".
                // This works only because the indexes and departments used here all have two
                // digits.
                request = string.Format("2050{0}{1}", index, rep);
            }
            else
            {
                request = string.Format("2050{0}", index);
            }

            string ans;

            // This call uses a fixed 10000 timeout instead of MyTimeOut.
            MyConnection.SendFrame(request, out ans, 10000, Trl.T(desc));

            if (ans != null)
            {
                if (ans.Length >= 6)
                {
                    // The whole request must be echoed at the start of the answer, not just the
                    // first four characters. Any mismatch, or a null answer, returns 0.
                    var checkValue = ans.Substring(0, request.Length);

                    if (checkValue == request)
                    {
                        // The ten characters from index 18 are read as cents. For example,
                        // "0000012345" becomes 123.45.
                        ret = decimal.Parse(ans.Substring(18, 10)) / 100;
                    }
                }

            }

            return ret;
        }
        public bool GetGrandTotalVoids(out decimal grandTotalVoids)
        {
            // This method behaves like GetGrandTotalRefunds with a different frame. It returns
            // true for any non-empty answer and keeps -1 when the answer does not start with
            // "2051".
            grandTotalVoids = new decimal(-1);
            bool bRes = false;
            string Ans;

            MyConnection.SendFrame("205139", out Ans, MyTimeOut, Trl.T("Querying grand totals voids"));
            if (!String.IsNullOrEmpty(Ans))
            {
                if (Ans.Length >= 6)
                {
                    if (Ans.Substring(0, 4) == "2051")
                    {
                        grandTotalVoids = decimal.Parse(Ans.Substring(18, 14)) / 100;
                    }
                }
                bRes = true;
            }

            return bRes;
        }
        public bool GetFiscalTotalVoids(out decimal fiscalTotalVoids)
        {
            fiscalTotalVoids = new decimal(-1);
            bool bRes = false;
            string Ans = string.Empty;

            MyConnection.SendFrame("205037", out Ans, MyTimeOut, Trl.T("Querying daily totals voids"));
            if (!String.IsNullOrEmpty(Ans))
            {
                if (Ans.Length >= 6)
                {
                    // Unlike the grand-total queries, this one checks the full six-character echo.
                    if (Ans.Substring(0, 6) == "205037")
                    {
                        // Nine digits from index 19 are read as cents, which is a narrower field
                        // than the 14 digits used for grand totals.
                        fiscalTotalVoids = decimal.Parse(Ans.Substring(19, 9)) / 100;
                    }
                }
                bRes = true;
            }
                        
            return bRes;
        }

        public bool GetPeriodicalData(PeriodicDataItems whichItem, out int number, out decimal amount)
        {
            number = 0;
            amount = 0.0M;

            // The prefix used to match the answer leaves out the trailing "00" that is added to
            // the frame being sent.
            string request = cmdGetDailyData + Utils.FormatInteger((int)whichItem, 2);
            string req = request + "00";
            bool ret;
            // Success requires three things: SendFrame returns true, the answer is not empty, and
            // the answer begins with the prefix. All three are checked in order, with
            // short-circuit evaluation.
            ret = (MyConnection.SendFrame(req, out string ans, MyTimeOut, Trl.T("Querying periodic data"))
                   && !String.IsNullOrEmpty(ans)
                   && ans.IndexOf(request) == 0);
            if (ret)
            {
                // Only two items are decoded. For any other item, the method can return true while
                // number and amount stay 0.
                switch (whichItem)
                {
                    case PeriodicDataItems.Invoices:
                        number = Utils.ParseInteger(ans, 9, 9);
                        amount = Utils.ParseCents(ans, 18, 10);
                        break;
                    case PeriodicDataItems.FiscalReceiptCreditNotes:
                        // For credit notes, the count is read from the field at index 18, and
                        // amount stays 0.
                        number = Utils.ParseInteger(ans, 18, 10);
                        break;
                }
            }
            return ret;
        }

        public virtual bool OpenFiscalReceipt(string comment)
        {
            // No frame is sent, and the method always reports success unless a subclass overrides
            // it.
            return true;
        }

        /// <summary>
        /// As with OpenFiscalReceipt, none of the arguments are used, and the result is always true
        /// unless the method is overridden.
        /// </summary>
        public virtual bool OpenDirectInvoice(string invoiceNum, string[] customer, string[] header, string comment)
        {
            return true;
        }

        #endregion Methods
    }
}
