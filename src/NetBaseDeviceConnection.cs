/*
 * Sends commands to a networked fiscal printer as XML wrapped in a SOAP envelope and posted over
 * HTTP, then turns its XML replies back into results. SendFrameNoCheck wraps a raw frame (a
 * four-character command code plus data) in a directIO element. SOAPSendCommand takes a whole
 * print-command document and retries it as CheckErrorsInAnswer decides. Both reach the printer
 * through SOAPSendCommandNoCheck and CreateWebRequest. CheckErrorsInAnswer reads the reply's
 * success flag, error code and five-character printer status, shows messages through Owner and
 * reports whether a retry makes sense. The printer address sits in a static field set by the
 * constructor and read by every request.
 */
using System;
using System.Linq;
using TCPOS.FrontEnd.Devices;
using TCPOS.Debug;
using System.Net;
using System.Xml;
using System.IO;
using TCPOS.Translation;

namespace FiscalPrinterEpsonFP90III
{
    /// <summary>
    /// Overrides IsOpen and SendFrameNoCheck from BaseDeviceConnection so that frames travel as
    /// HTTP posts instead of over a local link.
    /// </summary>
    public class NetBaseDeviceConnection : BaseDeviceConnection
    {
        /// <summary>
        /// Names for the printer's textual error codes; the string constants below hold the same
        /// codes as text.
        /// </summary>
        public enum FPMateErrors { NotAvailable, NoData, NoRam, NoAnswer, ConfigurationFileError, ParserError, LANError, LANTimeout, EPTRRecEmpty };

        /// <summary>
        /// Compared in CheckErrorsInAnswer with the reply's code attribute after upper-casing, so
        /// the printer's letter case does not matter.
        /// </summary>
        public const string ErrFPMateNoData = "NO_DATA";
        public const string ErrFPMateNoRAM = "NO_RAM";
        public const string ErrFPMateNoAnswer = "FP_NO_ANSWER";
        public const string ErrFPMateConfigurationFile = "CONFIGURATION_FILE_ERROR";
        public const string ErrFPMateParser = "PARSER_ERROR";
        public const string ErrFPMateLAN = "LAN_ERROR";
        public const string ErrFPMateLANTimeout = "LAN_TIMEOUT";
        public const string ErrFPMateEPTRRecEmpty = "EPTR_REC_EMPTY";



        /// <summary>
        /// Each value equals the digit the printer sends as the first character of printerStatus,
        /// so ParsePrinterStatus turns '3' into PrinterOffline; 1 and 4 have no member.
        /// </summary>
        protected enum StatusPrinter
        {
            [Trl_T("Stampante OK ")]Ok = 0,
            [Trl_T("Carta scontrino o modulo SLIP in esaurimento")]PaperLow = 2,
            [Trl_T("Stampante offline (fine carta o coperchio aperto)")]PrinterOffline = 3,
            [Trl_T("Coperchio aperto")]OpenLid = 5,
            [Trl_T("Manca modulo")]MissingModule = 6,
            [Trl_T("Timeout d’inserimento modulo ")]TimeoutModuleInsert = 7,
            [Trl_T("Timeout di rimozione modulo")]TimeoutModuleRemoval = 8,
            [Trl_T("Rimuovere modulo")]ModuleRemove = 9
        };

        /// <summary>
        /// Parsed from the second status character; the values 0 to 5 follow declaration order, so
        /// reordering members changes how replies are read.
        /// </summary>
        protected enum StatusDGFE
        {
            [Trl_T("DGFE OK")]Ok,
            [Trl_T("Prossimo ad esaurimento")]LowSpace,
            [Trl_T("Da formattare")]ToFormat,
            [Trl_T("Precedente")]Previous,
            [Trl_T("Di altro misuratore")]Other,
            [Trl_T("Esaurito")]Spent
        };

        /// <summary>
        /// Parsed from the fourth status character by implicit value, so member order is the
        /// numbering: '0' gives OpenFiscalDocument and '1' gives ClosedDocument.
        /// </summary>
        protected enum StatusDocument
        {
            
            [Trl_T("Scontrino fiscale, nota di credito o fattura diretta aperto ")]OpenFiscalDocument,
            [Trl_T("Fiscale / non-fiscale chiuso ")]ClosedDocument,
            [Trl_T("Scontrino non-fiscale aperto")]OpenNonFiscalDocument,
            [Trl_T("Pagamento in corso")]PayingOpenFiscalDocument,
            [Trl_T("Errore ultimo comando ESC/POS")]ErrorLastCommand,
            [Trl_T("Scontrino fiscale, nota di credito o fattura diretta in negativo")]NegativeFiscalDocument,
            [Trl_T("Errore ultimo comando ESC/POS")]OpenNonFiscalDocumentErrorLastCommand,
            [Trl_T("Attesa chiusura scontrino fiscale, nota di credito o fattura diretta modalità JavaPOS-UPOS")]WaitingForCloseFiscalDocument,
            [Trl_T("Documento fiscale(fattura libera o diretta) aperto")]OpenFiscalInvoice,
            [Trl_T("Nota di Credito aperta da PC")]OpenCreditNote,
            [Trl_T("Titolo aperto")]OpenTitle,
            [Trl_T("Titolo chiuso")]ClosedTitle,


        };

        /// <summary>
        /// Third status character: '0' is Open and '1' is Closed.
        /// </summary>
        protected enum StatusDrawer
        {
            [Trl_T("Aperto")]Open,[Trl_T("Chiuso")]Closed
        };

        /// <summary>
        /// Parsed from the fifth status character, again by declaration order.
        /// </summary>
        protected enum StatusOperative      //0: Stato Registrazione,1: Stato X,2: Stato Z,3: Stato S,4: Biglietteria,5: Nota di Credito aperta da tastiera
        { 
            [Trl_T("Stato Registrazione")]Registration,
            [Trl_T("Stato X")]X,
            [Trl_T("Stato Z")]Z,
            [Trl_T("Stato S")]S,
            [Trl_T("Biglietteria")]Tickets,
            [Trl_T("Nota di Credito aperta da tastiera")]OpenCreditNote
        };

        /// <summary>
        /// Created empty by the constructor and reachable from the rest of the assembly.
        /// </summary>
        internal XmlDocument ePOSPrintDocument;
        /// <summary>
        /// Static, so all instances share one address.
        /// </summary>
        private static string IPAddr;


        public NetBaseDeviceConnection(DevManager owner, string name, string IPAddress)
            : base(owner, name)
        {

            // Overwrites the shared static address, so the most recently constructed connection
            // decides where every instance sends.
            IPAddr = IPAddress;
            ePOSPrintDocument = new XmlDocument();
        }

        public override bool IsOpen
        {
            get
            {
                // Only checks that an address was given and makes no network contact, so a printer
                // that is switched off still reports open.
                return !string.IsNullOrEmpty(IPAddr);
            }
        }

        public override void SendFrameNoCheck(string frame, out string answ, int timeout, string comment)
        {
            // Null tells callers that no reply arrived; it stays null when the frame is shorter
            // than four characters or the HTTP exchange fails.
            answ = null;

            if (frame.Length >= 4)
            {

                // For example, "1074" followed by operator code "01" splits into code "1074" and
                // data "01".
                string code = frame.Substring(0, 4);
                string data = frame.Substring(4);

                if (!string.IsNullOrEmpty(data))
                {
                    // Escapes the five XML special characters so the text can sit inside a
                    // double-quoted attribute; & is replaced first, or the entities added later
                    // would be escaped a second time.
                    data = data.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("'", "&apos;").Replace("<", "&lt;").Replace(">", "&gt;");
                }

                // The comment travels as an attribute, and SOAPSendCommandNoCheck searches the
                // command text for it when it decides whether to log a failure.
                string ePOSPrintXMLCommand = string.Format(
                    "<printerCommand><directIO command=\"{0}\" data=\"{1}\" comment=\"{2}\"/></printerCommand>", code, data,
                    string.IsNullOrEmpty(comment) ? "" : comment.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("'", "&apos;").Replace("<", "&lt;").Replace(">", "&gt;"));


                if (SOAPSendCommandNoCheck(ePOSPrintXMLCommand, out answ, timeout))
                {

                    if (!string.IsNullOrEmpty(answ))
                    {

                        try
                        {
                            XmlDocument XMLResponse = new XmlDocument();
                            XMLResponse.LoadXml(answ);
                            // Looks up the response element under the SOAP Body by its prefixed
                            // name, so the reply must use the soapenv prefix; otherwise the node
                            // is null and the next line throws into the catch.
                            XmlNode XMLResponseNode = XMLResponse.DocumentElement.SelectSingleNode("*[name() = 'soapenv:Body']/response");

                            // On success the result is responseCommand followed by responseData; a
                            // missing node adds an empty string.
                            if (Convert.ToBoolean(XMLResponseNode.SelectSingleNode("@success").InnerText))
                            {
                                XmlNode XMLAnswCommandNode = XMLResponseNode.SelectSingleNode("addInfo/responseCommand");
                                XmlNode XMLAnswDataNode = XMLResponseNode.SelectSingleNode("addInfo/responseData");
                                answ = string.Format("{0}{1}", XMLAnswCommandNode != null ? XMLAnswCommandNode.InnerText : "",
                                    XMLAnswDataNode != null ? XMLAnswDataNode.InnerText : "");

                            }
                            else
                            {
                                // On failure callers get "ERROR" plus the status attribute, for
                                // example "ERROR3", which does not start with a command code; the
                                // code attribute goes only to the log.
                                answ = string.Format("ERROR{0}", XMLResponseNode.SelectSingleNode("@status").InnerText);
                                FiscalDevice.MyInstance.Utils.Log("{0}->Error: {1}", Name, XMLResponseNode.SelectSingleNode("@code").InnerText);
                            }

                        }
                        catch (Exception ex)
                        {

                            // Any parsing problem ends here, and answ keeps the raw SOAP text that
                            // SOAPSendCommandNoCheck returned.
                            FiscalDevice.MyInstance.Utils.LogException(ex, Name + "->Exception");
                        }

                    }

                }
                else
                {

                    FiscalDevice.MyInstance.Utils.Log("{0}->No answer (ACK/NAK)", Name);
                    // For these four comments the missing reply is only logged; every other frame
                    // also shows an error message to the user.
                    if (comment != "RT FirmwareUpdate ask printer status" &&
                        comment != "TCPOS checking lock status of shared net printer for fiscal reset" &&
                        comment != "TCPOS unlocking of shared net printer" && comment != "FP-90III: SetDateTime")
                    {
                        Owner.MsgError(Trl.T("Il registratore fiscale non risponde"));
                    }
                }

            }
            else
            {
                // Frames shorter than four characters have no command code, so nothing is sent and
                // answ stays null.
                FiscalDevice.MyInstance.Utils.Log("Invalid frame: {0}", frame);
            }

        }


        /// <summary>
        /// Reads printerStatus as five single digits. For example, "20110" gives PaperLow, DGFE Ok,
        /// drawer Closed, ClosedDocument and Registration. Returns true only when all five parse.
        /// </summary>
        protected bool ParsePrinterStatus(XmlNode XMLPrinterStatusNode, out StatusPrinter statusPrinter, out StatusDGFE statusDGFE, out StatusDrawer statusDrawer, out StatusDocument statusDocument, out StatusOperative statusOperative)
        {

            bool checkDeviceOK = false;
            // Defaults are assigned first because out parameters must be set on every path,
            // including a null node.
            statusPrinter = StatusPrinter.Ok;
            statusDGFE = StatusDGFE.Ok;
            statusDrawer = StatusDrawer.Closed;
            statusDocument = StatusDocument.ClosedDocument;
            statusOperative = StatusOperative.Registration;

            if (XMLPrinterStatusNode != null && !string.IsNullOrEmpty(XMLPrinterStatusNode.InnerText))
            {

                try
                {
                    // Each field is one character at a fixed position. The &= chain keeps the
                    // result true only if all five parse, yet every TryParse still runs, so all
                    // outputs are filled.
                    checkDeviceOK = Enum.TryParse<StatusPrinter>(XMLPrinterStatusNode.InnerText.Substring(0, 1), out statusPrinter);
                    checkDeviceOK &= Enum.TryParse<StatusDGFE>(XMLPrinterStatusNode.InnerText.Substring(1, 1), out statusDGFE);
                    checkDeviceOK &= Enum.TryParse<StatusDrawer>(XMLPrinterStatusNode.InnerText.Substring(2, 1), out statusDrawer);
                    checkDeviceOK &= Enum.TryParse<StatusDocument>(XMLPrinterStatusNode.InnerText.Substring(3, 1), out statusDocument);
                    checkDeviceOK &= Enum.TryParse<StatusOperative>(XMLPrinterStatusNode.InnerText.Substring(4, 1), out statusOperative);

                }
                catch (Exception ex)
                {
                    // Text shorter than five characters makes Substring throw; the exception is
                    // caught here, so the caller just sees false.
                    checkDeviceOK = false;
                    Trace.LogException(ex);
                }

            }

            return checkDeviceOK;
        }

        protected bool CheckErrorsInAnswer(XmlDocument XMLResponse, out bool mayRetryCommand)
        {
            bool bCkRet = false;
            mayRetryCommand = false;



            if (XMLResponse != null && XMLResponse.DocumentElement != null)
            {

                XmlNode XMLResponseNode = XMLResponse.DocumentElement.SelectSingleNode("*[name() = 'soapenv:Body']/response");
                XmlNode XMLSuccessAttribute = XMLResponseNode?.SelectSingleNode("@success");
                // A missing success attribute counts as failure.
                bCkRet = XMLSuccessAttribute != null ? Convert.ToBoolean(XMLSuccessAttribute.InnerText) : false;

                StatusPrinter statusPrinter;
                StatusDGFE statusDGFE;
                StatusDrawer statusDrawer;
                StatusDocument statusDocument;
                StatusOperative statusOperative;


                //Parser for status printer is always present even in case of error!!!!
                bool okStatusParser = ParsePrinterStatus(XMLResponseNode.SelectSingleNode("addInfo/printerStatus"), out statusPrinter, out statusDGFE, out statusDrawer, out statusDocument, out statusOperative);
                // The status is parsed before this branch because the error path also needs
                // statusDocument. On success only PaperLow and PrinterOffline lead to any action,
                // and bCkRet stays true.
                if (bCkRet)
                {
                    if (okStatusParser)
                    {
                        switch (statusPrinter)
                        {

                            case StatusPrinter.PaperLow:

                                // Once FiscalDevice.FlagRispostaNear is true, all paper-low
                                // handling is skipped for later replies.
                                if (FiscalDevice.FlagRispostaNear == false)
                                {

                                    Trace.Trc("NearEndReceipts {0} - MaxRetrycounter {1}", FiscalDevice.NearEndReceipts, FiscalDevice.MaxRetrycounter);
                                    // Countdown shown to the user: with NearEndReceipts 10 and
                                    // MaxRetrycounter 3, the warning says 7 docs and the counter
                                    // then becomes 4.
                                    string Missatge = string.Format("Paper is going to finish. Please change paper as soon as possible ({0} docs)", (FiscalDevice.NearEndReceipts - FiscalDevice.MaxRetrycounter));
                                    Owner.MsgWarning(Trl.T(Missatge));
                                    // Each paper-low reply uses one step of the countdown. When
                                    // MaxRetrycounter reaches NearEndReceipts, the code blocks
                                    // here and polls the printer status until it can continue.
                                    if (FiscalDevice.MaxRetrycounter < FiscalDevice.NearEndReceipts)
                                    {
                                        FiscalDevice.MaxRetrycounter++;
                                    }
                                    else
                                    {
                                        bool continua;
                                        continua = false;
                                        int retryNum = 5;
                                        int retryTime = 400;
                                        int retry = 0;

                                        FiscalDevice.MyInstance.BL.MsgInfo("Cambiare la carta!!", int.MaxValue);
                                        do
                                        {

                                            string ReceiveEpson;
                                            // The status request goes through
                                            // FiscalDevice.MyInstance.MyConnection, using the
                                            // operator code in both the frame and its comment.
                                            FiscalDevice.MyInstance.MyConnection.SendFrameNoCheck("1074" + FiscalDevice.MyInstance.PrinterOperatorCode, out ReceiveEpson, FiscalDevice.MyTimeOut, string.Format(Trl.T("Printer operator") + " {0} " + Trl.T("ask printer status"), FiscalDevice.MyInstance.PrinterOperatorCode));

                                            // Accepts only a reply that echoes the code and is
                                            // longer than 19 characters, so index 16 exists; a '0'
                                            // there resets the countdown to 1 and clears the flag.
                                            if (null != ReceiveEpson && ReceiveEpson.StartsWith("1074") && ReceiveEpson.Length > 19)
                                            {
                                                if (ReceiveEpson[16] == '0')
                                                {
                                                    FiscalDevice.MaxRetrycounter = 1;
                                                    FiscalDevice.FlagRispostaNear = false;
                                                    continua = true;
                                                }
                                                else
                                                {
                                                    ////This allows to print the documents without paper.
                                                    if (FiscalDevice.MyInstance.BL.MsgQuestion("Carta non sostituita vuoi cmq continuare?", int.MaxValue))
                                                    {
                                                        // If the user agrees, the flag is set, which turns
                                                        // off paper-low handling for later replies; either
                                                        // answer ends the loop.
                                                        FiscalDevice.FlagRispostaNear = true;
                                                    }
                                                    continua = true;
                                                }
                                            }
                                            else if (null == ReceiveEpson)
                                            {
                                                break; // no answer: SendFrameNoCheck has already said so
                                            }
                                            else if (retry++ >= retryNum)
                                            {
                                                // A reply that is neither null nor valid is retried:
                                                // retry runs 0 to 4 with a 400 ms pause each time,
                                                // and the sixth bad reply ends the loop with an
                                                // error.
                                                Owner.MsgError(Trl.T("Il registratore fiscale non risponde"));
                                                break;
                                            }
                                            else
                                            {
                                                System.Threading.Thread.Sleep(retryTime);
                                            }

                                        } while (!continua);

                                    }
                                }
                                break;
                            case StatusPrinter.PrinterOffline:
                                Owner.MsgError(Trl.T("Stampante offline.\nControllare che il coperchio sia chiuso e che la carta non sia esaurita"));
                                mayRetryCommand = true;
                                break;
                        }
                    }
                }
                else
                {
                    // Failure path: the code attribute carries a textual error, upper-cased so
                    // that it matches the constants in any letter case.
                    XmlNode XMLEpsonErrorTextAttribute = XMLResponseNode.SelectSingleNode("@code");
                    if (XMLEpsonErrorTextAttribute != null)
                    {
                        string enumValue = XMLEpsonErrorTextAttribute.InnerText.ToUpper();

                        switch (enumValue)
                        {

                            case ErrFPMateNoData:
                                // A true result from MsgQuestion stops retries; false asks for the
                                // command to be sent again.
                                mayRetryCommand = !Owner.MsgQuestion(Trl.T("ATTENZIONE: problemi di comunicazione con la stampante. Verificare che lo scontrino sia stato stampato correttamente. confermi?"));
                                break;
                            case ErrFPMateConfigurationFile:
                                Owner.MsgError(Trl.T("Errore stampante #{0}", XMLEpsonErrorTextAttribute.InnerText.ToUpper()));
                                break;
                            case ErrFPMateNoRAM:
                            case ErrFPMateNoAnswer:
                                // These errors are retried only when the status parsed and shows
                                // one of six open-document states; otherwise mayRetryCommand stays
                                // false.
                                if (okStatusParser && (statusDocument == StatusDocument.OpenCreditNote || statusDocument == StatusDocument.OpenFiscalDocument || statusDocument == StatusDocument.OpenFiscalInvoice ||
                                                        statusDocument == StatusDocument.OpenNonFiscalDocument || statusDocument == StatusDocument.OpenNonFiscalDocumentErrorLastCommand ||
                                                        statusDocument == StatusDocument.PayingOpenFiscalDocument))
                                {
                                    mayRetryCommand = true;
                                }

                                break;
                            case ErrFPMateParser:
                                Owner.MsgError(Trl.T("Errore di sintassi nel comando XML di stampa"));
                                break;
                            case ErrFPMateLAN:
                            case ErrFPMateLANTimeout:
                                Owner.MsgError(Trl.T("Errore di comunicazione sulla rete"));
                                mayRetryCommand = true;
                                break;
                            case ErrFPMateEPTRRecEmpty:
                                Owner.MsgError(Trl.T("Stampante offline.\nControllare che il coperchio sia chiuso e che la carta non sia esaurita"));
                                mayRetryCommand = true;
                                break;
                            default:
                                int errorCode;
                                // Unknown codes fall back to the numeric status attribute. A
                                // non-zero number goes to ManagePrinterPDUError, whose return
                                // value replaces bCkRet and which also sets mayRetryCommand; zero
                                // or non-numeric text leaves the result false.
                                XmlNode XMLEpsonErrorCodeAttribute = XMLResponseNode.SelectSingleNode("@status");
                                if (XMLEpsonErrorCodeAttribute != null && int.TryParse(XMLEpsonErrorCodeAttribute.InnerText, out errorCode) && errorCode != 0)
                                {
                                    bCkRet = ManagePrinterPDUError(errorCode, out mayRetryCommand);
                                }

                                break;
                        }
                    }
                }

            }

            return bCkRet;
        }


        /// <summary>
        /// Sends a full print-command document and loops until the reply passes CheckErrorsInAnswer
        /// or a retry is ruled out. Lost replies to receipts are checked against the printer's bill
        /// number before any resend.
        /// </summary>
        public bool SOAPSendCommand(string ePOSPrintXMLCommand, out XmlDocument XMLAnswer, int timeout)
        {
            // bCkRet starts true for an empty command, so the loop is skipped and the method
            // returns true with an empty XMLAnswer.
            bool bCkRet = string.IsNullOrEmpty(ePOSPrintXMLCommand);
            bool mayRetryCommand = true;
            int NumBilLap = 0;
            bool EsRicev = false;
            int retryNum = 5;
            int retryTime = 400;
            int retry = 0;

            XMLAnswer = new XmlDocument();

            if (bCkRet == false)
            {
                XmlDocument xmlPrintCommand = new XmlDocument();

                // LoadXml is not guarded here, so a malformed command throws to the caller before
                // anything is sent.
                xmlPrintCommand.LoadXml(ePOSPrintXMLCommand);
                // Only a document whose root element is printerFiscalReceipt counts as a receipt;
                // its last bill number is read first so that a lost reply can later be checked
                // against the printer.
                if (xmlPrintCommand.DocumentElement.SelectSingleNode("/printerFiscalReceipt") != null)
                {
                    //I have to print a receipt

                    NumBilLap = GetLastFiscalBillNumber(timeout);

                    FiscalDevice.MyInstance.Utils.Trc("LastFiscalBillNum = {0}", NumBilLap);
                    EsRicev = true;
                }
            }


            // mayRetryCommand starts true, so the first pass always runs; after that,
            // CheckErrorsInAnswer decides whether another pass follows.
            while (bCkRet == false && mayRetryCommand == true)
            {
                string answ;

                bCkRet = SOAPSendCommandNoCheck(ePOSPrintXMLCommand, out answ, timeout);

                if (bCkRet && !string.IsNullOrEmpty(answ))
                {
                    XMLAnswer.LoadXml(answ);
                    bCkRet = CheckErrorsInAnswer(XMLAnswer, out mayRetryCommand);
                }
                else
                {
                    // For a receipt with no usable reply, the bill number is read again. For
                    // example, 125 before and 126 now means the receipt printed, so the method
                    // returns true and skips a resend that would print it twice.
                    if (EsRicev == true)
                    {
                        int NumBilLapPost = GetLastFiscalBillNumber(timeout);
                        FiscalDevice.MyInstance.Utils.Trc("printing error, check if the receipt has been printed");
                        FiscalDevice.MyInstance.Utils.Trc("LastFiscalBillNum = {0}", NumBilLapPost);
                        if (NumBilLapPost > NumBilLap)
                        {
                            FiscalDevice.MyInstance.Utils.Trc("the receipt has been printed");
                            return true;
                        }
                        FiscalDevice.MyInstance.Utils.Trc("the receipt was not printed, try again.....");
                        // One resend with a 20-second timeout; if that also brings no reply, the
                        // result is just whether the bill number rose.
                        bCkRet = SOAPSendCommandNoCheck(ePOSPrintXMLCommand, out answ, 20000);
                        if (bCkRet && !string.IsNullOrEmpty(answ))
                        {
                            XMLAnswer.LoadXml(answ);
                            bCkRet = CheckErrorsInAnswer(XMLAnswer, out mayRetryCommand);
                        }
                        else
                        {
                            FiscalDevice.MyInstance.Utils.Trc("printing error again");
                            NumBilLapPost = GetLastFiscalBillNumber(timeout);
                            FiscalDevice.MyInstance.Utils.Trc("LastFiscalBillNum = {0}", NumBilLapPost);
                            return NumBilLapPost > NumBilLap;
                        }
                    }
                    else if (retry++ >= retryNum)
                    {
                        // Other commands get five 400 ms pauses; the sixth failed send shows the
                        // error and leaves the loop with false.
                        this.Owner.MsgError(Trl.T("Il registratore fiscale non risponde"));
                        break;
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(retryTime);
                    }
                }


            }

            return bCkRet;

        }


        /// <summary>
        /// Asks the printer for its last fiscal bill number by frame and returns 0 when no matching
        /// reply comes back.
        /// </summary>
        private int GetLastFiscalBillNumber(int timeout)
        {
            string answ = string.Empty;
            int retryNum = 5;
            int retry = 0;

            // Loops only while no answer has arrived; a non-empty reply that does not match also
            // ends the loop and yields 0.
            while (string.IsNullOrEmpty(answ))
            {
                SendFrameNoCheck("1070" + FiscalDevice.MyInstance.PrinterOperatorCode, out answ, timeout, string.Format("Printer operator {0} Get last bill number", FiscalDevice.MyInstance.PrinterOperatorCode));
                if (null != answ && answ.Length >= 10 && answ.Substring(0, 4) == "1070")
                {
                    // For example, "1070010126" gives characters 6 to 9, "0126", which parses to
                    // 126.
                    return int.Parse(answ.Substring(6, 4));
                }
                // When every reply is null, up to six frames are sent; 0 then stands for no
                // number, and SOAPSendCommand compares against it.
                if (retry++ >= retryNum)
                {
                    break; // SendFrameNoCheck has already said that the printer does not answer
                }
            }
            return 0;
        }

        /// <summary>
        /// Posts one command inside a SOAP envelope and returns true with the raw reply text only
        /// when a non-empty answer arrives; every exception ends in false.
        /// </summary>
        private bool SOAPSendCommandNoCheck(string ePOSPrintXMLCommand, out string answ, int timeout)
        {
            bool bCkRet = false;
            answ = null;
            timeout = 20000;

            if (!string.IsNullOrEmpty(ePOSPrintXMLCommand))
            {
                try
                {
                    FiscalDevice.MyInstance.Utils.Trc("SOAPSendCommandNoCheck\n{0}", ePOSPrintXMLCommand);
                    XmlDocument currentSOAPRequest = new XmlDocument();
                    // Loading the envelope as XML rejects a command that is not well-formed before
                    // any request goes out; the exception is caught below.
                    currentSOAPRequest.LoadXml(string.Format(
                        "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>{0}</s:Body></s:Envelope>", ePOSPrintXMLCommand));


                    // The same timeout goes into the query string for the printer and, a few lines
                    // below, into the HTTP request.
                    HttpWebRequest httpwrequest = CreateWebRequest(string.Format("http://{0}/cgi-bin/fpmate.cgi?devid=local_printer&timeout={1}", IPAddr, timeout), "");
                    using (Stream stream = httpwrequest.GetRequestStream())
                    {
                        currentSOAPRequest.Save(stream);
                    }

                    httpwrequest.Timeout = timeout;
                    using (WebResponse wResponse = httpwrequest.GetResponse())
                    {
                        using (StreamReader responseReader = new StreamReader(wResponse.GetResponseStream()))
                        {
                            answ = responseReader.ReadToEnd();
                            // Drops anything the server sends before the XML declaration so that
                            // callers' LoadXml starts at the document; a reply without a
                            // declaration is left as it is.
                            int startPos = answ.IndexOf("<?xml");
                            if (startPos > 0)
                            {
                                answ = answ.Substring(startPos);
                            }
                        }
                    }

                    bCkRet = !string.IsNullOrEmpty(answ);

                }
                catch (Exception e)
                {
                    // Failures of the set-date-time frame, whose comment is embedded in the
                    // command text, are not logged, but they still return false.
                    if (!ePOSPrintXMLCommand.Contains("FP-90III: SetDateTime"))
                    {
                        FiscalDevice.MyInstance.Utils.LogException(e, null);
                    }
                }
            }
            return bCkRet;
        }

        /// <summary>
        /// Builds an XML POST request to the given URL with Digest credentials attached.
        /// </summary>
        private static HttpWebRequest CreateWebRequest(string url, string action)
        {
            Uri urlAddress = new Uri(url);
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(urlAddress);

            // SOAPSendCommandNoCheck passes an empty action, so no SOAPAction header is sent for
            // its requests.
            if (!string.IsNullOrEmpty(action))
            {
                webRequest.Headers.Add("SOAPAction", action);
            }
            webRequest.ContentType = "text/xml;charset=\"utf-8\"";
            webRequest.Accept = "text/xml";
            webRequest.Method = "POST";

            NetworkCredential networkCredential = new NetworkCredential("epson", "epson");
            var credencialCache = new CredentialCache();
            credencialCache.Add(urlAddress, "Digest", networkCredential);

            // The Digest credentials are registered for exactly this URL, and PreAuthenticate lets
            // later requests send the authorization header without waiting for a new challenge.
            webRequest.PreAuthenticate = true;
            webRequest.Credentials = credencialCache;

            return webRequest;
        }

        /// <summary>
        /// Static, so it reports the address last given to any constructor.
        /// </summary>
        public static string IPAddress { get { return IPAddr; } }

    }
}
