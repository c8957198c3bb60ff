/*
 * Defines the abstract link to the fiscal printer. Subclasses supply the raw exchange in
 * SendFrameNoCheck and the open state, and SendFrame wraps that exchange with error checking and
 * retries. Each answer goes to CheckErrorsInAnswer, which turns an answer starting with "ERR" into
 * a numeric code for ManagePrinterPDUError. That method shows a message, decides whether the
 * command may be repeated and, for paper errors, drives a near-end paper counter kept in static
 * fields of FiscalDevice. The paper-status polling and the reset after a failed close go through
 * FiscalDevice.MyInstance.MyConnection rather than through this object.
 */
namespace FiscalPrinterEpsonFP90III
{
    using System;
    using TCPOS.FrontEnd.Devices;
    using TCPOS.FrontEnd.Devices.FiscalPrinters;
    using TCPOS.Debug;
    using TCPOS.Translation;

    public abstract class BaseDeviceConnection : IDisposable
    {
        /// <summary>
        /// Used to show warnings and errors to the user. It is set once by the constructor.
        /// </summary>
        protected DevManager Owner;
        protected string Name;
        public abstract bool IsOpen { get; }
        /// <summary>
        /// Sends one command and returns the raw answer without interpreting it. SendFrame and
        /// ManagePrinterPDUError rely on answ being null when no answer arrived.
        /// </summary>
        public abstract void SendFrameNoCheck(string command, out string answ, int timeout, string comment);

        public BaseDeviceConnection(DevManager owner, string name)
        {
            Owner = owner;
            Name = name;
        }

        /// <summary>
        /// Open and Close do nothing here. Dispose calls Close, so a subclass that overrides Close
        /// gets it run on dispose.
        /// </summary>
        public virtual void Open()
        {
        }

        public virtual void Close()
        {
        }

        /// <summary>
        /// Numeric error codes that follow "ERR" in a printer answer. Values absent from the list
        /// (4 to 6, 32, 33) still cast to this type and fall to the default branch of
        /// ManagePrinterPDUError.
        /// </summary>
        public enum PDUErrors {
            [Trl_T("Errore sconosciuto")]
            NotAvailable =0,
            [Trl_T("Carta giornale esaurita")]
            LowPaperJournal = 1,
            [Trl_T("Carta scontrino esaurita")]
            LowPaperTickets = 2,            
            [Trl_T("Stampante off-line")]
            Offline = 3,            
            [Trl_T("Slip guasta")]
            SlipKo  = 7,
            [Trl_T("Tasto errato")]
            WrongKey = 8,
            [Trl_T("La data inviata è antecedente rispetto al valore atteso.\nNon può essere settata una data inferiore all’ultima chiusura.")]
            TooEarlyDate = 9,
            [Trl_T("Data errata")]
            WrongDate = 10,
            [Trl_T("Sequenza errata")]
            WrongSequence = 11,
            [Trl_T("Dati inesistenti")]
            NoData = 12,
            [Trl_T("Valore errato")]
            WrongValue = 13,
            [Trl_T("Progr. matricola")]
            ProgramRegistrationNumber = 14,
            [Trl_T("Già esistente")]
            AlreadyExisting = 15,
            [Trl_T("Non previsto")]
            Unexpected = 16,
            [Trl_T("Impossibile ora")]
            NotAllowedNow = 17,
            [Trl_T("Non possibile")]
            NotAllowed = 18,
            [Trl_T("Scritta invalida")]
            InvalidDescription = 19,
            [Trl_T("Supera valore")]
            TooManyDigits = 20,
            [Trl_T("Supera limite")]
            OutOfRange = 21,
            [Trl_T("Non programmato")]
            NotProgrammed = 22,
            [Trl_T("Chiudi scontrino")]
            CloseTicket = 23,
            [Trl_T("Chiudi pagamento")]
            ClosePayment = 24,
            [Trl_T("Manca operatore")]
            MissingOperator = 25,
            [Trl_T("Cassa inferiore")]
            LowerBalance = 26,
            [Trl_T("Oltre programmaz.")]
            OverProgrammedLimit = 27,
            [Trl_T("PC non connesso")]
            PCNotConnected = 28,
            [Trl_T("Manca modulo")]
            MissingModule = 29,
            [Trl_T("Checksum errato")]
            WrongChecksum = 30,
            [Trl_T("Dati inesistenti PC")]
            NotExistingDataPC = 31,
            [Trl_T("Stampante non abilitata alla stampa delle fatture")]
            ActivationError = 34, 
        }

        /// <summary>
        /// Shows the message for a printer error code and returns whether the command counts as
        /// successful. Only the two paper codes leave the result true. mayRetryCommand becomes true
        /// only for Offline, which is the one case where SendFrame loops and sends the command
        /// again.
        /// </summary>
        protected bool ManagePrinterPDUError(int error, out bool mayRetryCommand)
        {
            bool ret = true;
            mayRetryCommand = false;
            try
            {
                PDUErrors PDUError = (PDUErrors)error;
                switch (PDUError)
                {
                    case PDUErrors.LowPaperJournal:
                    case PDUErrors.LowPaperTickets:
{

						// Once the user has chosen to go on without changing paper,
						// FlagRispostaNear stays true and later paper errors pass silently until a
						// status check clears it.
						if (!FiscalDevice.FlagRispostaNear) {
							Trace.Trc ("NearEndReceipts " + FiscalDevice.NearEndReceipts + " - MaxRetrycounter " +  FiscalDevice.MaxRetrycounter);
							// The remaining count is NearEndReceipts minus MaxRetrycounter. For
							// example, with NearEndReceipts 5 and the counter at 1, it shows 4
							// docs.
							string msg = string.Format ("Paper is going to finish. Please change paper as soon as possible ({0} docs)", FiscalDevice.NearEndReceipts - FiscalDevice.MaxRetrycounter);
							Owner.MsgWarning (Trl.T (msg));
							// Each paper error raises the counter by one until it equals
							// NearEndReceipts. In the example, after four warnings the counter is
							// 5 and the next error enters the blocking check below.
							if (FiscalDevice.MaxRetrycounter < FiscalDevice.NearEndReceipts) {
								FiscalDevice.MaxRetrycounter++;
							} else {
								bool continua = false;
								int retryNum = 5;
								int retryTime = 400;
								int retry = 0;
								FiscalDevice.MyInstance.BL.MsgInfo ("Cambiare la carta!!", int.MaxValue);
								// Polls the status until one usable answer arrives, no answer
								// comes, or the retries run out.
								while (!continua) {
									string answChk = null;
									FiscalDevice.MyInstance.MyConnection.SendFrameNoCheck ("1074" + FiscalDevice.MyInstance.PrinterOperatorCode, out answChk, FiscalDevice.MyTimeOut, string.Format (Trl.T ("Printer operator") + " {0} " + Trl.T ("ask printer status"), FiscalDevice.MyInstance.PrinterOperatorCode));
									// A usable status answer echoes "1074" and is longer than 19
									// characters, so index 16 can be read safely.
									if (answChk != null && answChk.StartsWith ("1074") && answChk.Length > 19) {
										// A '0' at index 16 is taken as paper replaced, so the
										// counter returns to 1 and warnings start over.
										if (answChk [16] == '0') {
											FiscalDevice.MaxRetrycounter = 1;
											FiscalDevice.FlagRispostaNear = false;
											continua = true;
										} else {
											// Either choice ends the loop. Answering yes only
											// suppresses further paper warnings.
											if (FiscalDevice.MyInstance.BL.MsgQuestion ("Carta non sostituita vuoi cmq continuare?", int.MaxValue)) {
												FiscalDevice.FlagRispostaNear = true;
											}
											continua = true;
										}
									} else if (answChk == null) {
										break; // no answer: the connection has already said so
									} else if (retry++ >= retryNum) {
										Owner.MsgError (Trl.T ("Il registratore fiscale non risponde"));
										break;
									} else {
										System.Threading.Thread.Sleep (retryTime);
									}
								}
							}
						}
}
                        break;
                    case PDUErrors.Offline:
                        Owner.MsgError(Trl.T("Stampante offline.\nControllare che il coperchio sia chiuso e che la carta non sia esaurita"));
                        // This is the only case that asks SendFrame to resend the same command.
                        mayRetryCommand = true;
                        ret = false;
                        break;
                    case PDUErrors.ActivationError:
                        Owner.MsgWarning(Trl.T("La stampante non è abilitata alla stampa delle Fatture"), 300);
                        ret = false;
                        break;
                    case PDUErrors.WrongSequence:
                        ret = false;
                        Owner.MsgError(Trl.T("Errore stampante #{0}\n{1}.", error, Trl.TrlEnum(PDUError)));
                        // WrongSequence aborts the whole operation instead of returning false. The
                        // catch below rethrows it so the general handler does not swallow it.
                        throw new UnrecoverableFiscalException();
                    default:
                        ret = false;
                        Owner.MsgError(Trl.T("Errore stampante #{0}\n{1}", error, Trl.TrlEnum(PDUError)));
                        break;
                }
            }
            catch (UnrecoverableFiscalException)
            {
                throw;
            }
            catch (Exception exc)
            {
                // Any other exception raised while handling the code (for example from a message
                // box) is logged, and the command is treated as failed.
                ret = false;
                Owner.MsgError(Trl.T("Errore stampante #{0}", error));
                Trace.LogException(exc);
            }

            return ret;
        }

        /// <summary>
        /// A null answer counts as failure with no retry. An answer not starting with "ERR" counts
        /// as success.
        /// </summary>
        public bool CheckErrorsInAnswer(string answ, out bool mayRetryCommand)
        {
            bool success = answ != null;
            mayRetryCommand = false;
            if (success && answ.StartsWith("ERR"))
            {
                // The text from index 5 onward is parsed as the error code.
                success = ManagePrinterPDUError(int.Parse(answ.Substring(5)), out mayRetryCommand);
            }

            return success;
        }


        /// <summary>
        /// Sends a command and repeats it while the error handler allows a retry. In practice that
        /// means only the Offline error. Returns true when the command is judged to have succeeded.
        /// </summary>
        public bool SendFrame(string command, out string answ, int timeout, string comment)
        {
            bool done = false;
            bool retry = true;
            answ = "";
            // With no retry requested, a single pass leaves the loop whatever the result.
            while (!done && retry)
            {
                SendFrameNoCheck(command, out answ, timeout, comment);
                // Answers to these four prefixes are not passed to the error handler. They get a
                // single attempt and a simpler success test below.
                if (!(command.StartsWith("1138") || command.StartsWith("9011") || command.StartsWith("4020") || command.StartsWith("4038"))) {
                    done = CheckErrorsInAnswer(answ, out retry);
                    // After a failed open or close of a fiscal or non-fiscal document, the loop is
                    // left at once with no retry, even after Offline, so the caller can check the
                    // printer status first.
                    if (!done && (command.StartsWith("1063") || command.StartsWith("1085")  || command.StartsWith("1065") || command.StartsWith("1087"))) {
                        if (command.StartsWith("1063")) {
                            Trace.Trc("-- Failed OpenNonFiscal, check status before continue--");
                        } else if (command.StartsWith("1085")) {
                            Trace.Trc("-- Failed OpenFiscal, check status before continue --");
                        } else if (command.StartsWith("1065")) {
                            Trace.Trc("-- Failed CloseNonFiscal, check status before continue --");
							// If the fiscal document was already closed, a failed non-fiscal close
							// is answered with a reset command and the call is reported as done.
							if (FiscalDevice.flagDocFiscalOK) {
								Trace.Trc ("FiscalBill Closed, try reset printer and exit!!!");
								string answpas;
								FiscalDevice.MyInstance.MyConnection.SendFrameNoCheck ("1088" + FiscalDevice.MyInstance.PrinterOperatorCode, out answpas, FiscalDevice.MyTimeOut, "Printer operator " + FiscalDevice.MyInstance.PrinterOperatorCode + " reset printer");
								done = true;
							}
                        } else if (command.StartsWith("1087")) {
                            Trace.Trc("-- Failed CloseFiscal, check status before continue --");
                        }
                        break;
                    }
                }
                else
                {
                    // do not chatch errors on this command ( 1138 used as close to exit from Alignement)
                    retry = false;
                    // Success here needs an answer that neither starts with "ERR" nor ends with
                    // "16"; otherwise done stays false.
                    if (answ != null && !answ.StartsWith("ERR") && !answ.EndsWith("16"))
                    {
                        done = answ != null;
                    }
                }
            }
            return done;
        }
        /// <summary>
        /// Disposing closes the connection through the overridable Close.
        /// </summary>
        public virtual void Dispose()
        {
            Close();
        }
    }
}
