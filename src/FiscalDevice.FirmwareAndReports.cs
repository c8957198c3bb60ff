/*
 * Drives a fiscal printer over its frame-based connection for three kinds of work: a remote
 * firmware update, read-only queries of fiscal counters and totals, and report, journal and
 * bill-header commands. Printer exchanges go through SendFrame or SendFrameNoCheck, which send a
 * command string and return the reply in an out string. The methods that read data check the
 * reply's leading command digits before trusting any field read at a fixed offset. UpdateFirmware
 * locks the printer, sets the signature and firmware URLs, enables the update, waits in
 * five-minute steps, then checks the status and the last update result. Its finally block unlocks
 * the printer and re-shows a disabled logo form on every exit path, and the attempt count persists
 * across runs in an XML file in the local database directory.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TCPOS.Debug;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.DeviceManager;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.Devices.FiscalPrinters;
using TCPOS.FrontEnd.Devices.Interfaces;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.FrontEnd.UserInterface;
using TCPOS.FrontEnd.UserInterface.Controls;
using TCPOS.Serialization;
using TCPOS.Translation;

namespace FiscalPrinterEpsonFP90III
{
    public partial class FiscalDevice : FiscalPrinterBase, IDrawer, IDisplay, ISlipPrinter, IDisposable
    {
        #region additionnals functions

        /// <summary>
        /// Runs one firmware-update attempt and reports the outcome through mess. mess stays
        /// untouched on the early connectivity-failure returns, which show their warning directly,
        /// and when the final result reply lacks the 1138 prefix. countRetry is a value parameter,
        /// so the incremented count reaches later runs only through RetryUpdFrmw.xml, not through
        /// the caller's variable. creturn records whether the printer accepted the enable command,
        /// so the catch blocks can tell a failure before the update (till still usable) from one
        /// after it (printer reset, contact support).
        /// </summary>
        private void UpdateFirmware(DbRtTillsUpd rtTillsupd, DbRtSetup rtSetup, int countRetry, ref string mess)
        {
            // A logged-in operator is logged out first, and the thread then waits two seconds
            // before any printer traffic.
            if (MyInstance.BL.CurrentOperator != null)
            {
                MyInstance.BL.OperatorLogout();
                Thread.Sleep(2000);
            }
            // formLogo is a field so the catch and finally blocks can reach it later; Invoke runs
            // the colour change on the thread that owns the form.
            formLogo = UserInterfaceHelper.VisibleForms.FirstOrDefault(f => f.Name == "LogoForm");
            if (formLogo != null)
                formLogo.Invoke(new Action(() => formLogo.BackColor = System.Drawing.Color.Red));


            // Stays 0 until the printer accepts the enable command and is 1 while an update runs.
            // It returns to 0 only on a successful result, and both catch blocks branch on it.
            int creturn = 0;
            // Visualizzo warning on touch screen
            try
            {
                MyInstance.InternalOwner.WarningInformation(Trl.T("Fiscal Printer Firmware Update, do not turn off till until the end!"));
                // LockPrinterForFiscalReset returns true here unless a subclass overrides it; on
                // failure nothing is sent and the retry message is returned, though finally still
                // unlocks. The connectivity check below runs only for TRType "M" with CpuSwRelease
                // at least 10.01, or "I" with at least 6.01, parsed with the invariant culture.
                // For example, "10.02" on type M runs the check and "10.00" skips it. A release
                // that does not parse throws into the generic catch, which resets the printer.
                if (MyInstance.LockPrinterForFiscalReset())
                {
                    // devo controllare che la stampante risponda al ping verso gateway di connessione e verso DNS when FP-81II o FP-90III
                    if (!string.IsNullOrEmpty(MyInstance.TRType) &&
                        ((MyInstance.TRType == "M" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 10.01m) ||
                        (MyInstance.TRType == "I" && decimal.Parse(MyInstance.CpuSwRelease, CultureInfo.InvariantCulture) >= 6.01m)))
                    { 
                        // Two connectivity frames are sent, the gateway ping and then the DNS
                        // ping, each with timeout 20000 and each accepted only when the reply
                        // starts with 4020. A failure closes the warning, shows the retry message
                        // through MsgWarning with 60, and returns, leaving the unlock to the
                        // finally block.
                        Trace.Trc(Trl.T("RT FirmwareUpdate - Test Network connectivity"));
                        string rxData = String.Empty;
                        MyInstance.MyConnection.SendFrame("40201", out rxData, 20000, "Operator " + MyInstance.PrinterOperatorCode + " TEST NETWORK CONNECTIVITY");
                        if (rxData == null || rxData.StartsWith("4020") == false)
                        {
                            Trace.Trc(Trl.T("RT FirmwareUpdate - ping default gateway KO"));
                            MyInstance.InternalOwner.WarningClose();
                            MyInstance.InternalOwner.MsgWarning(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"), 60);
                            return;
                        }
                        Trace.Trc(Trl.T("RT FirmwareUpdate - ping default gateway OK"));
                        rxData = String.Empty;
                        MyInstance.MyConnection.SendFrame("40202", out rxData, 20000, "Operator " + MyInstance.PrinterOperatorCode + " TEST NETWORK CONNECTIVITY");
                        if (rxData == null || rxData.StartsWith("4020") == false)
                        {
                            Trace.Trc(Trl.T("RT FirmwareUpdate - ping DNS server KO"));
                            MyInstance.InternalOwner.WarningClose();
                            MyInstance.InternalOwner.MsgWarning(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"), 60);
                            return;
                        }
                        Trace.Trc(Trl.T("RT FirmwareUpdate - ping DNS server OK"));
                    }

                    // The fiscal code and VAT number come from the setup record with null turned
                    // into empty, and both must be non-empty or the update stops with the retry
                    // message before any URL is set. They are later concatenated into the enable
                    // command without padding, so their stored lengths go straight into the frame.
                    string pIVA = String.Empty;
                    pIVA = rtSetup.RTVatLab == null ? string.Empty : rtSetup.RTVatLab;
                    string codFis = String.Empty;
                    codFis = rtSetup.RTFIscalCode == null ? string.Empty : rtSetup.RTFIscalCode;

                    Trace.Trc(Trl.T("RT FirmwareUpdate - fiscal code '{0}' piva '{1}'", rtSetup.RTFIscalCode, rtSetup.RTVatLab));
                    if (!string.IsNullOrEmpty(pIVA) && (!string.IsNullOrEmpty(codFis)))
                    {
                        string url_firmware = String.Empty;
                        string url_signature = String.Empty;
                        // definisco il model name
                        string rxData = String.Empty;
                        string mName = String.Empty;
                        // The serial reply must be at least 16 characters long. mName joins
                        // characters 12–15 with characters 6–11 into a 10-character key; for
                        // example, chars 6–11 "ABCDEF" and 12–15 "GHEY" give "GHEYABCDEF". A
                        // shorter or null reply leaves mName empty, and the code falls to the
                        // unsupported-model branch.
                        MyInstance.MyConnection.SendFrame("3217" + MyInstance.PrinterOperatorCode, out rxData, MyTimeOut, "Operator " + MyInstance.PrinterOperatorCode + " asking printer serial number");
                        if (rxData != null && rxData.Length >= 16)
                        {
                            mName = rxData.Substring(12, 4) + rxData.Substring(6, 6);
                        }

                        #region stampanti FP-81II-24
                        // The URL pair is chosen by substring, tested in the order EX, EB, EY, EC,
                        // so the first match wins. EX and EY take the MOD fields, while EB and EC
                        // take the native (Nat) fields.
                        if (!string.IsNullOrEmpty(mName) && (mName.Contains("EX") || mName.Contains("EB") || mName.Contains("EY") || mName.Contains("EC")))
                        {
                            if (mName.Contains("EX"))// MOD
                            {
                                Trace.Trc(Trl.T("RT FirmwareUpdate - FP-81 II / FP-81 II S / FP-81 II T / FP-81 II RT MOD (EX)"));
                                url_firmware = rtSetup.RTFP81IIMot == null ? string.Empty : rtSetup.RTFP81IIMot;
                                url_signature = rtSetup.RTFP81IISig == null ? string.Empty : rtSetup.RTFP81IISig;
                            }
                            else if (mName.Contains("EB"))// Nativo
                            {
                                Trace.Trc(Trl.T("RT FirmwareUpdate - FP-81 II RT NATIVO (EB)"));
                                url_firmware = rtSetup.RTFP81IIMotNat == null ? string.Empty : rtSetup.RTFP81IIMotNat;
                                url_signature = rtSetup.RTFP81IISigNat == null ? string.Empty : rtSetup.RTFP81IISigNat;
                            }
                            else if (mName.Contains("EY"))// MOD
                            {
                                Trace.Trc(Trl.T("RT FirmwareUpdate - FP-90 III / FP-90 III RT MOD (EY)"));
                                url_firmware = rtSetup.RTFP90IIIMot == null ? string.Empty : rtSetup.RTFP90IIIMot;
                                url_signature = rtSetup.RTFP90IIISig == null ? string.Empty : rtSetup.RTFP90IIISig;
                            }
                            else if (mName.Contains("EC"))// Nativo
                            {
                                Trace.Trc(Trl.T("RT FirmwareUpdate - FP-90 III RT NATIVO (EC)"));
                                url_firmware = rtSetup.RTFP90IIIMotNat == null ? string.Empty : rtSetup.RTFP90IIIMotNat;
                                url_signature = rtSetup.RTFP90IIISigNat == null ? string.Empty : rtSetup.RTFP90IIISigNat;
                            }
                            // Both URLs must be configured, and a null setup field was mapped to
                            // empty above, so a missing one ends here with the retry message.
                            if (!string.IsNullOrEmpty(url_firmware) && !string.IsNullOrEmpty(url_signature))
                            {
                                //set signature
                                string cmd = String.Empty;
                                string rxd = String.Empty;
                                // The signature URL is set before the firmware URL, and both must
                                // be accepted (reply starting 9010) before the update is enabled.
                                // Each URL is padded with spaces or cut to exactly 256 characters,
                                // so a 300-character URL keeps only its first 256.
                                cmd = "90101" + url_signature.PadRight(256, ' ').Substring(0, 256);
                                Trace.Trc(Trl.T("RT FirmwareUpdate - setting sig'{0}'", cmd));

                                MyInstance.MyConnection.SendFrame(cmd, out rxd, MyTimeOut, "setting url Sig");
                                if (rxd != null && rxd.StartsWith("9010")) // set request accepted
                                {
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - setting on RT sig ok"));
                                    //set motor
                                    cmd = String.Empty;
                                    rxd = String.Empty;
                                    cmd = "90100" + url_firmware.PadRight(256, ' ').Substring(0, 256);
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - setting mot '{0}'", cmd));
                                    MyInstance.MyConnection.SendFrame(cmd, out rxd, MyTimeOut, "setting url Mot");
                                    if (rxd != null && rxd.StartsWith("9010")) // set request accepted
                                    {
                                        Trace.Trc(Trl.T("RT FirmwareUpdate - setting on RT mot ok"));

                                        cmd = String.Empty;
                                        rxd = String.Empty;
                                        // Fixed credentials are padded or cut to 10 characters
                                        // each, giving fixed-width fields after the fiscal code
                                        // and VAT number.
                                        string userName = "epson".PadRight(10, ' ').Substring(0, 10);
                                        string password = "epson".PadRight(10, ' ').Substring(0, 10);
                                        // RTTimeoutUpd is in minutes, and any value below 10,
                                        // including 0, is replaced by 900000 ms (15 minutes). For
                                        // example, 20 gives 1200000 and 5 gives 900000.
                                        int timeOutUpd = rtSetup.RTTimeoutUpd * 60 * 1000;      // timeout send frame update firmware
                                        Trace.Trc(Trl.T("RT FirmwareUpdate - timeOut set {0} min", rtSetup.RTTimeoutUpd));
                                        if (timeOutUpd == 0 || rtSetup.RTTimeoutUpd < 10)
                                        {
                                            timeOutUpd = 900000;                                    // default 15 minuti
                                            Trace.Trc(Trl.T("RT FirmwareUpdate - timeout not set or low, force it to 15 min"));
                                        }
                                        // The enable frame is 9011, then the fiscal code, the VAT
                                        // number, the two 10-character credentials and the fixed
                                        // trailer "0   ".
                                        cmd = "9011" + codFis +
                                                       pIVA +
                                                       userName +
                                                       password +
                                                       "0   ";
                                        Trace.Trc(Trl.T("RT FirmwareUpdate - enable Firmware Update"));
                                        // Over an IP connection the enable frame waits 15000
                                        // instead of MyTimeOut.
                                        if (!string.IsNullOrEmpty(MyInstance.IPAddress))
                                        {
                                            MyInstance.MyConnection.SendFrame(cmd, out rxd, 15000, "enable Firmware Update");
                                        }
                                        else
                                        {
                                            MyInstance.MyConnection.SendFrame(cmd, out rxd, MyTimeOut, "enable Firmware Update");
                                        }
                                        // incremento counter retry ed aggiorno file xml
                                        countRetry = countRetry + 1;
                                        Trace.Trc(Trl.T("RT FirmwareUpdate - retry num {0}", countRetry));
                                        // The attempt is counted and saved before the enable reply
                                        // is checked, so a rejected enable still counts. Only a
                                        // successful result writes 0 back to the file.
                                        serializatorFileName = MyInstance.BL.DB.LocalDbDirectory + "RetryUpdFrmw.xml";
                                        MyInstance.serializator.Serialize(serializatorFileName, countRetry);
                                        // The reply is accepted when it starts with 9011 or, on an
                                        // IP connection only, equals ERROR0. Anything else ends
                                        // with the retry message and leaves creturn at 0.
                                        if (rxd != null && (rxd.StartsWith("9011") || (!string.IsNullOrEmpty(MyInstance.IPAddress) && rxd == "ERROR0")))
                                        {
                                            Trace.Trc(Trl.T("RT FirmwareUpdate - firmware update started"));
                                            creturn = 1; // firmware update started
                                            // controllo se entro timeout la stampante risponde, richiedo stato
                                            rxd = String.Empty;
                                            // The wait is split into five-minute sleeps, each
                                            // followed by a status query, and stops at the first
                                            // reply with prefix 1074 that is longer than 19
                                            // characters. With a 12-minute timeout (720000), two
                                            // passes reach i = 600000; another 300000 would exceed
                                            // the limit, so the 120000 remainder is slept below if
                                            // no reply came. With 15 minutes, three passes reach
                                            // 900000 and leave no remainder.
                                            int i = 0;
                                            while (i + (5 * 60 * 1000) <= timeOutUpd)
                                            {
                                                i = i + (5 * 60 * 1000);    // inseguito aggiorno il GUI controllando ogni 5 min aggiorno il GUI il touch deve rimanere piu di 2 min senza risposta sennò va in tilt 
                                                Trace.Trc(Trl.T("RT FirmwareUpdate - Sleep 5 min"));
                                                Thread.Sleep(5 * 60 * 1000);    // (safe) 5 minuti tra retry
                                                MyInstance.MyConnection.SendFrameNoCheck("1074" + MyInstance.PrinterOperatorCode, out rxd, MyTimeOut, string.Format("RT FirmwareUpdate ask printer status"));
                                                if (rxd != null && rxd.StartsWith("1074") && rxd.Length > 19)
                                                {
                                                    // Character 16 of the status reply is 0 when the
                                                    // printer reports ready. In that case
                                                    // MaxRetrycounter is set to 1 and FlagRispostaNear
                                                    // is cleared, the same as after the loop.
                                                    if (rxd[16] == '0')
                                                    {
                                                        MaxRetrycounter = 1;
                                                        FlagRispostaNear = false;
                                                    }
                                                    break;
                                                }
                                            }
                                            // aggiorno il GUI dopo aver aspettato la rimanenza del timeout
                                            if (timeOutUpd > i && string.IsNullOrEmpty(rxd))
                                            {
                                                // The remainder is slept and queried once more only
                                                // when the last reply was null or empty. A non-empty
                                                // reply without the expected prefix skips this and
                                                // falls to the not-operational branch.
                                                Trace.Trc(Trl.T("RT FirmwareUpdate - Sleep {0} min", (timeOutUpd - i)));
                                                Thread.Sleep(timeOutUpd - i);
                                                MyInstance.MyConnection.SendFrameNoCheck("1074" + MyInstance.PrinterOperatorCode, out rxd, MyTimeOut, string.Format("RT FirmwareUpdate ask printer status"));
                                            }
                                            // A valid status reply leads to reading the last
                                            // firmware result.
                                            if (rxd != null && rxd.StartsWith("1074") && rxd.Length > 19)
                                            {
                                                if (rxd[16] == '0')
                                                {
                                                    MaxRetrycounter = 1;
                                                    FlagRispostaNear = false;
                                                }
                                                Trace.Trc(Trl.T("RT FirmwareUpdate - 1074 printer status {0} (0 printer ok)", rxd.Substring(16, 1)));
                                                string rxdd = string.Empty;
                                                Trace.Trc(Trl.T("RT FirmwareUpdate - Checking lastFWresult"));
                                                // GetTRInfo's reply must start with 1138, and
                                                // character 43 holds the result digit explained by
                                                // the trace text below. Without the prefix, mess is
                                                // left as it was and no reset is sent. A non-digit
                                                // at character 43 throws into the generic catch,
                                                // which, with creturn still 1, sets the
                                                // not-operational message and resets the printer.
                                                FiscalTelematicRecorder.GetTRInfo(MyInstance.MyConnection, out rxdd);
                                                if (rxdd != null && rxdd.StartsWith("1138"))
                                                {
                                                    int resFw = int.Parse(rxdd.Substring(43, 1));
                                                    Trace.Trc(Trl.T("RT FirmwareUpdate - lastFWresult (0=NO_ERROR, 1=ERR_DOWNLOAD 2= ERR_SIGNATURE 3=ERR_WRITING)"));
                                                    Trace.Trc(Trl.T("RT FirmwareUpdate - lastFWresult: {0}", resFw));
                                                    MyInstance.InternalOwner.WarningClose();
                                                    if (resFw == 0)
                                                    {
                                                        creturn = 0;
                                                        mess = string.Format(Trl.T("Printer update firmware was successful. operating till"));
                                                        Trace.Trc(Trl.T("RT FirmwareUpdate - Firmware Update {0} successful", rxd.Substring(6, 5)));
                                                        // resetto il counter retry ed aggiorno file xml
                                                        serializatorFileName = MyInstance.BL.DB.LocalDbDirectory + "RetryUpdFrmw.xml";
                                                        MyInstance.serializator.Serialize(serializatorFileName, 0);
                                                        // se fiscale millenium ed è laggiornamente alla 10.4 dovrò disabilitare il NTP (18-01-2017)
                                                        // se fiscale innova ed è aggiornata alla 6.04 dovro disabilitare il NTP (20-01-2017)
                                                        if (!string.IsNullOrEmpty(MyInstance.TRType) &&
                                                            ((MyInstance.TRType == "M" && decimal.Parse(rxd.Substring(6, 5).Trim(), CultureInfo.InvariantCulture) >= 10.04m) ||
                                                            (MyInstance.TRType == "I" && decimal.Parse(rxd.Substring(6, 5).Trim(), CultureInfo.InvariantCulture) >= 6.04m)))
                                                        {
                                                            // These two frames use this instance's MyConnection,
                                                            // and their replies overwrite rxData without being
                                                            // checked.
                                                            MyConnection.SendFrame("4014140", out rxData, MyTimeOut, Trl.T("(NTP) Network Time Protocol off"));
                                                            MyConnection.SendFrame("4014340", out rxData, MyTimeOut, Trl.T("daylight saving time off"));
                                                        }
                                                    }
                                                    else if (resFw == 1)
                                                    {
                                                        // Results 1 and 2 leave the till usable: the retry
                                                        // message is set and the printer is reset with 1088,
                                                        // so a later run can try again.
                                                        mess = string.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                                                        Trace.Trc(Trl.T("RT FirmwareUpdate - reset the printer"));
                                                        MyInstance.MyConnection.SendFrameNoCheck("1088" + MyInstance.PrinterOperatorCode, out rxdd, MyTimeOut, "Printer operator " + MyInstance.PrinterOperatorCode + " reset printer");
                                                    }
                                                    else if (resFw == 2)
                                                    {
                                                        mess = string.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                                                        Trace.Trc(Trl.T("RT FirmwareUpdate - reset the printer"));
                                                        MyInstance.MyConnection.SendFrameNoCheck("1088" + MyInstance.PrinterOperatorCode, out rxdd, MyTimeOut, "Printer operator " + MyInstance.PrinterOperatorCode + " reset printer");
                                                    }
                                                    else
                                                    {
                                                        // Any other result, including 3, reports the till as
                                                        // not operational and also resets the printer.
                                                        mess = string.Format(Trl.T("Printer update NOT successful.\nThe till is NOT operational, contact support!"));
                                                        Trace.Trc(Trl.T("RT FirmwareUpdate - reset the printer"));
                                                        MyInstance.MyConnection.SendFrameNoCheck("1088" + MyInstance.PrinterOperatorCode, out rxdd, MyTimeOut, "Printer operator " + MyInstance.PrinterOperatorCode + " reset printer");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Reached when no usable status reply arrived within
                                                // the whole timeout, so the printer is reset and the
                                                // till is reported as not operational.
                                                mess = string.Format(Trl.T("Printer update NOT successful.\nThe till is NOT operational, contact support!"));
                                                Trace.Trc(Trl.T("RT FirmwareUpdate - reset the printer"));
                                                MyInstance.MyConnection.SendFrameNoCheck("1088" + MyInstance.PrinterOperatorCode, out rxd, MyTimeOut, "Printer operator " + MyInstance.PrinterOperatorCode + " reset printer");
                                            }
                                        }
                                        else
                                        {
                                            Trace.Trc(Trl.T("RT FirmwareUpdate - exit - failed enable the FW Update"));
                                            MyInstance.InternalOwner.WarningClose();
                                            mess = string.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                                        }
                                    }
                                    else
                                    {
                                        MyInstance.InternalOwner.WarningClose();
                                        Trace.Trc(Trl.T("RT FirmwareUpdate - exit - failed setting mot, exit"));
                                        mess = string.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                                    }
                                }
                                else
                                {
                                    MyInstance.InternalOwner.WarningClose();
                                    Trace.Trc(Trl.T("RT FirmwareUpdate - exit - failed setting sig, exit"));
                                    mess = string.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                                }
                            }
                            else
                            {
                                MyInstance.InternalOwner.WarningClose();
                                Trace.Trc(Trl.T("RT FirmwareUpdate - sig or mot not setting, exit"));
                                mess = string.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                            }
                        }
                        else
                        {
                            // Reached when the serial reply was too short or none of the four
                            // model codes was found.
                            Trace.Trc(Trl.T("RT FirmwareUpdate - RT SerialNumber '{0}'", MyInstance.SerialNumber));
                            Trace.Trc(Trl.T("RT FirmwareUpdate - RT neither FP81II nor FP81II nativa nor FP90III nor FP90III nativa, exit"));
                            MyInstance.InternalOwner.WarningClose();
                            mess = string.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                        }
                        #endregion
                    }
                    else
                    {
                        Trace.Trc(Trl.T("RT FirmwareUpdate - technical tax code or  VAT number company technical eng. empty, exit"));
                        MyInstance.InternalOwner.WarningClose();
                        mess = string.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                    }
                }
                else
                {
                    Trace.Trc(Trl.T("RT FirmwareUpdate - lock fiscal printer failed, exit"));
                    MyInstance.InternalOwner.WarningClose();
                    mess = string.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                }
            }
            catch (TimeoutException tex)
            {
                // A TimeoutException from any frame lands here. Before the enable was accepted, it
                // only fills an empty mess with the retry message. Afterwards it overwrites mess
                // with the not-operational message, re-shows a disabled logo form, resets and
                // unlocks the printer, and returns, after which finally runs too.
                MyInstance.Utils.LogException(tex);
                Trace.Trc(Trl.T("RT FirmwareUpdate - dopo il timeout di {0} min, la stamapnte non risponde", rtSetup.RTTimeoutUpd));
                if (creturn == 1) // questo errore avviene solo dopo aver fatto partire l'aggiornamento dal pos
                {
                    mess = string.Format(Trl.T("Printer update NOT successful.\nThe till is NOT operational, contact support!"));
                    Trace.Trc(Trl.T("RT FirmwareUpdate - reset the printer"));
                    if (formLogo != null)
                        if (formLogo.Enabled == false)
                            formLogo.Invoke(new Action(() => formLogo.Show()));
                    string rxData = String.Empty;
                    MyInstance.MyConnection.SendFrameNoCheck("1088" + MyInstance.PrinterOperatorCode, out rxData, MyTimeOut, "Printer operator " + MyInstance.PrinterOperatorCode + " reset printer");
                    MyInstance.UnlockPrinterForFiscalReset();
                    return;
                }
                if (string.IsNullOrEmpty(mess))
                    mess = string.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
            }
            catch (Exception ex)
            {
                // Any other exception fills mess only if it is still empty, choosing the message
                // by creturn. Unlike the timeout handler, it always resets the printer, whether or
                // not an update was started, and finally unlocks again after the return.
                MyInstance.Utils.LogException(ex);
                if (string.IsNullOrEmpty(mess))
                    mess = creturn == 1 ? string.Format(Trl.T("Printer update NOT successful.\nThe till is NOT operational, contact support!"))
                                        : string.Format(Trl.T("Printer update firmware NOT successful.\nThe till is operational but the printer is not updated.\nA new update will be attempted automatically"));
                // in questo caso forzo il reset della stampante
                if (formLogo != null)
                    if (formLogo.Enabled == false)
                        formLogo.Invoke(new Action(() => formLogo.Show()));
                string rxData = String.Empty;
                MyInstance.MyConnection.SendFrameNoCheck("1088" + MyInstance.PrinterOperatorCode, out rxData, MyTimeOut, "Printer operator " + MyInstance.PrinterOperatorCode + " reset printer");
                MyInstance.UnlockPrinterForFiscalReset();
                return;
            }
            finally
            {
                // Runs on every exit, including the early connectivity returns and the returns in
                // the catch blocks.
                if (formLogo != null)
                    if (formLogo.Enabled == false)
                        formLogo.Invoke(new Action(() => formLogo.Show()));
                MyInstance.UnlockPrinterForFiscalReset();
            }

        }
        /// <summary>
        /// Returns a fixed false here; being virtual, a subclass can change it.
        /// </summary>
        public virtual bool maySkipPrinterFiscalReset
        {
            get { return false; }
        }
        /// <summary>
        /// Always succeeds here. If an override returns false, UpdateFirmware stops before sending
        /// any update frame.
        /// </summary>
        public virtual bool LockPrinterForFiscalReset()
        {
            return true;
        }
        /// <summary>
        /// Sends 4014430 and reports success when the reply's first four characters equal the first
        /// four of cmdSetFlag, while a null or shorter reply gives false. UpdateFirmware ignores
        /// the return value.
        /// </summary>
        public bool UnlockPrinterForFiscalReset()
        {
            string rxd;
            MyConnection.SendFrame("4014430", out rxd, MyTimeOut, Trl.T("TCPOS unlocking of shared net printer"));
            return (rxd != null && rxd.Length >= 4 && rxd.Substring(0, 4) == FiscalDevice.cmdSetFlag.Substring(0, 4));
        }

        /// <summary>
        /// Returns 0 when the reply is null or lacks the 205027 prefix. Otherwise the 9 characters
        /// from offset 19 are parsed as the closing count; for example, "000000123" gives 123. A
        /// non-numeric field or a reply shorter than 28 characters throws to the caller.
        /// </summary>
        internal int QueryClosingNumber()
        {
            int recRead = 0;
            string rxData;
            MyConnection.SendFrame("20502700", out rxData, 10000, Trl.T("Read closings"));

            if (rxData != null && rxData.Length >= 6 && rxData.Substring(0, 6) == "205027")
            {
                recRead = int.Parse(rxData.Substring(19, 9));
            }

            return recRead;
        }
        /// <summary>
        /// The 10 characters from offset 18 are read as cents and divided by 100; for example,
        /// "0000012345" gives 123.45. A missing or wrongly prefixed reply returns 0.
        /// </summary>
        public decimal QueryFiscalTurnover()
        {
            decimal fiscalTurnover = 0;
            string rxData;

            MyConnection.SendFrame("20502800", out rxData, 10000, Trl.T("Read overall fiscal turnover amount"));

            if (rxData != null && rxData.Length >= 6 && rxData.Substring(0, 6) == "205028")
            {
                fiscalTurnover = decimal.Parse(rxData.Substring(18, 10)) / 100;
            }

            return fiscalTurnover;
        }
        /// <summary>
        /// Uses the same layout as QueryFiscalTurnover but with prefix 205031: 10 characters from
        /// offset 18 as cents, and 0 on a missing or mismatched reply.
        /// </summary>
        public decimal QueryReturnTransactionsAmount()
        {
            decimal totalReturns = 0;
            string rxData;

            MyConnection.SendFrame("20503100", out rxData, 10000, "Read overall credit notes amount");

            if (rxData != null && rxData.Length >= 6 && rxData.Substring(0, 6) == "205031")
            {
                totalReturns = decimal.Parse(rxData.Substring(18, 10)) / 100;
            }

            return totalReturns;
        }

        /// <summary>
        /// The prefix test compares only the first four reply characters with cmdReadGrandTotal, so
        /// it can match only if that constant is four characters long. The amount is the 13
        /// characters from offset 5 in cents; for example, "0000000250000" gives 2500.00.
        /// GetGrandTotal reads the same command's reply through Utils.ParseCents with offset 4 and
        /// length 14 instead.
        /// </summary>
        internal decimal QueryGranTotal()
        {
            decimal result = 0;

            string rxData;
            MyConnection.SendFrame(cmdReadGrandTotal, out rxData, 10000, Trl.T("Read overall fiscal GranTotal amount"));

            if (rxData != null && rxData.Length >= 6 && rxData.Substring(0, 4) == cmdReadGrandTotal)
            {
                result = decimal.Parse(rxData.Substring(5, 13)) / 100;
            }

            return result;
        }

        #endregion

        #region common Epson FP90III

        /// <summary>
        /// LoginAndSettingMemRT runs before the request. The frame is 3099, the operator code and
        /// both dates as six-digit ddMMyy, so the time of day is dropped; the printer gets 300000
        /// to finish.
        /// </summary>
        public override void PrintEJByDate(DateTime dateFrom, DateTime dateTo)
        {
            LoginAndSettingMemRT();

            string desc = string.Format("{0}: " + Trl.T("Printer operator") + " {3} " + Trl.T("Print EJ by date from") + " {1} " + Trl.T("to") + " {2} ",
                                        Name, dateFrom.Date, dateTo.Date, PrinterOperatorCode);

            //3099<OP. CO> <DATA_INI><DATA_FI>
            string input = "3099" + PrinterOperatorCode + dateFrom.ToString("ddMMyy") + dateTo.ToString("ddMMyy");
            string rxData;
            MyConnection.SendFrame(input, out rxData, 300000, desc);
        }
        /// <summary>
        /// Nothing is sent to the printer; only an error message is shown.
        /// </summary>
        public override void PrintEJByClosureNumber(int numFrom, int numTo)
        {
            Owner.MsgError(Trl.T("Funzione non supportata dalla stampante"));
        }

        /// <summary>
        /// Builds the same frame shape as PrintEJByDate with command 3013, but without the
        /// LoginAndSettingMemRT step.
        /// </summary>
        public override void PrintFiscalReportByDate(DateTime dateFrom, DateTime dateTo)
        {
            string desc = string.Format("{0}: " + Trl.T("Printer operator") + " {1} " + Trl.T("printig fiscal report by date from") + " {2} " + Trl.T("to") + " {3}",
                                        Name, PrinterOperatorCode, dateFrom.Date, dateTo.Date);

            //3013<OP><DATA_INI><DATA_FI>
            string input = "3013" + PrinterOperatorCode + dateFrom.ToString("ddMMyy") + dateTo.ToString("ddMMyy");

            string rxData;
            MyConnection.SendFrame(input, out rxData, 300000, desc);
        }

        /// <summary>
        /// Closure numbers are written with at least four digits, so 7 becomes "0007". A number
        /// above 9999 keeps all its digits and widens the frame.
        /// </summary>
        public override void PrintFiscalReportByClosureNum(int numFrom, int numTo)
        {
            string desc = string.Format("{0}: " + Trl.T("Printer operator") + " {3} " + Trl.T("printing fiscal report by closure number from") + " {1} " + Trl.T("to") + " {2}",
                                        Name, numFrom, numTo, PrinterOperatorCode);

            //3012<OP><N_TAN_INI1,N_TAN_INI2,N_TAN_INI3,N_TAN_INI4><N_TAN_FI1,N_TAN_FI2,N_TAN_FI3,N_TAN_FI4>
            string input = "3012" + PrinterOperatorCode + numFrom.ToString("0000") + numTo.ToString("0000");

            string rxData;
            MyConnection.SendFrame(input, out rxData, 300000, desc);
        }

        /// <summary>
        /// The frame gets 480000 and a warning stays on screen while the printer works, and the
        /// finally closes the warning even when SendFrame throws.
        /// </summary>
        protected override void InitFiscalMemory()
        {
            try
            {
                Owner.WarningInformation(Trl.T("Formattazione DGFE in corso.\nL'operazione puo durare da 1 a 5 minuti.\nAttendere..."));
                string rxData;
                MyConnection.SendFrame("1097" + PrinterOperatorCode, out rxData, 480000, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("Format DGFE?"), PrinterOperatorCode));
            }
            finally { Owner.WarningClose(); }
        }

        /// <summary>
        /// A null or empty header leaves the printer untouched. Exactly six rows are handled, so
        /// lines past the sixth are ignored, and a row with no line or no text after cleanup sends
        /// nothing.
        /// </summary>
        protected override void SetBillHeader()
        {
            if (string.IsNullOrEmpty(Owner.TillData.BillHeader)) return;

            Utils.Trc("{0}: Set new bill header", Name);

            string[] s = Owner.TillData.BillHeader.Split(new char[] { '\n' });

            for (int i = 0; i < 6; i++)
            {
                int fontNum = 0;

                string text;

                if (i < s.Length)
                {
                    text = s[i];
                    // A leading & and one digit pick the row's font; for example, "&3Total" gives
                    // font 3 and text "Total". A non-digit or a bare "&" leaves the font at 0
                    // through the swallowed parse error. The text becomes empty when the line has
                    // two or fewer characters.
                    if (text.Length > 0 && text[0] == '&')
                    {
                        try
                        {
                            fontNum = int.Parse(text.Substring(1, 1));
                        }
                        catch (Exception)
                        {
                        }

                        text = text.Length > 2 ? text.Substring(2, text.Length - 2) : "";
                    }

                    // Carriage returns are removed so CRLF input behaves like LF, and the text is
                    // then converted and formatted to CharsPerLine.
                    text = text.Replace("\r", "");
                    text = text.Replace("\n", "");
                    text = FormatString(ConvertString(text, true), CharsPerLine);
                }
                else
                {
                    text = "";
                }

                // Fonts 0 and above 4 fall back to 1, and the trace shows the rejected value
                // before the change. A negative font cannot occur because only one character is
                // parsed.
                if (fontNum == 0 || fontNum > 4)
                {
                    Utils.Trc("{0}: Font num changed to default num: {1}", Name, fontNum);
                    fontNum = 1;
                }

                string rxData;

                if (text != "")
                {
                    // The row text goes out as 3016 with a two-digit row number 01–06. The font
                    // follows as 4016, a one-digit row number and the font digit, so row 2 with
                    // font 3 sends "401623".
                    text = string.Format("3016{0:00}{1}", i + 1, text);
                    MyConnection.SendFrame(text, out rxData, MyTimeOut, string.Format(Trl.T("Set header row ") + " {0}", i));

                    text = string.Format("4016{0}{1}", i + 1, fontNum);

                    MyConnection.SendFrame(text, out rxData, MyTimeOut, string.Format(Trl.T("Set print type for header row") + " {0}", i));
                }
            }

            {
                // Sent once after the six-row pass, even when no row was set: row 99 with a blank
                // CharsPerLine line and 01.
                string text = "301699" + FormatString("", CharsPerLine) + "01"; //std feed lines
                string rxData;
                MyConnection.SendFrame(text, out rxData, MyTimeOut, Trl.T("Activating header rows"));
            }
        }

        #endregion

        #region inct
        /// <summary>
        /// The out values start as -1 and decimal.MinValue and keep them unless a reply of at least
        /// 20 characters with the right prefix arrives, so they also mark unread data. The returned
        /// flag reflects only the last query sent.
        /// </summary>
        public bool GetGrandTotal(out int lastFiscalClosingNumber, out decimal grandTotal)
        {
            lastFiscalClosingNumber = -1;
            grandTotal = decimal.MinValue;
            bool ok = false;

            string data = string.Empty;
            int retrycounter = 0;
            // The loop ends on a reply starting with cmdReadGrandTotal or after the third failed
            // try, and ok is false only in the second case.
            while (!ok)
            {
                retrycounter++;
                data = string.Empty;
                Trace.Trc("GetGrandTotal: Querying grand totals ");
                ok = MyConnection.SendFrame(cmdReadGrandTotal, out data, MyTimeOut, Trl.T("Querying grand totals")) && data != null && data.IndexOf(cmdReadGrandTotal) == 0;
                if (!ok && retrycounter >= 3)
                {
                    Trace.Trc("Too many retry, exit!!!");
                    break;
                }
            }
            // A matching reply can still be too short; in that case one more query is sent, and
            // its result replaces ok.
            if (data != null && data.Length >= 20 && data.Substring(0, 4) == cmdReadGrandTotal)
            {
                grandTotal = Utils.ParseCents(data, 4, 14);
                lastFiscalClosingNumber = Utils.ParseInteger(data, 18, 4);
            }
            else // risposta incompleta, riprovo ancora una volta
            {
                // With data null, data?.Length logs as empty instead of throwing.
                Trace.Trc("GetGrandTotal: ReQuerying grand totals, answer {0}-length {1}", data, data?.Length);
                ok = MyConnection.SendFrame(cmdReadGrandTotal, out data, MyTimeOut, Trl.T("Querying grand totals")) && data != null && data.IndexOf(cmdReadGrandTotal) == 0;
                if (data != null && data.Length >= 20 && data.Substring(0, 4) == cmdReadGrandTotal)
                {
                    grandTotal = Utils.ParseCents(data, 4, 14);
                    lastFiscalClosingNumber = Utils.ParseInteger(data, 18, 4);
                }

            }

            return ok;
        }
        #endregion inct
    }
}
