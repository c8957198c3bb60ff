/*
 * Brings the fiscal printer link into a known state and sets the driver up from the printer's
 * replies. InitFiscalDevice runs the startup sequence: it cancels any open document, checks the
 * electronic journal, and reads the serial number, model code and firmware releases. It then sends
 * option frames, applies the rt_setup database row and derives the VAT group count used to build
 * the VAT departmentizer. LoginAndSettingMemRT and LoginMemRT use the wizard password and timeout
 * loaded from rt_setup. VoidOpenBills, BeginNonFiscalReceipt and the close helpers drive printer
 * documents through short retry loops. Those loops re-read the printer status frame to decide
 * whether a failed command actually took effect.
 */
using System;
using System.Data;
using System.Xml;
using TCPOS.Debug;
using TCPOS.DbHelper;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses.Interfaces;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.Devices.FiscalPrinters;
using TCPOS.FrontEnd.Devices.Interfaces;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.FrontEnd.UserInterface.Controls;
using TCPOS.Translation;

namespace FiscalPrinterEpsonFP90III
{
    /// <summary>
    /// Class implementing an Epson model FP-81II or FP-90III Fiscal Printer
    /// together with a Cash Drawer, electronic journal and customer display 
    /// functionalities.
    /// All messages exchanged with the printer are in an hexadecimal string
    /// format.
    /// </summary>
    public partial class FiscalDevice : FiscalPrinterBase, IDrawer, IDisplay, ISlipPrinter
    {
        #region Constructor, Destructor and Open

        /// <summary>
        /// Runs nothing when MyConnection is null. Otherwise the order matters: open documents are
        /// voided before any query, and model and firmware are known before the option frames and
        /// VAT group count that depend on them. The departmentizer is created last, from the
        /// computed group count. It can throw on unsupported firmware, or from
        /// CheckElectronicJournal when the operator refuses to format the journal.
        /// </summary>
        internal void InitFiscalDevice()
        {
            if (MyConnection != null)
            {
                // Clears any fiscal, non-fiscal or invoice document left open, so the following
                // queries and option frames reach an idle printer.
                VoidOpenBills();
                int missingClosings, missingLines;
                CheckElectronicJournal(out missingClosings, out missingLines);

                // Get Printer serial number
                string answerString;
                // The operator code is appended to the command, and the reply comes back in
                // answerString, which stays null when the printer does not answer.
                MyConnection.SendFrame("3217" + PrinterOperatorCode, out answerString, MyTimeOut,
                                               string.Format(Trl.T("Operator") + " {0} " + Trl.T("asking printer serial number"), PrinterOperatorCode));

                if (answerString != null)
                {
                    if (answerString.Length >= 16)
                    {
                        // The serial is characters 12 to 15 followed by characters 6 to 11. For
                        // example, with "WXYZ" at 12 to 15 and "123456" at 6 to 11, SerialNumber
                        // is "WXYZ123456". Its six characters from index 4 are "123456", so the
                        // registration number becomes 123456.
                        SerialNumber = answerString.Substring(12, 4) + answerString.Substring(6, 6);
                        valueOfRegistrationNumber = Convert.ToInt32(SerialNumber.Substring(4, 6));
                    }
                }

                // FP90 is the fallback type when the reply holds none of the codes below; Name is
                // then left as it was.
                valueOfType = PrinterType.FP90;
                if (answerString == null) answerString = string.Empty;   // no answer: no model code
                // Contains searches the whole reply, serial characters included. The first match
                // in the order EM, EO, ER, EX, EY, EB, EC wins, so reordering the branches can
                // change the detected model.
                if (answerString.Contains("EM"))
                {
                    Name = "FP-90II";
                    valueOfType = PrinterType.FP90II;
                }
                else
                    if (answerString.Contains("EO"))
                    {
                        Name = "FP-81";
                        valueOfType = PrinterType.FP81;
                    }
                    else
                        if (answerString.Contains("ER"))
                        {
                            Name = "FP-H6000";
                            valueOfType = PrinterType.FPH6000;
                        }
                        else
                            if (answerString.Contains("EX"))
                            {
                                Name = "FP-81II";
                                valueOfType = PrinterType.FP81II;
                            }
                            else
                                if (answerString.Contains("EY"))
                                {
                                    Name = "FP-90III";
                                    valueOfType = PrinterType.FP90III;
                                }
                                else
                                    if (answerString.Contains("EB"))
                                    {
                                        Name = "FP-81II";
                                        valueOfType = PrinterType.FP81II;
                                    }
                                    else
                                        if (answerString.Contains("EC"))
                                        {
                                            Name = "FP-90III";
                                            valueOfType = PrinterType.FP90III;
                                        }
                // For TR instances the serial is rebuilt. With "WXYZ" at 12 to 15, "123456" at 6
                // to 11 and TRType "M", it becomes "YZ" + "M" + "WX" + "123456" = "YZMWX123456".
                // The registration number set earlier is not recomputed here.
                if (isTR && answerString.Length >= 16)
                {
                    SerialNumber = answerString.Substring(14, 2) + MyInstance.TRType + answerString.Substring(12, 2) + answerString.Substring(6, 6);
                }
                // Multiple-barcode support is switched off for the FP81 type and otherwise keeps
                // its configured value.
                valueOfIsMultipleBarcodeEnabled &= Type != PrinterType.FP81;
                Utils.Log("{0} serial number={1}", Name, SerialNumber);
                // Get Printer Version
                MyConnection.SendFrame("1074" + PrinterOperatorCode, out answerString, MyTimeOut,
                                    string.Format(Trl.T("Operator") + " {0} " + Trl.T("asking printer status"), PrinterOperatorCode));
                // The MF release is reset, so a short or missing status reply leaves it empty
                // rather than holding an earlier value.
                _valueOfMfSwRelease = "";
                if (answerString != null)
                {
                    if (answerString.Length >= 11)
                    {
                        // The CPU firmware release is read from characters 6 to 10 of the status
                        // reply, and the MF release from characters 11 to 15.
                        ValueOfCpuSwRelease = answerString.Substring(6, 5).Trim();
                    }
                    if (answerString.Length >= 16)
                    {
                        _valueOfMfSwRelease = answerString.Substring(11, 5).Trim();

                        //retrycount set up
                        if (answerString.Length > 16 && answerString[16] == '0')
                        {
                            // When character 16 of the status reply is '0', the retry limit drops
                            // to one and FlagRispostaNear is cleared. VoidOpenBills and
                            // BeginNonFiscalReceipt apply the same rule whenever they read the
                            // status.
                            MaxRetrycounter = 1;
                            FlagRispostaNear = false;



                        }
                    }
                }

                Utils.Log("{0} SF Firmware version={1}, MF firmware version={2}", Name,
                                   CpuSwRelease, MfSwRelease);

                if (InvoicesEnabled)
                {
                    // Invoice printing is offered by registering this device with the owner as a
                    // slip printer.
                    Owner.AddSlipPrinter(this);
                    Utils.Log("Added as SlipPrinter");
                }

                // Firmware trimming for computation
                CpuSwRelease = CpuSwRelease.Trim();
                // Takes the first digit of the CPU release and the third character of the MF
                // release (0 when the MF release has two characters or fewer). For example, CPU
                // "2.10" with a third MF character of '1' throws, which aborts initialisation
                // before any option frame is sent.
                int PrimoDigitV = Convert.ToInt32(CpuSwRelease.Substring(0, 1));
                int PenultimoDigitJ = MfSwRelease.Length > 2 ? Convert.ToInt32(MfSwRelease.Substring(2, 1)) : 0;
                if (PrimoDigitV < 3 && PenultimoDigitJ == 1)
                {
                    // Vecchi formati Firmware incompatibili con il nuovo
                    throw new Exception("Versione firmware stampante non valida.\nLa versione minima necessaria é la 3.00,\nla versione disponibile é " + CpuSwRelease);
                }

                // The FP90 type, FP81 and FP90II below 4.009, and FP81II and FP90III below 4.001
                // all lose direct invoices and get the indirect-invoice flag. For example, an
                // FP81II at 4.000 matches the last condition.
                if (Type == PrinterType.FP90 || (CpuSwReleaseNumber < 4.009m && (Type == PrinterType.FP81 || Type == PrinterType.FP90II)) || (CpuSwReleaseNumber < 4.001m && (Type == PrinterType.FP81II || Type == PrinterType.FP90III)))
                {
                    if (DirectInvoicesEnabled)
                    {
                        Utils.Trc("La stampante non ha la versione minima necessaria per stampare le fatture dirette,\nla versione disponibile é " + CpuSwReleaseNumber);
                        _valueOfDirectInvoicesEnabled = false;
                    }
                    valueOfFirmwareNotSupportInvoiceIndirect = true;
                }

                // Each of these option frames is sent once per initialisation. Only the
                // description strings say what each sets; the replies are not checked.
                MyConnection.SendFrame("4014030", out answerString, MyTimeOut, Trl.T("Don't print a bill when the drawer is open"));
                MyConnection.SendFrame("4014110", out answerString, MyTimeOut, Trl.T("Send low paper Error"));
                MyConnection.SendFrame("4014130", out answerString, MyTimeOut, Trl.T("No subtotal is necessary"));
                MyConnection.SendFrame("4014260", out answerString, MyTimeOut, Trl.T("The drawer is not open automatically"));
                MyConnection.SendFrame("4014291", out answerString, MyTimeOut, Trl.T("Java POS protocol active"));
                // The low-paper warning sensor is enabled only when a positive near-end receipt
                // count is configured.
                if (NearEndReceipts > 0)
                {
                    MyConnection.SendFrame("4014521", out answerString, MyTimeOut, Trl.T("Setting Low paper warning sensor"));
                }
                // NTP and daylight saving are switched off only for TRType "M" from 10.04 and
                // TRType "I" from 6.04. Other or empty TRType values leave them untouched.
                if (!string.IsNullOrEmpty(MyInstance.TRType)
                    && ((MyInstance.TRType == "M" && MyInstance.CpuSwReleaseNumber >= 10.04m)
                    || (MyInstance.TRType == "I" && MyInstance.CpuSwReleaseNumber >= 6.04m)))
                {
                    MyConnection.SendFrame("4014140", out answerString, MyTimeOut, Trl.T("(NTP) Network Time Protocol off"));
                    MyConnection.SendFrame("4014340", out answerString, MyTimeOut, Trl.T("daylight saving time off"));
                }

                // Legge valore dai settings
                String sqlStatmt5 = String.Format("select * from rt_setup where id = 1");
                // Only the row with id 1 is used. When the query returns null or no rows, paper
                // saving, payment-line printing, the ventilazione query and the wizard values are
                // all skipped, and rtWizardPasswd and rtWizardTimeout keep whatever they held
                // before.
                DataTable dt5 = BL.DB.ExecuteDataTable(sqlStatmt5);
                var columns = dt5?.Columns;
                if (dt5 != null && dt5.Rows.Count > 0)
                {
                    int _rt_paper_saving = SafeConvert.ToInt32(dt5.Rows[0]["rt_paper_saving"]);
                    int _rt_enable_printing_payment = SafeConvert.ToInt32(dt5.Rows[0]["rt_enable_printing_payment"]);
                    // The integer goes between fixed digits; for example, paper saving 1 gives
                    // "40151800100".
                    var tmp = string.Format("40151800{0}00", _rt_paper_saving);
                    MyConnection.SendFrame(tmp, out answerString, MyTimeOut, Trl.T("Paper saving mode"));

                    // The payment-printing setting is placed the same way; for example, 0 gives
                    // "401457000".
                    tmp = string.Format("401457{0}00", _rt_enable_printing_payment);
                    MyConnection.SendFrame(tmp, out answerString, MyTimeOut, Trl.T("Setting Enable or Disable printing payment lines"));

                    MyConnection.SendFrame("420598", out answerString, MyTimeOut, Trl.T("Get Vat Ventilazione"));
                    if (answerString != null && answerString.Length>6)
                    {
                        // Character 6 of the reply becomes FlagVentilazione, and 1 is logged as
                        // ON. Anything shorter than 7 characters only logs an error and leaves the
                        // flag unchanged.
                        FlagVentilazione = SafeConvert.ToInt32(answerString.Substring(6, 1));
                        Trace.Trc("Ventilazione {0}", FlagVentilazione == 1 ? "ON" : "OFF");
                    }
                    else
                    {
                        System.Diagnostics.Trace.TraceError("Error on getting vat ventilazione");
                    }

                    // The columns are checked before they are indexed, because DataRow throws on
                    // an unknown column name. The timeout is read only when the password column
                    // exists.
                    if (columns.Contains("rt_wizard_passwd"))
                    {
                        rtWizardPasswd = SafeConvert.ToString(dt5.Rows[0]["rt_wizard_passwd"]);
                        if (string.IsNullOrEmpty(SafeConvert.ToString(dt5.Rows[0]["rt_wizard_passwd"])))
                        {
                            // An empty or null stored password falls back to "12345". The login
                            // methods then pad this value to 40 characters.
                            rtWizardPasswd = "12345";
                        }

                        if (columns.Contains("rt_wizard_timeout"))
                        {
                            if (string.IsNullOrEmpty(SafeConvert.ToString(dt5.Rows[0]["rt_wizard_timeout"])))
                            {
                                // An empty stored timeout is replaced by "0", so the timeout
                                // frames in the login methods always get a digit.
                                rtWizardTimeout = "0";
                            }
                            else
                            {
                                rtWizardTimeout = SafeConvert.ToString(dt5.Rows[0]["rt_wizard_timeout"]);
                            }
                        }
                    }
                }

                MyInstance.Utils.Trc("CpuSwRelease: {0}", CpuSwRelease);
                // Parses with the invariant culture, so the decimal point is '.' regardless of the
                // machine locale.
                Boolean boolConv = decimal.TryParse(CpuSwRelease, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal dCpuSwRelease);
                if (!boolConv)
                {
                    //Riscontrato un problema su Firmware 3.10.401GG 30/10/2020
                    //Parsa in formato decimale fallisce
                    //Provo a eliminare gli ultmi due caratteri se diverso da numero
                    int ind = 0;
                    ind = CpuSwRelease.IndexOf(".");
                    // Keeps everything up to the first '.' plus one character. For example, "3.1x"
                    // becomes "3.1", which then parses for the VAT group test below.
                    CpuSwRelease = CpuSwRelease.Substring(0, ind + 2);
                    MyInstance.Utils.Trc("CpuSwRelease: {0}", CpuSwRelease);
                }
                // Ten VAT groups apply to FP81, FP90II and FPH6000 above 4.009, and to FP81II and
                // FP90III from 4.016; anything else gets five. For example, an FP90III at "4.016"
                // gets 10 and at "4.015" gets 5.
                NumberOfVATGroups = ((Type == PrinterType.FP81 || Type == PrinterType.FP90II || Type == PrinterType.FPH6000) && decimal.Parse(CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) > 4.009m)
                                    || ((Type == PrinterType.FP81II || Type == PrinterType.FP90III) && decimal.Parse(CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 4.016m)
                                    ? 10 : 5;
                // Must follow the group count, because the departmentizer is built with
                // NumberOfVATGroups. If one already exists it is kept and its group count is not
                // refreshed.
                CheckVatDepartmentizer();
            }
        }

        /// <summary>
        /// Asks the RT wizard login status and makes sure the session ends up logged in with the
        /// configured timeout and password. When logged out, it tries the rt_setup password, then
        /// "12345", then a blank password. After either fallback succeeds it also sets the password
        /// to the configured one. If every attempt fails, or the status gets no answer, the user
        /// sees a warning.
        /// </summary>
        public void LoginAndSettingMemRT()
        {
            string rxData = string.Empty;
            string txData = string.Empty;

            int ret = 0;

            // check Login access to RT Memory
            txData = string.Format("423820");
            // These wizard frames use a fixed 20000 timeout instead of MyTimeOut.
            MyConnection.SendFrame(txData, out rxData, 20000, Trl.T("RT WIzard Login Status"));

            // FW < 2.04
            if (rxData != null && rxData.Length > 6)
            {
                Trace.Trc("RT Wizard Login Status {0}", rxData.Substring(6, 1) == "1" ? "LOGOUT" : "LOGIN");
                // Character 6 of the status reply is '1' for logged out, which leads to the login
                // attempts; any other value takes the else branch, which only sets the timeout and
                // password.
                ret = SafeConvert.ToInt32(rxData.Substring(6, 1));

                if (ret == 1)
                {
                    // FW >= 2.04
                    // faccio login
                    txData = string.Format("403802{0}", rtWizardPasswd.PadRight(40, ' '));
                    MyConnection.SendFrame(txData, out rxData, 20000, Trl.T("RT WIzard Login con rt_setup.rt_wizard_passwd"));
                    // A reply starting with "4038" counts as success for every wizard command
                    // here.
                    if (rxData != null && (rxData.Substring(0, 4) == "4038"))
                    {
                        Trace.Trc("RT Wizard Login OK con rt_setup.rt_wizard_passwd");

                        txData = string.Format("403804{0}", rtWizardTimeout.PadRight(40, ' '));
                        MyConnection.SendFrame(txData, out rxData, 20000, Trl.T("RT WIzard setting Timeout con rt_setup.rt_wizard_timeout"));
                        if (rxData != null && (rxData.Substring(0, 4) == "4038"))
                        {
                            Trace.Trc("RT Wizard setting Timeout OK con rt_setup.rt_wizard_timeout");
                        }
                        else
                            Trace.Trc("RT Wizard setting Timeout KO con rt_setup.rt_wizard_timeout");
                    }
                    else
                    {
                        Trace.Trc("RT Wizard Login KO con rt_setup.rt_wizard_passwd");

                        // se non sono autorizzato a fare il login, provo con la pass di default
                        txData = string.Format("403802{0}", "12345".PadRight(40, ' '));
                        MyConnection.SendFrame(txData, out rxData, 20000, Trl.T("RT WIzard Login con passwd default"));
                        if (rxData != null && (rxData.Substring(0, 4) == "4038"))
                        {
                            Trace.Trc("RT Wizard Login OK con passwd default");

                            txData = string.Format("403804{0}", rtWizardTimeout.PadRight(40, ' '));
                            MyConnection.SendFrame(txData, out rxData, 20000, Trl.T("RT WIzard Timeout con rt_setup.rt_wizard_timeout"));
                            if (rxData != null && (rxData.Substring(0, 4) == "4038"))
                            {
                                Trace.Trc("RT Wizard setting Timeout OK con Timeout rt_setup.rt_wizard_timeout");
                            }
                            else
                                Trace.Trc("RT Wizard setting Timeout KO con Timeout rt_setup.rt_wizard_timeout");

                            // After logging in with the default password, the configured password
                            // is written to the printer, so the next session can log in on the
                            // first attempt.
                            txData = string.Format("403801{0}", rtWizardPasswd.PadRight(40, ' '));
                            MyConnection.SendFrame(txData, out rxData, 20000, Trl.T("RT WIzard setting passwd con rt_setup.rt_wizard_passwd"));
                            if (rxData != null && (rxData.Substring(0, 4) == "4038"))
                            {
                                Trace.Trc("RT Wizard setting passwd OK con rt_setup.rt_wizard_passwd");
                            }
                            else
                                Trace.Trc("RT Wizard setting passwd KO con rt_setup.rt_wizard_passwd");
                        }
                        else
                        {
                            Trace.Trc("RT Wizard Login KO con passwd default");

                            // se non sono autorizzato a fare il login, provo senza pass
                            txData = string.Format("403802{0}", " ".PadRight(40, ' '));
                            MyConnection.SendFrame(txData, out rxData, 20000, Trl.T("RT WIzard Login con empty"));
                            if (rxData != null && (rxData.Substring(0, 4) == "4038"))
                            {
                                Trace.Trc("RT Wizard Login OK con passwd empty");

                                txData = string.Format("403804{0}", rtWizardTimeout.PadRight(40, ' '));
                                MyConnection.SendFrame(txData, out rxData, 20000, Trl.T("RT WIzard Timeout con rt_setup.rt_wizard_timeout"));
                                if (rxData != null && (rxData.Substring(0, 4) == "4038"))
                                {
                                    Trace.Trc("RT Wizard setting Timeout OK con Timeout rt_setup.rt_wizard_timeout");
                                }
                                else
                                    Trace.Trc("RT Wizard setting Timeout KO con Timeout rt_setup.rt_wizard_timeout");

                                txData = string.Format("403801{0}", rtWizardPasswd.PadRight(40, ' '));
                                MyConnection.SendFrame(txData, out rxData, 20000, Trl.T("RT WIzard setting passwd con rt_setup.rt_wizard_passwd"));
                                if (rxData != null && (rxData.Substring(0, 4) == "4038"))
                                {
                                    Trace.Trc("RT Wizard setting passwd OK con empty");
                                }
                                else
                                    Trace.Trc("RT Wizard setting passwd KO con empty");
                            }
                            else
                            {
                                // send Warning to user
                                Owner.MsgWarning(Trl.T("Gestire login di accesso a memoria RT da Wizard"), 20);
                            }
                        }
                    }
                }
                else // FW == 2.04
                {
                    // faccio solo il set del timeout
                    txData = string.Format("403804{0}", rtWizardTimeout.PadRight(40, ' '));
                    // The session is already logged in here, so only the timeout and the
                    // configured password are written.
                    MyConnection.SendFrame(txData, out rxData, 20000, Trl.T("RT WIzard Timeout con rt_setup.rt_wizard_timeout"));
                    if (rxData != null && (rxData.Substring(0, 4) == "4038"))
                    {
                        Trace.Trc("RT Wizard setting Timeout OK con rt_setup.rt_wizard_timeout");
                    }
                    else
                        Trace.Trc("RT Wizard setting Timeout KO con rt_setup.rt_wizard_timeout");

                    txData = string.Format("403801{0}", rtWizardPasswd.PadRight(40, ' '));
                    MyConnection.SendFrame(txData, out rxData, 20000, Trl.T("RT WIzard setting passwd con rt_setup.rt_wizard_passwd"));
                    if (rxData != null && (rxData.Substring(0, 4) == "4038"))
                    {
                        Trace.Trc("RT Wizard setting passwd OK con rt_setup.rt_wizard_passwd");
                    }
                    else
                        Trace.Trc("RT Wizard setting passwd KO con rt_setup.rt_wizard_passwd");
                }
            }
            else
            {
                // With no status reply, no login is attempted.
                System.Diagnostics.Trace.TraceError("Error on getting RT WIzard Login Status");

                // send Warning to user
                Owner.MsgWarning(Trl.T("Gestire login di accesso a memoria RT da Wizard"), 20);
            }
        }

        /// <summary>
        /// A lighter variant of LoginAndSettingMemRT. It logs in only with the configured password
        /// and then sets the timeout; there is no fallback and the password is never written. When
        /// the status is not '1', nothing is sent after the query.
        /// </summary>
        public void LoginMemRT()
        {
            string rxData = string.Empty;
            string txData = string.Empty;

            int ret = 0;

            // check Login access to RT Memory
            txData = string.Format("423820");
            MyConnection.SendFrame(txData, out rxData, 20000, Trl.T("RT WIzard Login Status"));

            if (rxData != null && (rxData.Length > 6))
            {
                Trace.Trc("RT Wizard Login Status {0}", rxData.Substring(6, 1) == "1" ? "LOGOUT" : "LOGIN");
                ret = SafeConvert.ToInt32(rxData.Substring(6, 1));

                if (ret == 1)
                {
                    // faccio login
                    txData = string.Format("403802{0}", rtWizardPasswd.PadRight(40, ' '));
                    MyConnection.SendFrame(txData, out rxData, 20000, Trl.T("RT WIzard Login con rt_setup.rt_wizard_passwd"));
                    // StartsWith is used here to test the reply prefix, unlike the Substring
                    // checks in LoginAndSettingMemRT.
                    if (rxData != null && rxData.StartsWith("4038"))
                    {
                        Trace.Trc("RT Wizard Login OK con passwd rt_setup.rt_wizard_passwd");

                        txData = string.Format("403804{0}", rtWizardTimeout.PadRight(40, ' '));
                        MyConnection.SendFrame(txData, out rxData, 20000, Trl.T("RT WIzard setting Timeout con rt_setup.rt_wizard_timeout"));
                        if (rxData != null && rxData.StartsWith("4038"))
                        {
                            Trace.Trc("RT Wizard setting Timeout OK con rt_setup.rt_wizard_timeout");
                        }
                        else
                            Trace.Trc("RT Wizard setting Timeout KO con rt_setup.rt_wizard_timeout");
                    }
                    else
                    {
                        Trace.Trc("RT Wizard Login KO con rt_setup.rt_wizard_passwd");
                    }
                }
            }
            else
            {
                System.Diagnostics.Trace.TraceError("Error on getting RT WIzard Login Status");

                // send Warning to user
                Owner.MsgWarning(Trl.T("Gestire login di accesso a memoria RT da Wizard"), 20);
            }
        }



        /// <summary>
        /// Creates the departmentizer lazily, from this device and the current NumberOfVATGroups.
        /// It returns false only if the instance is still null afterwards.
        /// </summary>
        public bool CheckVatDepartmentizer()
        {
            if (DeviceVatDepartmentizer == null)
            {
                DeviceVatDepartmentizer = new VATDepartmentizer(this, NumberOfVATGroups);
            }

            if (DeviceVatDepartmentizer == null)
            {
                System.Diagnostics.Trace.TraceError("Vat Departmentizer has not been properly instantiated!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reports whether VatConverter.vatsRTIDDep holds at least one entry; a null or empty
        /// collection logs an error and returns false.
        /// </summary>
        public bool CheckVatDep()
        {
            if (VatConverter.vatsRTIDDep == null || VatConverter.vatsRTIDDep.Count == 0)
            {
                System.Diagnostics.Trace.TraceError("Vat Dep has not been properly instantiated!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a string of exactly length characters: it truncates or pads with spaces on the
        /// right. For example, ("ABC", 5) gives "ABC  " and ("ABCDEFG", 5) gives "ABCDE". strValue
        /// must not be null.
        /// </summary>
        internal string FormatString(string strValue, int length)
        {
            if (strValue.Length > length)
            {
                strValue = strValue.Substring(0, length);
            }
            else
            {
                strValue = strValue.PadRight(length, ' ');
            }

            return strValue;
        }

        private void CheckElectronicJournal(out int numClosings, out int numLines)
        {
            // Both outputs start at 0, so a missing, short or wrongly prefixed reply returns zeros
            // without any message.
            numClosings = 0;
            numLines = 0;
            // check Electronic journal
            string answerString;
            MyConnection.SendFrame("1077" + PrinterOperatorCode, out answerString, MyTimeOut,
                                   Trl.T(string.Format("Printer operator {0} DGFE status query", PrinterOperatorCode)));
            // The reply must be at least 9 characters and echo "1077" before characters 6 to 8 are
            // read.
            if (answerString != null && answerString.Length >= 9 && answerString.Substring(0, 4) == "1077")
            {
                int nLinesLeft = int.Parse(answerString.Substring(7, 2));
                // Characters 7 and 8 are read as a two-digit number and subtracted from 100; for
                // example, "07" gives 93.
                numClosings = 100 - nLinesLeft;
                // Character 6 is the journal status: '0' returns quietly, '1' warns with the
                // computed value, '2' asks to format, and anything else shows the raw status.
                if (answerString[6] == '0')
                {
                    // OK nothing to do.
                    return;
                }

                if (answerString[6] == '1')
                {
                    Owner.MsgWarning(Trl.T("Attenzione. Il giornale elettronico ha ancora\nil {0} di spazio disponibile\nPrepararsi alla sostitizione.", numClosings), 20);
                }
                else if (answerString[6] == '2')
                {
                    // Declining the format throws UnrecoverableFiscalException, which propagates
                    // out of InitFiscalDevice.
                    if (Owner.MsgQuestion("La schede del giornale elettronico deve essere formattata.\nL'operazione impiegherà da 1 a 5 minuti.\nVuoi continuare?"))
                        InitFiscalMemory();
                    else
                        throw new UnrecoverableFiscalException();
                }
                else
                {
                    Owner.MsgWarning(Trl.T("Errore sul giornale elettronico.\nStatus = {0}", answerString[6]));
                }
            }
        }

        #endregion

        #region Fiscal documents methods
        /// <summary>
        /// Closes every type of open fiscal and non-fiscal bills.
        /// </summary>
        protected override void VoidOpenBills()
        {
            // Uses the overload with no document node.
            VoidOpenBills(null);
        }


        /// <summary>
        /// Closes every type of open fiscal and non-fiscal bills.
        /// </summary>
        protected void VoidOpenBills(XmlNode xmlFiscalDocument)
        {
            bool completed = false;
            string answerString;
            MyConnection.SendFrameNoCheck("1074" + PrinterOperatorCode, out answerString, MyTimeOut,
                string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), PrinterOperatorCode));

            // The status must echo "1074" and have at least 20 characters, because index 19
            // selects the action below.
            if (answerString != null && answerString.StartsWith("1074") && answerString.Length > 19)
            {

                //retrycount set up
                if (answerString[16] == '0')
                {
                    MaxRetrycounter = 1;
                    FlagRispostaNear = false;
                }

                // Status characters 1 and 4 need no action, and unlisted characters fall through
                // to the common cleanup after the switch.
                switch (answerString[19])
                {
                    case '0':
                    case '3':
                    case '5':
                    case '7':
                        // The subtotal query reads the amount to repay before voiding.
                        MyConnection.SendFrameNoCheck("1051" + PrinterOperatorCode, out answerString, MyTimeOut,
string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask subtotal"), PrinterOperatorCode));
                        if (answerString == null || answerString.Substring(0, 3) == "ERR")
                        {
                            if (answerString == null)
                            {
                                Owner.MsgError(Trl.T("Il registratore fiscale non risponde"));
                            }
                            else
                            {
                                // An ERR reply whose code at characters 5 and 6 is "11" is
                                // accepted silently; "03" shows the paper-end or cover-open error.
                                if (answerString.Substring(5, 2) == "11") { } // totale scontrino ok
                                else
                                    if (answerString.Substring(5, 2) == "03")
                                        Owner.MsgError(Trl.T("Fine carta o coperchio aperto"));
                            }
                        }
                        else
                        {
                            // Voiding fiscal bill
                            string paidAmount = answerString.Substring(6, 9);
                            // Each extra line carries its line number 1 to 4 right after the
                            // operator code, followed by a 40-character text.
                            MyConnection.SendFrameNoCheck("1067" + PrinterOperatorCode + "1Attenzione!: Scontrino non valido.      ", out answerString, MyTimeOut,
string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"), PrinterOperatorCode));
                            MyConnection.SendFrameNoCheck("1067" + PrinterOperatorCode + "2Conservarlo ed allegarlo alla           ", out answerString, MyTimeOut,
string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"), PrinterOperatorCode));
                            MyConnection.SendFrameNoCheck("1067" + PrinterOperatorCode + "3chiusura fiscale.                       ", out answerString, MyTimeOut,
string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"), PrinterOperatorCode));
                            MyConnection.SendFrameNoCheck("1067" + PrinterOperatorCode + "4Scontrino non valido per il cliente.    ", out answerString, MyTimeOut,
string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("print additional line on fiscal ticket"), PrinterOperatorCode));
                            MyConnection.SendFrameNoCheck("1028" + PrinterOperatorCode, out answerString, MyTimeOut,
string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ticket voiding"), PrinterOperatorCode));
                            // 0=contanti 1=assegni 2=carte di credito 3=buoni pasto
                            if (answerString != null && answerString.Length >= 7 && answerString.Substring(5, 2) == "11")
                            {
                                // Sends the payment only when the void reply has "11" at
                                // characters 5 and 6. The existing comment above lists the payment
                                // type codes.
                                MyConnection.SendFrameNoCheck("1069" + PrinterOperatorCode + "01" + paidAmount, out answerString, MyTimeOut,
string.Format(Trl.T("Printer operator") + " {1} " + Trl.T("Cash") + " {0}", paidAmount, PrinterOperatorCode));
                            }
                        }

                        // anteprima con annullamento, closefiscalbill twice
                        int retrycounter = 0;
                        // The close runs even when the subtotal query failed. It makes up to three
                        // attempts with a 15000 timeout. For example, a first ERR followed by a
                        // status with character 19 '1' counts as closed and stops after one
                        // attempt. Three ERR replies whose status never shows '1' give up.
                        while (!completed)
                        {
                            retrycounter++;
                            completed = MyConnection.SendFrame("1087" + PrinterOperatorCode, out answerString, 15000,
    string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("close fiscal bill"), PrinterOperatorCode));

                            if (!completed && answerString != null && answerString.StartsWith("ERR"))
                            {

                                string answerString2 = string.Empty;
                                MyConnection.SendFrameNoCheck("1074" + PrinterOperatorCode, out answerString2, MyTimeOut,
string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), PrinterOperatorCode));

                                if (answerString2 != null && answerString2.StartsWith("1074") && answerString2.Length > 19)
                                {
                                    //retrycount set up
                                    if (answerString2[16] == '0')
                                    {
                                        MaxRetrycounter = 1;
                                        FlagRispostaNear = false;
                                    }

                                    Trace.Trc("Error on CloseFiscalBill, Check status : {0}", answerString2);
                                    // Status character 19 '1' is taken as proof that the receipt
                                    // is already closed, so the failed close is treated as done.
                                    if (answerString2[19] == '1')
                                    {
                                        Trace.Trc("FiscalBill Already Closed, continue!!!");
                                        completed = true;
                                        break;
                                    }
                                    else
                                    {
                                        Trace.Trc("FiscalBill Not Yet Closed, retry!!!");
                                    }
                                }

                            }

                            if (!completed && retrycounter >= 3)
                            {
                                Trace.Trc("Too many retry, exit!!!");
                                break;
                            }
                        }
                        break;
                    case '1':
                    case '4':
                        break;
                    case '2':
                        // Status '2' closes the open non-fiscal receipt.
                        CloseNonFiscalBill();
                        break;
                    case '8':
                        // Status '8' closes the invoice with a fixed "0000" argument.
                        MyConnection.SendFrame(
                            "1097" + PrinterOperatorCode + "0000", out answerString, MyTimeOut,
                            string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("close invoice"), PrinterOperatorCode));
                        break;
                }
            }

            ClearBarcodes();
            // The departmentizer may not exist yet, because InitFiscalDevice calls this before
            // creating it.
            if (DeviceVatDepartmentizer != null)
            {
                DeviceVatDepartmentizer.NewTransaction();
            }
        }

        
        /// <summary>
        /// Open non-fiscal bill.
        /// </summary>
        /// <returns></returns>
        protected virtual bool OpenNonFiscalBill()
        {
            // Voids any open document first, so the begin command starts from an idle printer.
            VoidOpenBills();

            // The result is ignored. The overridable OpenNonFiscalReceipt returns true unless a
            // subclass changes it.
            OpenNonFiscalReceipt(string.Format("{0}: printer operator {1} open not fiscal bill", Name, PrinterOperatorCode));

            bool completed = BeginNonFiscalReceipt(string.Format("{0}: printer operator {1} begin not fiscal bill", Name, PrinterOperatorCode));

            if (!completed)
                return false;
            
            return true;
            
        }

        /// <summary>
        /// Open non fiscal bill (new command case) for aggregazione
        /// </summary>
        /// <param name="comment"></param>
        /// <returns></returns>
        public virtual bool OpenNonFiscalReceipt(string comment) { return true; }


        /// <summary>
        /// Begin non fiscal bill (old command case) for aggregazione
        /// </summary>
        /// <param name="comment"></param>
        /// <returns></returns>
        public virtual bool BeginNonFiscalReceipt(string comment)
        {
            // Retries the begin command up to three times. A failed send with an ERR reply, or a
            // successful send whose reply does not start with the command code, triggers a status
            // check. Status '2' means the receipt is already open and counts as success, '3'
            // resets the printer before the next attempt, and any other value just retries. A
            // failed send with no reply retries without any status check. For example: attempt 1
            // ERR with status '3' triggers a reset, then attempt 2 returns the command code, and
            // the method returns true.
            string frame = cmdBeginNonFiscalReceipt + PrinterOperatorCode;
            string answerString = string.Empty;
            bool ret = false;
            int retrycounter = 0;
            while (!ret)
            {
                retrycounter++;
                ret = MyConnection.SendFrame(frame, out answerString, MyTimeOut, Trl.T(comment));

                if ((!ret && answerString != null && answerString.StartsWith("ERR"))
                 || 
                   (ret && answerString != null && answerString.Substring(0, 4) != cmdBeginNonFiscalReceipt))
                {
                    // Forces a failure until the status proves the receipt is open, so a reply
                    // with the wrong prefix is not mistaken for success.
                    ret = false;   // not opened unless the status says so
                    string answerString2 = string.Empty;
                    MyConnection.SendFrameNoCheck("1074" + PrinterOperatorCode, out answerString2, MyTimeOut,
string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), PrinterOperatorCode));

                    if (answerString2 != null && answerString2.StartsWith("1074") && answerString2.Length > 19)
                    {
                        //retrycount set up
                        if (answerString2[16] == '0')
                        {
                            MaxRetrycounter = 1;
                            FlagRispostaNear = false;
                        }

                        Trace.Trc("Error on OpenNonFiscalBill, Check status : {0}", answerString2);

                        if (answerString2[19] == '2')
                        {
                            Trace.Trc("NonFiscalBill Already Opened, continue!!!");
                            ret = true;
                            break;
                        }

                        else if (answerString2[19] == '3')
                        {
                            // Reset printer and retry
                            Trace.Trc("NonFiscalBill Not Yet Opened, RT OFFLINE, reset and retry!!!");
                            string answerString3 = string.Empty;
                            // The reset result is not checked; the loop simply tries again unless
                            // this was the third attempt.
                            MyConnection.SendFrameNoCheck("1088" + PrinterOperatorCode, out answerString3, MyTimeOut,
string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("reset printer"), PrinterOperatorCode));

                            if (retrycounter >= 3)
                            {
                                Trace.Trc("Too many retry, exit!!!");
                                break;
                            }

                        }
                        else
                        {
                            Trace.Trc("NonFiscalBill Not Yet Opened, retry!!!");
                        }
                    }

                }                

                // After three unsuccessful attempts the method returns false.
                if (!ret && retrycounter >= 3)
                {
                    Trace.Trc("Too many retry, exit!!!");
                    break;
                }
            }
            return ret;
        }



        /// <summary>
        /// Close non-fiscal bill.
        /// </summary>
        protected virtual void CloseNonFiscalBill()
        {
                // Delegates the close to SendCloseNonFiscalBillCommand, passing a description with
                // the device name and operator code.
                SendCloseNonFiscalBillCommand(
                    string.Format("{0}: Printer operator {1} CloseNonFiscalBill", Name, PrinterOperatorCode));

        }
        #endregion
    }

}
