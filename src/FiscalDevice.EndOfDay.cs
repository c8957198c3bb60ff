/*
 * Runs the fiscal printer's end-of-day closing and a guarded firmware update check that follows
 * it. EndOfDayClosing retries up to ten times to take the fiscal-reset lock. Once it has the lock,
 * it reads the day's totals from the printer in a series of request frames, sends the closing
 * frame and works out the closing number. Its finally block releases the lock, calls
 * UpdateFirmwareProcedure and, for recorders whose type and CPU release qualify, checks the VAT
 * map. UpdateFirmwareProcedure holds lockObj for its whole run and reads the till's update
 * schedule, the RT setup and two printer status frames. It calls UpdateFirmware only when every
 * precondition holds, and it shares a retry counter file with the closing, which resets that
 * counter to 0.
 */
using System;
using System.Collections.Generic;
using FiscalPrinterEpsonFP90III.Enums;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.Devices.FiscalPrinters;
using TCPOS.FrontEnd.Devices.Interfaces;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using System.Linq;
using System.Threading;
using TCPOS.Debug;
using TCPOS.DbHelper;
using TCPOS.Serialization;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.Data;
using TCPOS.Translation;
using TCPOS.FrontEnd.BusinessLogic.Util;
using System.Data.SqlClient;
using TCPOS.FrontEnd.Document;
using TCPOS.FrontEnd.Document.Visitor;
using System.Globalization;
using TCPOS.FrontEnd.BusinessLogic;
using System.Data;
using String = System.String;

namespace FiscalPrinterEpsonFP90III
{
    public partial class FiscalDevice : FiscalPrinterBase, IDrawer, IDisplay, ISlipPrinter, IDisposable
    {
        #region Implementation of FiscalPrinterBase
        /// <summary>
        /// Builds the closing result from printer replies and returns it from inside the try block.
        /// The finally block still runs the unlock, the firmware check and the VAT check after the
        /// return, and also after any exception. The ApplicationException at the end is thrown only
        /// when no attempt got the lock.
        /// </summary>
        public override FiscalPrinterClosingData EndOfDayClosing()
        {
            Utils.Trc("{0}: EndOfDayClosing", Name);
            // Each pass either completes the closing and returns, or waits about 65 seconds
            // because the lock is held elsewhere; ten busy passes take over ten minutes in total.
            for (int i = 0; i < 10; i++)
            {
                #region Lower than 10 attempts
                // Raised again on every pass because the finally block and the final exit both
                // clear it.
                endOfDayClosing = true;
                MyInstance.InternalOwner.WarningInformation("Chiusura in corso, aspettare");
                // When the lock is taken, one attempt does the whole read-close-verify sequence;
                // when it is not, the else branch waits and retries.
                if (LockPrinterForFiscalReset())
                {
                    #region Try close
                    try
                    {
                        #region Closing process
                        // Fields not set below stay at their defaults; each amount is filled only
                        // when the matching reply arrives with the expected prefix.
                        FiscalPrinterClosingData closingData = new FiscalPrinterClosingData();

                        // prima della chiusura posso leggere i dati del file xml, ma se sono già stati chiusi il grande elettronico li azzera
                        if (!string.IsNullOrEmpty(MyInstance.TRType) &&
                            (((MyInstance.TRType == "M") && (decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04m)) ||
                            ((MyInstance.TRType == "I") && (decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.04m))))
                        {
                            // GetDataXML must run before the closing frame, since the comment
                            // above notes that a completed closing zeroes these values. The same
                            // type/release test appears three times in this method: type "M" needs
                            // CPU release 10.04 or higher and type "I" needs 6.04 or higher. For
                            // example, type "I" with release "6.10" passes, and with "6.03" it
                            // fails.
                            GetDataXML();
                        }
                        closingData.SerialNumber = SerialNumber;
                        // Taken before the closing frame is sent, so it reflects the bills of the
                        // day being closed.
                        closingData.FiscalBillsPrinted = GetLastBillNumber(false);
                        //ricerco dei void fiscali
                        if (MyInstance.MainStatus != Enums.MainStatus.NotAvailable)
                        {
                            // Skipped when the main status is NotAvailable, in which case
                            // FiscalTotalVoids keeps whatever value it already held.
                            MyInstance.GetFiscalTotalVoids(out FiscalTotalVoids);
                        }

                        // Turnover is read here and may be raised further down by the single-use
                        // voucher amount from the XML data.
                        closingData.TurnoverAmount = QueryFiscalTurnover();

                        // Read overall refunds amount
                        MyConnection.SendFrame("20500200", out var rx, timeout: 10000, comment: Trl.T("Read overall refunds amount"));
                        // A reply counts only when its first six characters echo the request code;
                        // a null, short or mismatched reply leaves RefundsAmount unchanged.
                        if (rx != null && rx.Length >= 6 && rx.Substring(0, 6) == "205002")
                        {
                            // Characters 18 to 27 hold the amount in hundredths, so "0000012345"
                            // becomes 123.45. decimal.Parse here uses the current culture and
                            // throws on non-digit text, which is caught by nothing in this method.
                            closingData.RefundsAmount = decimal.Parse(rx.Substring(18, 10)) / 100;
                        }

                        // Read overall discounts amount
                        MyConnection.SendFrame("20500600", out rx, timeout: 10000, comment: Trl.T("Read overall discounts amount"));
                        if (rx != null && rx.Length >= 6 && rx.Substring(0, 6) == "205006")
                        {
                            closingData.DiscountsAmount = decimal.Parse(rx.Substring(18, 10)) / 100;
                        }

                        // Read overall credit notes amount
                        MyConnection.SendFrame("20503100", out rx, timeout: 10000, comment: Trl.T("Read overall credit notes amount"));
                        if (rx != null && rx.Length >= 6 && rx.Substring(0, 6) == "205031")
                        {
                            // Characters 8 to 17 hold the number of credit-note transactions, and
                            // characters 18 to 27 hold their total in hundredths.
                            closingData.ReturnTransactions = Int32.Parse(rx.Substring(8, 10));
                            closingData.ReturnTransactionsAmount = decimal.Parse(rx.Substring(18, 10)) / 100;
                        }

                        // Read overall cash payments
                        closingData.CollectedAmount = 0;
                        // Cash is read for indices 1 to 5, while cheques, cards and currency below
                        // start at index 0. Every valid reply adds to the same CollectedAmount,
                        // which was zeroed just above.
                        for (int i2 = 1; i2 <= 5; i2++)
                        {
                            // The index is padded to two digits, so i2 = 5 sends "20502905". This
                            // loop uses SendFrameNoCheck, while the cheque, card and currency
                            // loops use SendFrame.
                            MyConnection.SendFrameNoCheck("205029" + String.Format("{0:00}", i2), out rx, timeout: 10000, comment: String.Format(Trl.T("Read overall cash payments") + " {0}", i2));
                            if (rx != null && rx.Length >= 6 && rx.Substring(0, 6) == "205029")
                            {
                                closingData.CollectedAmount += decimal.Parse(rx.Substring(18, 10)) / 100;
                            }
                        }

                        // Read overall cheques payments
                        for (int i2 = 0; i2 <= 6; i2++)
                        {
                            // Cheques (0 to 6), credit cards (0 to 10) and currencies (0 to 6)
                            // follow the same pattern: one frame per index, with each matching
                            // reply's amount added to CollectedAmount.
                            MyConnection.SendFrame("205017" + String.Format("{0:00}", i2), out rx, timeout: 10000, comment: String.Format(Trl.T("Read overall cheques payments") + " {0}", i2));
                            if (rx != null && rx.Length >= 6 && rx.Substring(0, 6) == "205017")
                            {
                                closingData.CollectedAmount += decimal.Parse(rx.Substring(18, 10)) / 100;
                            }
                        }

                        // Read overall credit cards payments
                        for (int i2 = 0; i2 <= 10; i2++)
                        {
                            MyConnection.SendFrame("205018" + String.Format("{0:00}", i2), out rx, timeout: 10000, comment: String.Format(Trl.T("Read overall credit cards payments") + " {0}", i2));
                            if (rx != null && rx.Length >= 6 && rx.Substring(0, 6) == "205018")
                            {
                                closingData.CollectedAmount += decimal.Parse(rx.Substring(18, 10)) / 100;
                            }
                        }

                        // Read overall currency payments
                        for (int i2 = 0; i2 <= 6; i2++)
                        {
                            MyConnection.SendFrame("205012" + String.Format("{0:00}", i2), out rx, timeout: 10000, comment: String.Format(Trl.T("Read overall currency payments") + " {0}", i2));
                            if (rx != null && rx.Length >= 6 && rx.Substring(0, 6) == "205012")
                            {
                                closingData.CollectedAmount += decimal.Parse(rx.Substring(18, 10)) / 100;
                            }
                        }

                        // Read overall ticket payments
                        closingData.NonCollectedAmount = 0;
                        // Ticket payments, indices 1 to 10, go to NonCollectedAmount, which is
                        // zeroed just above, instead of CollectedAmount.
                        for (int i2 = 1; i2 <= 10; i2++)
                        {
                            // This loop alone uses MyTimeOut; every other read in the closing uses
                            // a fixed 10000 timeout.
                            MyConnection.SendFrameNoCheck("205019" + String.Format("{0:00}", i2), out rx, timeout: MyTimeOut, comment: String.Format(Trl.T("Read overall ticket payments") + " {0}", i2));
                            if (rx != null && rx.Length >= 6 && rx.Substring(0, 6) == "205019")
                            {
                                closingData.NonCollectedAmount += decimal.Parse(rx.Substring(18, 10)) / 100;
                            }
                        }

                        if (!string.IsNullOrEmpty(MyInstance.TRType) &&
                                (((MyInstance.TRType == "M") && (decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04m)) ||
                                ((MyInstance.TRType == "I") && (decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.04m))))
                        {
                            // For qualifying recorders, the values read by GetDataXML before the
                            // closing are added here. BuoniMonouso counts twice, in
                            // NonCollectedAmount and in TurnoverAmount.
                            closingData.NonCollectedAmount += (dataXML.BuoniMonouso + dataXML.NonRiscossoSegueFattura + dataXML.NonRiscossoBeniServizi);
                            closingData.TurnoverAmount += dataXML.BuoniMonouso;
                        }

                        // The pre-closing number, used as a fallback if the printer does not
                        // report one afterwards.
                        int ClosingNum = QueryClosingNumber();
                        // When maySkipPrinterFiscalReset is set, no closing frame is sent and the
                        // local number is not incremented.
                        if (!maySkipPrinterFiscalReset)
                        {
                            #region Chiusura fiscale stampante
                            //closing printer command
                            string sql = string.Format(@"select rt_financial_report_on_closing from rt_setup where id = 1");

                            int z_rep = 0;
                            // The frame depends on rt_setup row id 1. If the row exists and
                            // rt_financial_report_on_closing is 1, "3002" plus the operator code
                            // is sent; any other value sends "3001". If there is no row, "3002" is
                            // sent.
                            DataTable dtZRep = BL.DB.ExecuteDataTable(sql);
                            if (dtZRep.Rows.Count > 0)
                            {
                                z_rep = SafeConvert.ToInt32(dtZRep.Rows[0]["rt_financial_report_on_closing"]);
                                if (z_rep == 1)

                                    MyConnection.SendFrame("3002" + PrinterOperatorCode, out rx, timeout: 20000, comment: String.Format(Trl.T("Print operator") + " {0} " + Trl.T("Closing shift"), PrinterOperatorCode));
                                else
                                    MyConnection.SendFrame("3001" + PrinterOperatorCode, out rx, timeout: 20000, comment: String.Format(Trl.T("Print operator") + " {0} " + Trl.T("Closing shift"), PrinterOperatorCode));
                            }
                            else
                            {
                                MyConnection.SendFrame("3002" + PrinterOperatorCode, out rx, timeout: 20000, comment: String.Format(Trl.T("Print operator") + " {0} " + Trl.T("Closing shift"), PrinterOperatorCode));
                            }
                            // After a closing frame the expected number is one higher; for
                            // example, 41 read before gives 42.
                            ClosingNum++;
                            #endregion
                        }
                        // Polls the printer up to six times and stops at the first nonzero closing
                        // number. When a closing has already been done, this also picks up the
                        // printer's own value.
                        for (int i2 = 0; i2 <= 5; i2++)
                        {
                            #region Valutazione chiusura effettuata
                            //in caso di chiusura già fatta carica il valore dal grande elettronico
                            closingData.ClosingNum = QueryClosingNumber();
                            if (closingData.ClosingNum > 0)
                                break;
                            #endregion

                        }

                        // Zero after all six polls means the printer gave no number, so the local
                        // count is used; in the example above, that is 42.
                        if (closingData.ClosingNum == 0)
                        {
                            closingData.ClosingNum = ClosingNum;
                        }

                        // A fixed two-second pause after the closing-number polling, before the
                        // electronic journal check and the date/time and header setup.
                        Thread.Sleep(2000);

                        // Fills the journal closings and lines still available, then resets the
                        // printer clock and bill header before the result is returned.
                        CheckElectronicJournal(out closingData.JournalClosingsAvailable, out closingData.JournalLinesAvaliable);
                        SetDateTime();
                        SetBillHeader();
                        //serializzo i retryitems
                        serializatorFileName = BL.DB.LocalDbDirectory + "RetryUpdFrmw.xml";
                        //resetto il contatore dei retryItems.
                        serializator.Serialize(MyInstance.serializatorFileName, 0);
                        // The retry counter file has just been written with 0, so the next
                        // UpdateFirmwareProcedure call sees no previous attempts.
                        return closingData;
                        #endregion
                    }
                    finally
                    {
                        // Runs on success and on exceptions alike. The lock is released first, so
                        // the firmware procedure and VAT checks run without it.
                        UnlockPrinterForFiscalReset();
                        // May start a firmware update right after the closing; it returns early
                        // under its own conditions and never throws out of its try/catch for RT
                        // printers.
                        UpdateFirmwareProcedure(BL);
                        endOfDayClosing = false;
                        MyInstance.InternalOwner.WarningClose();
                        // A five-second pause after closing the warning, before the VAT map check.
                        Thread.Sleep(1000 * 5);
                        if (!string.IsNullOrEmpty(MyInstance.TRType) &&
                               (((MyInstance.TRType == "M") && (decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.04m)) ||
                               ((MyInstance.TRType == "I") && (decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.04m))))
                        { 

                            // Only printers with a non-empty IP address and the qualifying
                            // type/release go through the VAT map check.
                            if (!string.IsNullOrEmpty(MyInstance.IPAddress))
                            {
                                int chk = 0; 
                                Trace.Trc("Try to check Vat Table");
                                // A negative result means the map is wrong; the branches below
                                // handle -1, -2 and -3, and any other negative value only
                                // refreshes the status.
                                chk = VatConverter.CheckVatMap(BL);

                                if (chk < 0)
                                {
                                    Trace.Trc("Wrong RT Table");

                                    bool dailyOpen; int numberOfSentFiles; int numberOfOldFiles; int numberOfRejectedFiles;
                                    // isTR is true only when the status call succeeds and the
                                    // sub-status is not NotAvailable. dailyOpen is also filled by
                                    // this call.
                                    MyInstance.isTR = FiscalTelematicRecorder.GetTRStatus(MyInstance.MyConnection, MyInstance.PrinterOperatorCode, out dailyOpen, out numberOfSentFiles, out numberOfOldFiles, out numberOfRejectedFiles)
                                        && MyInstance.SubStatus != SubStatus.NotAvailable;
                                    Trace.Trc("isTelematicRecorder: {0} dailyOpen {1}", MyInstance.isTR, dailyOpen);

                                    // While the daily summary is open, the code only shows
                                    // messages to the user, and only for telematic recorders. When
                                    // it is closed, it rebuilds the VAT rates straight away.
                                    if (dailyOpen)
                                    {
                                        if (MyInstance.isTR)
                                        {
                                            // -1 tells the user to use the RT Recover button to
                                            // rebuild the table.
                                            if (chk == -1 //La tabella RT non è stata popolata!!!!(è null)
                                               )
                                            {
                                                Trace.Trc("-------------------------------RT Table NULL, login not allowed------------------------------");
                                                Trace.Trc(Trl.T("RT Table null, push the botton RT Recover to rebuild RT table"));
                                                MyInstance.InternalOwner.MsgInfo(Trl.T("RT Table null, push the botton RT Recover to rebuild RT table"));
                                            }
                                            else if (chk == -2)// Table e IVA non congruenti
                                            {
                                                MyInstance.InternalOwner.MsgInfo(Trl.T("Tabelle IVA incongruenti, contattare l'assistenza!!!"));
                                            }
                                            else if (chk == -3)// Table e IVA non congruenti
                                            {
                                                // For -3, the mismatch message is shown at most
                                                // once, and only if at least one table date has
                                                // already been reached.
                                                foreach (KeyValuePair<int, DateTime?> dic in VatConverter.vatsTcposRTTableDate)
                                                {
                                                    DateTime? dat = dic.Value;
                                                    // A null date compares as false with the lifted
                                                    // operator, so entries without a date never trigger
                                                    // the message.
                                                    if (dat <= DateTime.Now)
                                                    {
                                                        MyInstance.InternalOwner.MsgInfo(Trl.T("Tabelle IVA incongruenti, contattare l'assistenza!!!"));
                                                        break;
                                                    }
                                                }

                                            }
                                        }

                                    }
                                    else
                                    {
                                        // The daily summary is closed, so the VAT rates are
                                        // rewritten on the printer and the user is told they are
                                        // programmed.
                                        Trace.Trc("-------------------------------Wrong RT Table, daily close Rebuild------------------------------");
                                        VatConverter.RebuilIVAs(BL);
                                        MyInstance.InternalOwner.MsgInfo(Trl.T("Tabelle IVA correttamente programmate"));
                                    }
                                }
                            }

                        }

                    }
                    #endregion
                }
                else
                {
                    // The lock is held elsewhere; the user sees a busy notice for a minute, then
                    // there is a further five-second pause before the next pass.
                    MyInstance.InternalOwner.WarningInformation("La stampante è occupata, aspetto 1 min");
                    Thread.Sleep(1000 * 60);
                    MyInstance.InternalOwner.WarningClose();
                    Thread.Sleep(1000 * 5);
                    // Only on the tenth busy pass is the user asked whether to force the closing
                    // from this till, since the printer may be stuck mid-closing.
                    if (i == 9 && Owner.MsgQuestion("Risulta che la stampante fiscale sia in fase di stampa della chiusura, ma potrebbe essere in uno stato di blocco.\nVolete procedere con la chiusura da questa postazione?")) {
                        // Setting i to 0 followed by the loop increment gives nine more passes,
                        // and the forced unlock lets the next LockPrinterForFiscalReset call
                        // succeed.
                        i = 0;
                        UnlockPrinterForFiscalReset();
                    }
                }
                #endregion
            }
            // Reached only when every pass found the printer locked and the user declined or never
            // got the question, so the flag and warning are cleared here before throwing.
            endOfDayClosing = false;
            MyInstance.InternalOwner.WarningClose();
            throw new ApplicationException("Could not acquire printer lock to perform fiscal printer reset!");
        }
        #endregion

        /// <summary>
        /// Every exit path must release lockObj; the early returns below each call Monitor.Exit
        /// before leaving. Only an RT printer whose till allows updates, with schedule and setup
        /// rows present, gets past the checks to UpdateFirmware.
        /// </summary>
        public void UpdateFirmwareProcedure(BLogic _bLogic)
        {

            Trace.Trc(Trl.T("RT FirmwareUpdate - Start checking firmware update"));
            // err is filled by UpdateFirmware by reference and shown to the user after the monitor
            // is released.
            string err = String.Empty;
            //acquire monitor
            if (!Monitor.TryEnter(lockObj))
            {
                // TryEnter does not block, so a second concurrent call just returns and does not
                // wait for the running one.
                Trace.Trc(Trl.T("RT FirmwareUpdate - acquire monitor error, exit"));
                return;
            }

            Trace.Trc(Trl.T("RT FirmwareUpdate - acquire monitor ok"));
            // These checks run before BL is touched, so a missing instance or unavailable printer
            // exits without any database access.
            if (MyInstance == null)
            {
                Trace.Trc(Trl.T("RT FirmwareUpdate - RT not instantiated, exit"));
                //release monitor
                Monitor.Exit(lockObj);
                Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));
                return;
            }
            else if (MyInstance.MainStatus == Enums.MainStatus.NotAvailable)
            {
                Trace.Trc(Trl.T("RT FirmwareUpdate - status RT not in service, exit"));
                //release monitor
                Monitor.Exit(lockObj);
                Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));
                return;
            }


            // Initializes the printer with the passed business logic when BL is not yet set,
            // before BL is used on the next line.
            if (BL == null)
            {
                MyInstance.InitPrinter(_bLogic);
            }

            // A disabled plugin ends the procedure before any query or frame is sent.
            if (BL.PM.IsPluginDisabled(this))
            {
                Trace.Trc(Trl.T("RT FirmwareUpdate - plugin disabled, exit"));
                //release monitor
                Monitor.Exit(lockObj);
                Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));
                return;
            }

            //RT Verifiche preliminari
            if (MyInstance.isTR)
            {
                try
                {
                    //1- verifica che la POSTAZIONE abiliti  l'update Firmware
                    string sqlS = string.Format("select rt_till_frmw_update from tills where id = {0}", BL.DB.Till.ID);

                    // A null or zero rt_till_frmw_update for this till disables updates;
                    // SafeConvert turns a null scalar into 0.
                    int aggiorP = 0;
                    //check null
                    aggiorP = SafeConvert.ToInt32(BL.DB.ExecuteScalar(sqlS));
                    if (aggiorP == 0)
                    {
                        Trace.Trc(Trl.T("RT FirmwareUpdate - Till update firmware disabled on till {0}, exit", BL.DB.Till.ID));
                        //release monitor
                        Monitor.Exit(lockObj);
                        Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));
                        return;
                    }
                    //Verifica che è pianificato l'upd del FW
                    Trace.Trc(Trl.T("RT FirmwareUpdate - Till update firmware enabled on till_id {0}", BL.DB.Till.ID));

                    sqlS = string.Format("select * from rt_tills_upd where till_id = {0}", BL.DB.Till.ID);
                    // No schedule row for this till means there is nothing to compare against, so
                    // the procedure exits.
                    DbRtTillsUpd rttillsUpd = BL.DB.SelectObject<DbRtTillsUpd>(sqlS, false);
                    if (rttillsUpd == null)
                    {
                        Trace.Trc(Trl.T("RT FirmwareUpdate - rt_tills_upd Empty, do not proceed with the firmware update"));
                        //release monitor
                        Monitor.Exit(lockObj);
                        Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));
                        return;
                    }
                    DateTime updDate = rttillsUpd.UpdDate;
                    int updStart = rttillsUpd.UpdStart;
                    int updEnd = rttillsUpd.UpdEnd;
                    // A missing target version becomes "0.0", which no firmware version at 6.00 or
                    // above can be lower than. In that case only a higher build number can trigger
                    // the update.
                    string newV = (rttillsUpd.UpdNewVersion == null ? "0.0" : rttillsUpd.UpdNewVersion);
                    int newB = rttillsUpd.UpdNewBuild;

                    //Verifica la cadenza per Riprovare in caso di non verificarsi delle precondizioni di RT
                    sqlS = string.Empty;
                    sqlS = string.Format("select * from rt_setup where id = 1");

                    // Setup row id 1 supplies the retry switch, the retry limit and the timeout
                    // that are passed on to UpdateFirmware.
                    DbRtSetup rtStetup = BL.DB.SelectObject<DbRtSetup>(sqlS, false);
                    if (rtStetup == null)
                    {
                        Trace.Trc(Trl.T("RT FirmwareUpdate - rt_setup empty, do not proceed with the firmware update"));
                        //release monitor
                        Monitor.Exit(lockObj);
                        Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));
                        return;
                    }

                    int RTRetryUpd = rtStetup.RTRetryUpd;
                    int RTTimeoutUpd = rtStetup.RTTimeoutUpd;
                    int RTNumRetryUpd = rtStetup.RTNumRetryUpd;

                    DateTime systemTime = BL.SystemTime;
                    // Minutes since midnight, matching how updStart and updEnd are printed below
                    // (value/60 : value%60). For example, 14:30 gives 870, which is inside a
                    // window of 120 to 900.
                    int systemMinute = BL.SystemTime.Hour * 60 + BL.SystemTime.Minute;

                    // 2 - verifico lo stato della RT
                    string rxStr = string.Empty;
                    FiscalTelematicRecorder.GetTRInfo(MyInstance.MyConnection, out rxStr);

                    // These defaults block the update if the 1138 reply is missing: an open daily
                    // summary and demo mode both fail the final test.
                    bool dailyOpen = true;
                    bool flagDemo = true;
                    int actualBuild = 0;
                    // Fixed positions in the reply: character 11 greater than 0 means the daily
                    // summary is open, character 42 is the demo flag, and characters 37 to 40 are
                    // the current build.
                    if (rxStr != null && rxStr.StartsWith("1138"))
                    {
                        dailyOpen = int.Parse(rxStr.Substring(11, 1)) <= 0 ? false : true;
                        flagDemo = SafeConvert.ToBoolean(rxStr.Substring(42, 1));
                        actualBuild = int.Parse(rxStr.Substring(37, 4));
                        string actualFwVers = string.Empty;
                        rxStr = string.Empty;
                        //if printer busy, exit
                        if (_bLogic.CurrentTransaction != null && _bLogic.CurrentTransaction.HasDataDefined)
                        {
                            // A transaction with data in progress postpones the update; the
                            // monitor is released before returning.
                            Trace.Trc(Trl.T("RT FirmwareUpdate - (CurrentTransaction != null): True - Skip firmware update procedure (by timer)"));
                            //release monitor
                            Monitor.Exit(lockObj);
                            Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));
                            return;
                        }

                        // 3 - verifico lo stato della stampante con la versione del FW
                        MyInstance.MyConnection.SendFrameNoCheck(
                            string.Concat("1074", MyInstance.PrinterOperatorCode),
                            out rxStr,
                            MyTimeOut,
                            string.Format("Printer operator {0} ask printer status", MyInstance.PrinterOperatorCode)
                        );
                        //Provo a VERIFICARE LA VERSIONE SEMPRE
                        if (rxStr != null && rxStr.StartsWith("1074") && rxStr.Length > 19)
                        {
                            // A '0' at position 16 of the status reply resets MaxRetrycounter to 1
                            // and clears FlagRispostaNear.
                            if (rxStr[16] == '0')
                            {
                                MaxRetrycounter = 1;
                                FlagRispostaNear = false;
                            }

                            // Characters 6 to 10 are the firmware version, compared as an
                            // invariant-culture decimal. For example, "06.10" parses to 6.10.
                            actualFwVers = rxStr.Substring(6, 5);
                            Trace.Trc(Trl.T("RT UpdateFirmware"));                                
                            Trace.Trc(Trl.T("RT FirmwareUpdate - scheduled date: {0}", updDate.ToString("ddMMyyyy")));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - check start time {0:00}:{1:00}", updStart / 60, updStart % 60));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - check end time {0:00}:{1:00}", updEnd / 60, updEnd % 60));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - system date {0}", systemTime));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - actual firmWare {0}", actualFwVers));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - actual firmWare > 6.00? {0}", decimal.Parse(actualFwVers, System.Globalization.CultureInfo.InvariantCulture) >= 6.0m));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - desired version {0}", newV));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - actual build number ? {0}", actualBuild));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - desired build {0}", newB));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - dailyOpen == false? {0}", !dailyOpen));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - flag demo == false? {0}", !flagDemo));

                            Trace.Trc(Trl.T("RT FirmwareUpdate - (scheduled date) <= (system date)? {0}", updDate <= systemTime));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - (check start time <= system minutes <= check end time)? {0}",
                                              updStart <= systemMinute && systemMinute <= updEnd));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - desired version > actual firmWare? {0}", decimal.Parse(newV, System.Globalization.CultureInfo.InvariantCulture) > decimal.Parse(actualFwVers, System.Globalization.CultureInfo.InvariantCulture)));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - desired build number > actual build? {0}", newB > actualBuild));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - Retry on error enabled? {0}", RTRetryUpd == 1));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - NumRetry on error {0}", RTNumRetryUpd));

                            //Leggo il contatore dei retryItems.
                            serializatorFileName = BL.DB.LocalDbDirectory + "RetryUpdFrmw.xml";
                            // The counter written by the closing; a missing or null value counts
                            // as no attempts made.
                            var k = serializator.Deserialize(serializatorFileName);
                            int timeRetry = 0;
                            if (k != null)
                            {
                                timeRetry = SafeConvert.ToInt32(k);
                            }

                            Trace.Trc(Trl.T("RT FirmwareUpdate - attempts already made {0}", timeRetry));

                            /*
                             * Upd solo se FW >= 6.00
                             * la stampante NON è in Riepilogo giornaliero
                             * la stampante NON è in modalità demo
                             * Data >= Data Scheduled
                             * upd start time <= ora attuale <= upd End time
                             * Versione o Build number superiore a quelli attuali
                             * Tentativi già fatti entro il numero massimo consentito
                             */

                            if (decimal.Parse(actualFwVers, System.Globalization.CultureInfo.InvariantCulture) >= 6.0m &&
                                   !dailyOpen &&
                                   !flagDemo &&
                                   updDate <= systemTime &&
                                   updStart <= systemMinute && systemMinute <= updEnd &&
                                   (newB > actualBuild || decimal.Parse(newV, System.Globalization.CultureInfo.InvariantCulture) > decimal.Parse(actualFwVers, System.Globalization.CultureInfo.InvariantCulture)) &&
                                   (timeRetry == 0 || (timeRetry <= RTNumRetryUpd && RTRetryUpd == 1))
                                 )
                            {
                                // Every listed condition must hold. The retry clause lets a first
                                // attempt through, and later attempts only while retries are
                                // enabled and the count has not passed the limit. For example,
                                // with a limit of 3 and retries enabled, 2 attempts made proceeds
                                // and 4 does not.
                                Trace.Trc(Trl.T("RT FirmwareUpdate - conditions verified, proceed with the firmware update"));
                                // timeRetry is passed on so UpdateFirmware can continue the
                                // attempt count; errors come back in err.
                                UpdateFirmware(rttillsUpd, rtStetup, timeRetry, ref err);
                            }
                            else
                            {
                                Trace.Trc(Trl.T("RT FirmwareUpdate - firmware update conditions not verified, exit"));
                            }
                        }
                        else
                        {
                            // A status reply that is null, has the wrong prefix or has 19
                            // characters or fewer stops the procedure without an update.
                            Trace.Trc(Trl.T("RT FirmwareUpdate - errors get printer status (1074), do not proceed with the firmware update"));
                        }
                    }
                    else
                    {
                        // A 1138 reply that is null or has the wrong prefix skips every later
                        // check, including the transaction test.
                        Trace.Trc(Trl.T("RT FirmwareUpdate - errors rt status (1138), do not proceed with the firmware update"));
                    }
                }
                catch (Exception exs)
                {
                    // Any exception in the checks or the update releases the monitor, then sends a
                    // 1088 frame labelled as a printer reset, and returns without showing err.
                    MyInstance.Utils.LogException(exs);
                    Trace.Trc(Trl.T("RT FirmwareUpdate error - exit"));
                    //release monitor
                    Monitor.Exit(lockObj);
                    Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));
                    string rx;
                    MyInstance.MyConnection.SendFrameNoCheck(String.Concat("1088", MyInstance.PrinterOperatorCode), out rx, timeout: MyTimeOut, comment: String.Format("Printer operator {0} reset printer", MyInstance.PrinterOperatorCode));
                    return;
                }
                finally
                {
                    // Runs on every exit from the try block, including the early returns and the
                    // catch, so this trace line is written each time.
                    Trace.Trc(Trl.T("RT FirmwareUpdate - exit"));
                }
            }
            else
            {
                Trace.Trc(Trl.T("RT FirmwareUpdate - the printer is not a RT, exit"));
            }
            //release monitor
            Monitor.Exit(lockObj);
            // The normal exit for RT and non-RT printers alike. The monitor is released here
            // before any error message is shown, so a waiting user prompt cannot hold lockObj.
            Trace.Trc(Trl.T("RT FirmwareUpdate - exit - release monitor"));
            //show errors
            if (!string.IsNullOrEmpty(err))
            {
                MyInstance.InternalOwner.WarningInformation(err);
            }
        }
    }
}
