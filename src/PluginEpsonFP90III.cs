/*
 * Connects the point-of-sale business logic to a telematic fiscal recorder. Register subscribes
 * the plugin's handlers to plugin manager events, and each handler acts only when the static
 * FiscalDevice.MyInstance exists. Login and data-availability handlers initialise the printer,
 * check or rebuild its VAT table, and authenticate firmware. Add and delete handlers keep return
 * mode (negative articles) and voucher limits consistent, while close, delete and serialization
 * handlers stamp RT document numbers, validate voids and emit extra database statements. Handlers
 * share state through static flags on FiscalDevice and FiscalTelematicRecorder, which the init and
 * cancel handlers reset for each new transaction. Many branches use one firmware gate, TRType "M"
 * with CpuSwRelease at least 10.04 or "I" with at least 6.04, and a five-minute timer attempts
 * firmware updates when nothing else is in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using TCPOS.Debug;
using TCPOS.DbHelper;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.BusinessLogic.Plugins;
using TCPOS.FrontEnd.BusinessLogic.VariableText;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using TCPOS.FrontEnd.UserInterface;
using TCPOS.Translation;
using TCPOS.Utilities;
using DbHelper = TCPOS.DbHelper;

namespace FiscalPrinterEpsonFP90III
{
	/// <summary>
	/// One instance holds the business logic and plugin manager references set in Register, the VAT
	/// lookup cache, the rebuild and VAT-check flags read by the timer and key handlers, and the
	/// data of the last automatic void, which is reset at each transaction start or cancel.
	/// </summary>
	public class PluginEpsonFP90III : IPlugin,IDeactivablePlugin
	{
        /// <summary>
        /// Custom field names shared by the transaction, shift and serialization code below. The
        /// same strings serve as transaction custom-field keys, shift indexer keys and written
        /// field names, so renaming one stops values stored under the old name from being read
        /// back.
        /// </summary>
        protected const string fldNameFiscalPrinterIPAddress = "FISCAL_PRINTER_IP";
        protected const string fldNameFiscalPrinterIdentNumber = "PRINTER_SERIAL_NUMBER";

        /// <summary>
        /// RT_DOCUMENT_NUMBER holds "closing-bill" text such as "12-0007", which several handlers
        /// split back into its parts; RT_DOCUMENT_NUMBER_PLUS holds the number of the second fiscal
        /// document printed for subsidy transactions.
        /// </summary>
        protected const string fldNameFiscalRTDocumentNumber = "RT_DOCUMENT_NUMBER";
        protected const string fldNameFiscalRTDocumentNumberPlus = "RT_DOCUMENT_NUMBER_PLUS";
        protected const string fldNameFiscalRTLotteryCode = "RT_LOTTERY_CODE";
        protected const string fldNameFiscalRTEReceipt = "RT_ERECEIPT";
        protected const string fldNameFiscalRTVoid = "RT_VOID_CODE";
        protected const string fldNameFiscalRTVatVentilation = "RT_VAT_VENTILATION";

        /// <summary>
        /// Numeric country codes compared with the cast of SystemParameters.Country. Italy enables
        /// the prepayment VAT-collection rewrite in PM_OnAfterDeleteItem, and France closes the
        /// invoice path in InvoiceButtonEnabled.
        /// </summary>
        private const int CountryCodeItaly = 380;
        private const int CountryCodeFrance = 250;

        protected VATDepartmentizer myVatDepartmentizer;
        /// <summary>
        /// Set when the VAT table check finds no RT table while the daily journal is open. The RT
        /// Recover key (KeyType.CheckService) acts only while this is true, and a successful
        /// rebuild clears it.
        /// </summary>
        public Boolean flagBtnRebuild = false;
        /// <summary>
        /// True while VatConverter.CheckVatMap runs in PM_OnDataAvailable or at login, so that the
        /// firmware timer skips its update during the check; both handlers set it back to false
        /// when they finish.
        /// </summary>
        public Boolean flagCheckVats = false;
        /// <summary>
        /// Number and date of the transaction last sent to automatic storno in
        /// PM_OnAfterCloseTransaction; both are cleared together with FiscalDevice.voidTrans at
        /// transaction init or cancel.
        /// </summary>
        public int voidTransNum = 0;
        public DateTime voidTransDate = DateTime.MinValue;
        /// <summary>
        /// Cache used by GetVATByPercent, keyed by VAT percent. It also stores null when no VAT
        /// matches, and it is emptied at the start of each prepayment pass in PM_OnAfterDeleteItem.
        /// </summary>
        Dictionary<decimal, DbVat> allVATsByVatPercent = new Dictionary<decimal, DbVat>();
        private BLogic _bLogic;
        private PluginManager _PM;
        private System.Timers.Timer timerUpdateFirmware;
        /// <summary>
        /// Static dialogs that the key handler creates when the matching key is pressed and sets
        /// back to null after the dialog closes.
        /// </summary>
        public static LotteryCode frmLotteryCode;
        public static EReceiptForm frmEReceipt;

        /// <summary>
        /// Register the plugin to the PluginManager by casting specific event handlers for 
        /// the plugin implementation and by saving the reference to the BusinessLogic.
        /// </summary>
        /// <param name="BL"></param>
        /// <param name="PM"></param>
        public void Register(BLogic BL, PluginManager PM)
		{
			// Both references are required because most handlers below dereference _bLogic, so a
			// null argument fails here with ArgumentNullException instead of later inside an
			// event.
			_bLogic = BL ?? throw new ArgumentNullException("The business logic is null");
			_PM = PM ?? throw new ArgumentNullException("The plugin manager is null");

			// bind event handling methods
			PM.OnAfterDeleteModifyTransaction += new AfterDeleteModifyTransactionEvent(PM_OnAfterDeleteModifyTransaction);
            PM.OnBeforeDeleteModifyTransaction += new BeforeDeleteModifyTransactionEvent(PM_OnBeforeDeleteModifyTransaction);
            PM.OnBeforeCloseTransaction += new BeforeCloseTransactionEvent(PM_OnBeforeCloseTransaction);
            PM.OnBeforeShiftClose += new BeforeShiftEvent(PM_OnBeforeShiftClose);
            PM.OnSerializeToDbTransItemInElement += new SerializeTransItemEvent(PM_OnSerializeToDbTransItemInElement);
            PM.OnSerializeToDbTransItemOutOfElement += new SerializeTransItemEvent(PM_OnSerializeToDbTransItemOutOfElement);
            PM.OnBeforeOperatorLogin += new BeforeOperatorLoginEvent(PM_OnBeforeOperatorLogin);
            PM.OnBeforeAddPayment += new BeforeAddPaymentEvent(PM_OnBeforeAddPayment);
            PM.OnBeforeKeyPress += new KeyPressEvent(PM_OnBeforeKeyPress);
            PM.OnAfterAddItem += new SimpleItemNotificationEvent(PM_OnAfterAddItem);
            PM.OnSerializeToPrinterTransItemInElement += new SerializeTransItemEvent(PM_OnSerializeToPrinterTransItemInElement);
            PM.OnAfterShiftClosing += new AfterShiftEvent(PM_OnAfterShiftClosing);
            PM.OnDataAvailable += new NotificationEvent(PM_OnDataAvailable);
            PM.OnAddLogoFormButton += new AddLogoFormButtonEvent(PM_OnAddLogoFormButton);
            PM.OnAfterCloseTransaction += new SimpleTransactionNotificationEvent(PM_OnAfterCloseTransaction);
            PM.OnAfterAddArticle += new AfterAddArticleEvent(PM_OnAfterAddArticle);
            PM.OnAfterInitTransaction += new NotificationEvent(OnAfterInitTransaction);
            PM.OnAfterCancelTransaction += new AfterCancelTransactionEvent(OnAfterCancelTransaction);
            PM.OnAfterDeleteItem += new SimpleItemNotificationEvent(PM_OnAfterDeleteItem);
            PM.OnBeforeReprintTransaction += new BeforeReprintTransaction(PM_OnBeforeReprintTransaction); 
            PM.OnBeforeCheckVoucherDifference += new TransactionOperationEvent(PM_OnBeforeCheckVoucherDifference);
            PM.OnBarcodeRead += new BarcodeReadEvent(PM_OnBarcodeRead);
            // System.Timers.Timer takes milliseconds, so 5 * 60 * 1000 fires TimerUpdateFirmware
            // every five minutes. Its Elapsed event runs on a thread-pool thread, not the UI
            // thread, and the timer keeps running for the plugin's lifetime.
            timerUpdateFirmware = new System.Timers.Timer(5 * 60 * 1000);
            timerUpdateFirmware.Elapsed += new System.Timers.ElapsedEventHandler(TimerUpdateFirmware);
            timerUpdateFirmware.Start();
        }


        /// <summary>
        /// Business logic name of the plugin. This is the name that should appear in 
        /// the configuration BLplugin.xml. Needed by the PluginManager for processing.
        /// </summary>
        public string DeactivablePluginName
        {
            // Name under which the plugin manager can deactivate this plugin; it has to match the
            // name used in the plugin configuration.
            get
            {
                return "FP90RT";
            }
        }
        /// <summary>
        /// Periodic firmware update attempt. It bails out, in order, when there is no device; when
        /// application init, login or a VAT check is running; when a shift close or end-of-day
        /// closing is in progress; or when a current transaction has data. Only when all of these
        /// are clear does it ask the device to run UpdateFirmwareProcedure.
        /// </summary>
        private void TimerUpdateFirmware(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            // flagCheckVats keeps the update away from the printer while PM_OnDataAvailable or
            // login is checking the VAT table.
            if (_bLogic.InitializeApplicationInProgress || _bLogic.LoginInProgress || flagCheckVats)
            {
                Trace.Trc(Trl.T("RT FirmwareUpdate - InitializeApplicationInProgress or LoginInProgress, Skip firmware update procedure (by timer)"));
                return;
            }
            if (_bLogic.IsCloseShiftInProgress || FiscalDevice.endOfDayClosing)
            {
                Trace.Trc(Trl.T("RT FirmwareUpdate - CloseShiftInProgress/TimerUpdateFirmware: True - Skip firmware update procedure (by timer)"));
                return;
            }
            
            
            // A transaction object can exist with HasDataDefined false, for example right after
            // initialisation; only a transaction holding entered data blocks the update.
            if (_bLogic.CurrentTransaction != null && _bLogic.CurrentTransaction.HasDataDefined)
            {
                Trace.Trc(Trl.T("RT FirmwareUpdate - (CurrentTransaction != null): True - Skip firmware update procedure (by timer)"));
                return;
            }
            

            Trace.Trc(Trl.T("RT FirmwareUpdate - Firmware update procedure by timer"));
            FiscalDevice.MyInstance.UpdateFirmwareProcedure(_bLogic);
        }
        protected void PM_OnBarcodeRead(BarcodeInfo info, ref bool processed)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }

            if (processed)
            {
                // already processed
                return;
            }
        }
        /// <summary>
        /// Refreshes the RT VAT info of the current transaction before the voucher difference is
        /// checked, so the check sees current VAT splits. It never sets interruptOperation itself.
        /// </summary>
        protected void PM_OnBeforeCheckVoucherDifference(Transaction transaction, ref bool interruptOperation)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }

            if (interruptOperation)
            {
                Trace.Trc("PM_OnBeforeCheckVoucherDifference abort from another plugin");
                return;
            }

            if(_bLogic.CurrentTransaction != null)
            {
                _bLogic.CurrentTransaction.SetRTVatInfos();
            }
            

            return;
        }
        /// <summary>
        /// Invoice reprints are made by the fiscal device through ExecRePrint, and abort is then
        /// set so the standard reprint does not print the document a second time. Other document
        /// types pass through untouched.
        /// </summary>
        protected void PM_OnBeforeReprintTransaction(Transaction transaction, BLogic.ReprintTransDocType docType, ref bool abort)
        {
            if (FiscalDevice.MyInstance == null)
            {
                Trace.Trc("PM_OnBeforeReprintTransaction the device instance is null.");
                return;
            }

            if (abort)
            {
                Trace.Trc("PM_OnBeforeReprintTransaction abort from another plugin");
                return;
            }

            if (docType == BLogic.ReprintTransDocType.Invoice)
            {
                FiscalDevice.MyInstance.ExecRePrint();
                abort = true;
            }
        }
        /// <summary>
        /// Resets per-transaction state at every transaction start. On a telematic recorder (isTR)
        /// it clears the static RT flags, the lottery form and the current delete type, and
        /// whenever voidTrans is set it clears the pending void data. OnAfterCancelTransaction
        /// performs the same reset, so flags raised by a cancelled sale do not carry over into the
        /// next one.
        /// </summary>
        protected void OnAfterInitTransaction()
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            // NotAvailable means the printer could not be reached, and in that case all state is
            // left as it is.
            if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotAvailable)
            {
                return;
            }
            Trace.Trc("NearEndReceipts {0} - MaxRetrycounter {1}", FiscalDevice.NearEndReceipts, FiscalDevice.MaxRetrycounter);
            if (FiscalDevice.MyInstance.isTR)
            {
                FiscalDevice.FlagPaymentDifference = 0;
                FiscalDevice.FlagArticleNegative = false;
                FiscalDevice.FlagNoPrint = false;
                FiscalDevice.FlagNoNull = false;
                FiscalDevice.VoidAbleotherEJ = false;
                FiscalDevice.foundScontoAPagareBuoniMultiuso = false;
                FiscalDevice.foundNonRiscosso = false;
                FiscalDevice.flagDocFiscalOK = false;
                frmLotteryCode = null;
                FiscalTelematicRecorder.CurrentDeleteType = null;
            }
            if (FiscalDevice.voidTrans)
            {
                FiscalDevice.voidTrans = false;
                voidTransNum = 0;
                voidTransDate = DateTime.MinValue;
            }
        }
        /// <summary>
        /// Same reset as OnAfterInitTransaction, run when a transaction is cancelled. The two lists
        /// have to stay identical whenever a new per-transaction flag is added.
        /// </summary>
        protected void OnAfterCancelTransaction()
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotAvailable)
            {
                return;
            }
            if (FiscalDevice.MyInstance.isTR)
            {
                FiscalDevice.FlagPaymentDifference = 0;
                FiscalDevice.FlagArticleNegative = false;
                FiscalDevice.FlagNoPrint = false;
                FiscalDevice.FlagNoNull = false;
                FiscalDevice.VoidAbleotherEJ = false;
                FiscalDevice.foundScontoAPagareBuoniMultiuso = false;
                FiscalDevice.foundNonRiscosso = false;
                FiscalDevice.flagDocFiscalOK = false;
                frmLotteryCode = null;
                FiscalTelematicRecorder.CurrentDeleteType = null;
            }
            if (FiscalDevice.voidTrans)
            {
                FiscalDevice.voidTrans = false;
                voidTransNum = 0;
                voidTransDate = DateTime.MinValue;
            }
        }
        /// <summary>
        /// Keeps derived state consistent after an item is deleted. In return mode
        /// (FlagArticleNegative), deleting an article recounts the negative articles. Outside
        /// return mode, deleting a payment rewrites the VAT collection articles of precollected
        /// prepayments.
        /// </summary>
        protected void PM_OnAfterDeleteItem(TransItem item)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotAvailable)
            {
                return;
            }
            if (FiscalDevice.MyInstance.isTR)
            {
                if (FiscalDevice.FlagArticleNegative)
                {
                    if (item is TransArticle)
                    {
                        // Counts live (not deleted, not excluded) articles with a negative total.
                        // Example: with two returns of -5 and -3, deleting one leaves count 1 and
                        // return mode stays on; deleting the other gives count 0, the mode ends,
                        // and positive articles are accepted again.
                        int count = 0;
                        foreach (TransArticle article in item.OwnerTransaction.GetItems(typeof(TransArticle), false))
                        {
                            if (article.Deleted || article.Excluded)
                            {
                                continue;
                            }
                            if (article.TotalPrice < 0)
                            {
                                count++;
                            }
                        }
                        if (count > 0)
                        {
                            FiscalDevice.FlagArticleNegative = true;
                        }
                        else
                        {
                            FiscalDevice.FlagArticleNegative = false;
                        }
                    }
                }
                else
                {
                    // modifiche per prepagati
                    if (item is TransPayment)
                    {
                        // Emptied before each pass so that VAT lookups reflect the current VAT
                        // records rather than results cached during an earlier deletion.
                        allVATsByVatPercent.Clear();
                        List<TransPrepayment> prepayments = item.OwnerTransaction.GetTransactionItems<TransPrepayment>(true);
                        foreach (TransPrepayment prepayment in prepayments) // of the transaction
                        {
                            var customer = prepayment.OwnerTransaction.Customer;

                            // Prepayments without a customer are skipped because the rewrite reads
                            // the customer's prepay mode and recharge VAT.
                            if (prepayment == null || customer == null)
                                continue;

                            // Applies only in Italy, only to customers in PrecollectedValue prepay
                            // mode, and only to prepayments that are not discount vouchers.
                            if ((int)_bLogic.DB.SystemParameters.Country == CountryCodeItaly &&
                                customer.Data.CurrentPrepayMode == PrepayMode.PrecollectedValue &&
                                prepayment.Type != DbPayment.PaymentType.DiscountVoucher)
                            {
                                foreach (TransArticle article in prepayment.GetItems(TransItem.ItemTypes.Article, false))
                                {
                                    // Each VAT collection article of the prepayment is repriced.
                                    // With remaining cash, the article at the customer's recharge
                                    // VAT takes the cash amount. With no cash but a voucher
                                    // amount, the article at the shop's exempted VAT takes the
                                    // voucher amount. With neither, the prepayment itself is
                                    // removed from the customer.
                                    if (IsVatCollectionArticle(article))
                                    {
                                        decimal cashAmount = prepayment.CashAmount;
                                        if (cashAmount != 0)
                                        {
                                            // PrepayRechargeVat is turned into the ID of the first
                                            // VAT with that percent; the result is 0 when the
                                            // percent is null or no VAT has it.
                                            int vatID = GetVatIDFromPercent(prepayment.OwnerTransaction.Customer.Data.PrepayRechargeVat);
                                            if (article.VatID == vatID)
                                            {
                                                article.Data.Description = "VAT collection (Precollected): " + prepayment.Description;
                                                article.UnitPrice = cashAmount;
                                            }
                                        }
                                        else
                                        {
                                            decimal vouchercashAmount = prepayment.VoucherAmount;
                                            if (vouchercashAmount != 0)
                                            {
                                                if (article.VatID == _bLogic.DB.Shop.ExemptedArticleVatID)
                                                {
                                                    // Ticket Restaurant or Voucher Plus
                                                    article.Data.Description = "VAT collection (Exempt): " + prepayment.Description;
                                                    article.UnitPrice = vouchercashAmount;
                                                }
                                            }
                                            else
                                            {
                                                // The transaction only has vouchers and this is now gone.
                                                customer.RemoveItem(prepayment);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // fine modifiche prepagati
                }
            }
        }

        /// <summary>
        /// Returns 0 instead of failing when the percent is null or unknown, so callers can compare
        /// the result directly with article VAT IDs.
        /// </summary>
        int GetVatIDFromPercent(decimal? vatPercent)
        {
            DbVat vat = vatPercent != null ? GetVATByPercent((decimal)vatPercent) : null;
            return vat != null ? vat.ID : 0;
        }

        /// <summary>
        /// Queries DB.Vats at most once per percent. FirstOrDefault can yield null, and that null
        /// is cached too, so a missing percent is not queried again until the cache is cleared.
        /// </summary>
        protected DbVat GetVATByPercent(decimal vatPercent)
        {
            
            if (!allVATsByVatPercent.ContainsKey(vatPercent))
            {
                allVATsByVatPercent[vatPercent] = _bLogic.DB.Vats.Where(myVat => myVat.Percent == vatPercent).FirstOrDefault();
            }
            return allVATsByVatPercent[vatPercent];
        }

        /// <summary>
        /// An article counts as VAT collection when it is the shop's precollected prepayment
        /// article, has a non-empty description and, if it sits in a transaction with a customer,
        /// its owning prepayment is still held by that customer. Articles with no owning
        /// transaction or customer pass the ownership test.
        /// </summary>
        public bool IsVatCollectionArticle(TransArticle article)
        {
            return article != null && article.Data.ID == _bLogic.DB.GetArticleByID(_bLogic.DB.Shop.PrecollectedPrepaymentArticleId).ID && (article.OwnerTransaction == null || article.OwnerTransaction.Customer == null || article.OwnerTransaction.Customer.GetItem(article.Owner as TransPrepayment) != null) && !string.IsNullOrEmpty(article.Description);
        }


        /// <summary>
        /// Keeps a return-mode transaction to one sign of article. While FlagArticleNegative is
        /// set, a positive article is rejected outright. A non-positive article is rejected if any
        /// live article in the transaction is positive, and in that case return mode is switched
        /// off.
        /// </summary>
        private void PM_OnAfterAddArticle(TransArticle transArt, BarcodeInfo info, ref bool removeArticle)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }

            if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotAvailable)
            {
                return;
            }
            if (removeArticle)
            {
                Trace.Trc("PM_OnAfterAddArticle abort from another plugin");
                return;
            }
            if (FiscalDevice.MyInstance.isTR)
            {
                if (FiscalDevice.FlagArticleNegative)
                {
                    // A TotalPrice of exactly 0 takes the else branch, so zero-priced items are
                    // allowed in return mode as long as nothing positive is already present.
                    if (transArt.TotalPrice > 0)
                    {
                        FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("only negative articles are allowed"));
                        removeArticle = true;
                        return;
                    }
                    else
                    {
                        // The new article is already part of the transaction, but being
                        // non-positive it cannot trigger the positive check itself.
                        foreach (TransArticle article in transArt.OwnerTransaction.GetItems(typeof(TransArticle), false))
                        {
                            if (article.Deleted || article.Excluded)
                            {
                                continue;
                            }
                            if (article.TotalPrice > 0)
                            {
                                FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("only positive articles are allowed"));
                                removeArticle = true;
                                FiscalDevice.FlagArticleNegative = false;
                                break;
                            }
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Post-close work on the device. It clears the one-shot no-print and no-null flags and,
        /// when voidTrans is set, stornoes the transaction just closed. It then checks that the
        /// lottery code was submitted, and for subsidy transactions paid partly with a
        /// NonRiscossoSegueFattura payment it prints and records a second fiscal document.
        /// </summary>
        void PM_OnAfterCloseTransaction(Transaction transaction)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotAvailable)
            {
                return;
            }
            // FlagNoPrint was raised before a partial storno of a direct invoice; the printout
            // choice returns to its default once the close has used the flag.
            if (FiscalDevice.FlagNoPrint)
            {
                transaction.ManualPrintoutSelected = default(DbPayment.PrintoutType);
                FiscalDevice.FlagNoPrint = false;
            }
            if (FiscalDevice.FlagNoNull)
            {
                FiscalDevice.FlagNoNull = false;
            }
            if (FiscalDevice.voidTrans)
            {
                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (((FiscalDevice.MyInstance.TRType == "M" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04m) || (FiscalDevice.MyInstance.TRType == "I" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04m))))
                {
                    string cmdQry = string.Format("select rt_automatic_storno from rt_setup where id = 1");
                    int valAutStorno = 0;
                    valAutStorno = DbHelper.SafeConvert.ToInt32(_bLogic.DB.ExecuteScalar(cmdQry));
                    if (valAutStorno == 1)
                    {
                        voidTransNum = transaction.TransNum;
                        voidTransDate = transaction.TransDate;
                        Trace.Trc("trying automatic storno transNum {0} - TransDate{1}", voidTransNum, voidTransDate);
                        // DeleteTransaction builds the storno of the transaction just closed,
                        // dated with the business logic's system time. Only a non-null result is
                        // saved, and it is saved with the current Training flag.
                        Transaction voidedTrn = _bLogic.DeleteTransaction(voidTransNum, transaction.OperatorID, _bLogic.SystemTime, voidTransDate, TransactionResumeData.DeleteTypes.StornoTransaction, false);
                        if (voidedTrn != null)
                        {
                            Trace.Trc("voidedTrn != null");
                            // serialize and save it
                            _bLogic.DB.SaveTransaction(voidedTrn, true, _bLogic.Training);

                        }
                        else
                        {
                            Trace.Trc("voidedTrn == null");
                        }
                    }
                    else
                    {
                        Trace.Trc("flag automatic storno disabled");
                    }
                }
                else
                {
                    voidTransNum = transaction.TransNum;
                    voidTransDate = transaction.TransDate;
                    Trace.Trc("trying transNum {0} - TransDate{1}", voidTransNum, voidTransDate);
                    Transaction voidedTrn = _bLogic.DeleteTransaction(voidTransNum, transaction.OperatorID, _bLogic.SystemTime, voidTransDate, TransactionResumeData.DeleteTypes.StornoTransaction, false);
                    if (voidedTrn != null)
                    {
                        Trace.Trc("voidedTrn != null");
                        // serialize and save it
                        _bLogic.DB.SaveTransaction(voidedTrn, true, _bLogic.Training);

                    }
                    else
                    {
                        Trace.Trc("voidedTrn == null");
                    }
                }

            }
            if (FiscalDevice.MyInstance.isTR)
            {
                String lotteryResult = String.Empty;
                String errCode = String.Empty;
                String answerId = String.Empty;
                String errType = String.Empty;
                // The lottery status is queried only for transactions that received an RT document
                // number and also carry a lottery code.
                string transDocumentNumber = DbHelper.SafeConvert.ToString(transaction.GetCustomField(fldNameFiscalRTDocumentNumber));
                if (!string.IsNullOrEmpty(transDocumentNumber))
                {
                    if (!string.IsNullOrEmpty(DbHelper.SafeConvert.ToString(transaction.GetCustomField(fldNameFiscalRTLotteryCode))))
                    {
                        // Splits the document number into its parts. Example: "12-0007" gives
                        // closeFDcodeStr "0007" from the last four characters and closeFDprgStr
                        // "12" from what remains after dropping five characters (the dash and the
                        // bill).
                        string closeFDcodeStr = transDocumentNumber.Substring(transDocumentNumber.Length - 4);
                        string closeFDprgStr = transDocumentNumber.Substring(0, transDocumentNumber.Length - 5);
                        bool result = FiscalDevice.MyInstance.GetLotterySingleStatus(closeFDprgStr, closeFDcodeStr, transaction.BookkeepingDate.ToString("ddMMyy"), ref lotteryResult, ref errCode, ref answerId, ref errType);
                        if (!result)
                        {
                            // A failed submission only shows a warning and leaves the transaction
                            // closed.
                            string errorBox = String.Format("Errore durante l'invio del Codice Lotteria: {0}\n{1}\n{2}\nPlease Check", lotteryResult, errCode, errType);
                            Trace.Trc(errorBox);
                            _bLogic.MsgWarning(errorBox, 30);
                        }
                        else
                        {
                            Trace.Trc("Invio CodLotteria result {0}", lotteryResult);
                        }
                    }
                }
                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (((FiscalDevice.MyInstance.TRType == "M" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04m) || (FiscalDevice.MyInstance.TRType == "I" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04m))))
                {
                    // Storno and partial storno transactions are excluded here. Their
                    // second-document bookkeeping is done in PM_OnAfterDeleteModifyTransaction and
                    // PM_OnSerializeToDbTransItemOutOfElement.
                    if (transaction.DeleteType != TransactionResumeData.DeleteTypes.StornoTransaction &&
                        !(transaction.DeleteType == TransactionResumeData.DeleteTypes.StornoPartialTransaction))
                    {
                        List<TransPayment> payments = transaction.GetTransactionItems<TransPayment>(true);
                        int countPayment = payments.Count();
                        int paymentType = 0;
                        Boolean foundNonRiscossoSegueFattura = false;

                        // Payments with no entry in the RT payment map are skipped here.
                        // countPayment still counts every payment, while the loop only looks for a
                        // NonRiscossoSegueFattura payment.
                        foreach (TransPayment payment in payments) // of the transaction
                        {
                            if (FiscalDevice.rtPaymentType != null)
                            {
                                if (!FiscalDevice.rtPaymentType.ContainsKey(payment.Data.ID))
                                {
                                    continue;
                                }
                                paymentType = FiscalDevice.rtPaymentType[payment.Data.ID];
                                if (paymentType == (int)Enums.RTPaymentsTypeEnum.NonRiscossoSegueFattura)
                                {
                                    foundNonRiscossoSegueFattura = true;
                                }

                            }
                        }
                        // A second document is produced only when the total covers the subsidized
                        // amount and the subsidy is combined with at least one other payment.
                        if (transaction.Subsidy != null && transaction.Total >= transaction.SubsidizedAmount)
                        {
                            if (foundNonRiscossoSegueFattura && countPayment > 1)
                            {
                                Transaction transactionSecondDoc = transaction;
                                FiscalDevice.FlagPaymentDifference = 0;
                                // The copy is taken first because PrintTransData strips payments,
                                // prepayments and unsubsidized articles from the object it
                                // receives, which here is the closed transaction itself. The copy
                                // keeps the full content for the rewritten file.
                                Transaction copyTransactionSecondDoc = (Transaction)transaction.GetACopy(true, false, true);
                                FiscalDocumentId fiscalDocIdSecondPayment = PrintTransData(ref transactionSecondDoc);

                                // Formats the printer's answer like the other document numbers:
                                // closing 12 with document 8 gives "12-0008".
                                string fiscalDocNumberSecondPayment = string.Format("{0}-{1}", DbHelper.SafeConvert.ToString(fiscalDocIdSecondPayment.FiscalClosingNumber), DbHelper.SafeConvert.ToString(fiscalDocIdSecondPayment.DocumentNumber).PadLeft(4, '0'));

                                string cmdSqlTransFiscal;
                                // The trans_rt_fiscal_docs row is found by the transaction's
                                // number, bookkeeping date and till, by the split number for split
                                // transactions, and by the first payment's ID.
                                if (transactionSecondDoc.SplitNum > 0)
                                {
                                    cmdSqlTransFiscal = string.Format("UPDATE trans_rt_fiscal_docs SET rt_document_number = '{0}' WHERE transaction_id=(Select t.id from transactions t where t.trans_num = {1} and t.bookkeeping_date = {2} and t.till_id = {3} and t.split_num = {4}) AND payment_id = {5}", fiscalDocNumberSecondPayment,
                                                                        transactionSecondDoc.TransNum, SqlHelper.TO_DATE(transactionSecondDoc.BookkeepingDate), transactionSecondDoc.TillID, transactionSecondDoc.SplitNum, transactionSecondDoc.GetTransactionItems<TransPayment>(true)[0].Data.ID);
                                }
                                else
                                {
                                    cmdSqlTransFiscal = string.Format("UPDATE trans_rt_fiscal_docs SET rt_document_number = '{0}' WHERE transaction_id=(Select t.id from transactions t where t.trans_num = {1} and t.bookkeeping_date = {2} and t.till_id = {3}) AND payment_id = {4}", fiscalDocNumberSecondPayment,
                                                                   transactionSecondDoc.TransNum, SqlHelper.TO_DATE(transactionSecondDoc.BookkeepingDate), transactionSecondDoc.TillID, transactionSecondDoc.GetTransactionItems<TransPayment>(true)[0].Data.ID);
                                }

                                // The UPDATE text travels as a pre-statement of an otherwise empty
                                // complex record.
                                DbComplexRecord cmcr = new DbComplexRecord();
                                cmcr.PreStatements.Add(cmdSqlTransFiscal);
                                _bLogic.DB.InsertComplexRecord(cmcr);

                                // Stores the second number on the full copy and rewrites the
                                // transaction's serialized file found by FindTransaction, so the
                                // saved file carries RT_DOCUMENT_NUMBER_PLUS.
                                copyTransactionSecondDoc.SetCustomField(fldNameFiscalRTDocumentNumberPlus, fiscalDocNumberSecondPayment);
                                // recalc t.SerializationFile for this transaction
                                string fileName = copyTransactionSecondDoc.BL.DB.FindTransaction(copyTransactionSecondDoc.TransNum, false, false, copyTransactionSecondDoc.TransDate);
                                copyTransactionSecondDoc.BL.DB.SerializeTransactionToFile(copyTransactionSecondDoc, fileName);

                            }
                        }
                    }
                }
            }

        }



        /// <summary>
        /// Prints a fiscal bill that covers only the subsidized share of a transaction. It removes
        /// prepayments and payments that are not SubsidyProvisioning, removes the subsidy's
        /// automatic fixed-share article, drops unsubsidized articles, and sets each subsidized one
        /// to its subsidized amount with no discounts or promotions. The printer XML total is then
        /// overwritten with SubsidizedAmount, the till's fiscal bill template is applied, and
        /// PrintFiscalBill is raised, whose result is cast to FiscalDocumentId. The transaction
        /// passed in is changed in place.
        /// </summary>
        private FiscalDocumentId PrintTransData(ref Transaction t)
        {
            // rimuovi eventuali prepayment che non sono prepayment modality
            var prepayments = t.GetTransactionItems<TransPrepayment>(true);
            foreach (TransPrepayment prepay in prepayments)
            {
                if (prepay.Type != DbPayment.PaymentType.SubsidyProvisioning)
                {
                    if (prepay.OwnerTransaction != null && prepay.OwnerTransaction.Customer != null)
                    {
                        TransCustomer c = prepay.OwnerTransaction.Customer;
                        c.RemoveItem(prepay);
                    }
                }
            }
            // prendo tutti i Payment  nel transactiona
            List<TransPayment> payments = t.GetTransactionItems<TransPayment>(true);
            // e li rimuovo che non sono SubsidisedProduct
            foreach (TransPayment payment in payments)
            {
                if (payment.Data.Type != DbPayment.PaymentType.SubsidyProvisioning)
                {
                    t.RemoveItem(payment);
                }
            }

            // Togliamo dalla transazione l'erogazione della fixed share altrimenti il subsidized amount
            // non torna per via delle iva maggiorate. In questo modo torna a 0
            TransCustomer c1 = t.Customer;
            TransSubsidy s = c1.Subsidy;
            if (s.Data.FixedShareArticleID != 0)
            {
                // A FixedShareArticleID of 0 means no fixed share is configured, so the search is
                // skipped.
                GetFixedShareTransArticle(s, out TransArticle fixedShareTransArt);
                if (fixedShareTransArt != null)
                {
                    s.RemoveItem(fixedShareTransArt);
                }
                
            }

            // toglo dal documento gli articoli che non sono convenzionati
            List<TransArticle> arts = t.GetTransactionItems<TransArticle>(true);
            // Articles that belong to a subsidized menu count as subsidized too.
            foreach (TransArticle art in arts)
            {
                if (!art.Deleted && !art.Excluded)
                {
                    if (art.Subsidized || (art.OwnerMenu != null && art.OwnerMenu.Subsidized))
                    {
                        // svuoto sconti e promozioni
                        art.TotalPrice = art.SubsidizedAmount;
                        art.DiscountValues.Clear();
                        art.PromotionValues.Clear();
                    }
                    else
                    {
                        t.RemoveItem(art);
                    }
                }
            }
            String printStr = _bLogic.SerializeToPrinter(t);
            // Replaces the text of transaction/total in the serialized XML with SubsidizedAmount,
            // so the printed total equals the subsidized share.
            var xdoc = System.Xml.Linq.XDocument.Parse(printStr);
            xdoc.Element("transaction").Element("total").Value = DbHelper.SafeConvert.ToString(t.SubsidizedAmount);
            printStr = xdoc.ToString();
            // Uses the till's fiscal bill template, with FiscalBillTemplate.xslt as the named file
            // fallback.
            var templ = _bLogic.DB.GetTemplateByIDOrFile(_bLogic.DB.Till.FiscalBillTemplateID, "FiscalBillTemplate.xslt");
            string printStrTemp = _bLogic.TransformXmlData(printStr, templ);
            FiscalDocumentId fiscalDocId = (FiscalDocumentId)_bLogic.CoordinEvent(BLogic.BLogicEvents.PrintFiscalBill, printStrTemp);

            return fiscalDocId;
        }

        /// <summary>
        /// Scans the subsidy's items by index up to SubItemsCount for the first automatically
        /// entered article whose ID equals FixedShareArticleID. The out value is null when none
        /// matches, so callers have to check it.
        /// </summary>
        private void GetFixedShareTransArticle(TransSubsidy subsidy, out TransArticle fixedShareTransArt)
        {
            for (int i = 0; i < subsidy.SubItemsCount; i++) // the items contained in the transaction and its children
            {
                if (subsidy[i] is TransArticle && subsidy[i].Entered == TransItem.EnterMode.Automatic)
                {
                    TransArticle transArt = (TransArticle)subsidy[i];
                    if (transArt.Data.ID == subsidy.Data.FixedShareArticleID)
                    {
                        fixedShareTransArt = transArt;
                        return;
                    }
                }
            }
            fixedShareTransArt = null;
        }

        /// <summary>
        /// Startup check run when data becomes available. It loads the RT payment map and, only if
        /// the device has an IP address, shows a wait notice, initialises the printer and checks
        /// the VAT table. A wrong table with the daily journal open can only be reported, while
        /// with the journal closed the table is rebuilt at once.
        /// </summary>
        protected void PM_OnDataAvailable()
        {
            // Cleared first so that a check left pending by an earlier run cannot keep the
            // firmware timer blocked.
            flagCheckVats = false;
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            // Loaded before any device check, so the payment map exists even when the printer
            // turns out to be unavailable.
            ReadRTPaymentDictionary();
            if (!String.IsNullOrEmpty(FiscalDevice.MyInstance.IPAddress))
            {
                String warnMex = Trl.T("Checking RT vats.... waiting");
                // Trl.T may return an empty translation; in that case no notice is shown, and none
                // is closed at the end.
                if (!String.IsNullOrWhiteSpace(warnMex))
                {
                    _bLogic.WarningInformation(warnMex);
                }
                else
                {
                    Trace.Trc("Check Vats translate result message is Empty!");
                }

                if (FiscalDevice.MyInstance == null)
                {
                    return;
                }
                FiscalDevice.MyInstance.InitPrinter(_bLogic);
                if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotAvailable)
                {
                    return;
                }
                int vatMapStatus = 0;
                Trace.Trc("Try to check Vat Table");
                flagCheckVats = true;
                // A negative result means a wrong RT table. The branches below treat -1 as no
                // table (rebuild through RT Recover) and -2 and -3 as inconsistent tables, with -3
                // reported only once some date in vatsTcposRTTableDate has been reached.
                vatMapStatus = VatConverter.CheckVatMap(_bLogic);
                if (vatMapStatus < 0)
                {
                    Trace.Trc("Wrong RT Table");
                    // Reads the recorder status again to learn whether the daily journal is open;
                    // isTR also requires the sub-status to be available.
                    FiscalDevice.MyInstance.isTR = FiscalTelematicRecorder.GetTRStatus(FiscalDevice.MyInstance.MyConnection, FiscalDevice.MyInstance.PrinterOperatorCode, out Boolean dailyOpen, out _, out _, out _) && FiscalDevice.MyInstance.SubStatus != Enums.SubStatus.NotAvailable;
                    Trace.Trc("isTelematicRecorder: {0} dailyOpen {1}", FiscalDevice.MyInstance.isTR, dailyOpen);
                    if (dailyOpen)
                    {
                        // giornale aperto => problema!!!
                        if (FiscalDevice.MyInstance.isTR)
                        {
                            if (vatMapStatus == -1)
                            {
                                Trace.Trc("-------------------------------RT Table NULL, login not allowed------------------------------");
                                // not set RT Table, need daily close
                                Trace.Trc(Trl.T("RT Table null, push the botton RT Recover to rebuild RT table"));
                                FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("RT Table null, push the botton RT Recover to rebuild RT table"));
                                flagBtnRebuild = true;
                            }
                            else if (vatMapStatus == -2)
                            {
                                // not set RTTableDate
                                FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("Tabelle IVA incongruenti, contattare l'assistenza!!!"));
                            }
                            else if (vatMapStatus == -3)
                            {
                                foreach (KeyValuePair<int, DateTime?> pair in VatConverter.vatsTcposRTTableDate)
                                {
                                    // could be walking the list of vats for which the RT date has been exceeded.

                                    if (pair.Value <= DateTime.Now)
                                    {
                                        FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("Tabelle IVA incongruenti, contattare l'assistenza!!!"));
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // giornale chiuso => posso riprogrammare e basta, faccio lo zero report generale
                        Trace.Trc("-------------------------------Wrong RT Table, daily close Rebuild------------------------------");
                        // With the journal closed, the VAT table can be rewritten directly.
                        VatConverter.RebuilIVAs(_bLogic);
                        FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("Tabelle IVA correttamente programmate"));
                        flagBtnRebuild = false;
                    }
                }
                if (!String.IsNullOrWhiteSpace(warnMex))
                {
                    FiscalDevice.MyInstance.InternalOwner.WarningClose();
                }
                flagCheckVats = false;

            }

        }

        /// <summary>
        /// Rebuilds FiscalDevice.rtPaymentType from rt_payments_config, mapping payment_id to
        /// rt_payment_type. If the table is missing, the map stays empty rather than null and
        /// lookups simply miss. For duplicate payment_id rows, the first row read wins.
        /// </summary>
        private void ReadRTPaymentDictionary()
        {

            FiscalDevice.rtPaymentType = null;
            FiscalDevice.rtPaymentType = new Dictionary<int, int>();
            String sqlCmd = "SELECT * FROM rt_payments_config";
            if (_bLogic.DB.TableExists("rt_payments_config"))
            {
                System.Data.DataTable dataTable;
                dataTable = _bLogic.DB.ExecuteDataTable(sqlCmd);
                foreach (System.Data.DataRow dataRow in dataTable.Rows)
                {

                    if (!FiscalDevice.rtPaymentType.ContainsKey(DbHelper.SafeConvert.ToInt32(dataRow["payment_id"])))
                    {
                        FiscalDevice.rtPaymentType.Add(DbHelper.SafeConvert.ToInt32(dataRow["payment_id"]), DbHelper.SafeConvert.ToInt32(dataRow["rt_payment_type"]));
                    }

                }
            }
            else
            {
                Trace.Trc("*** table rt_payments_config NOT found ");
            }

        }

        /// <summary>
        /// Adds an "RT Recover" button of type CheckService to the logo form and keeps the buttons
        /// supplied by other plugins; a null array becomes a one-button array. The key handler acts
        /// on this button only while flagBtnRebuild is set.
        /// </summary>
        protected void PM_OnAddLogoFormButton(ref KeyData[] buttons)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotAvailable)
            {
                return;
            }
            KeyData newButton = new KeyData(KeyType.CheckService)
            {
                KeyText = Trl.T("RT Recover"),
            };
            List<KeyData> keyDataList = new List<KeyData>();
            if (buttons != null)
            {
                keyDataList = new List<KeyData>(buttons);
            }
            keyDataList.Add(newButton);
            buttons = keyDataList.ToArray();

        }

        /// <summary>
        /// At a day-level shift close, reads the grand total, refunds and voids from the device and
        /// stores each on the shift, serializing the shift after each one. It then saves the RT
        /// summary and sends a fixed command frame. endOfDayClosing stays true during the reads so
        /// that the firmware timer skips its work.
        /// </summary>
        private void PM_OnAfterShiftClosing(DbShift shift, bool externalRequest)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotAvailable)
            {
                return;
            }
            if (shift.Level == DbShift.ShiftLevel.Day)
            {
                int returnClosingNum = 0;
                decimal returnValG = 0;
                decimal returnValRefunds = 0;
                decimal returnValVoids = 0;
                if (_bLogic != null)
                {
                    FiscalDevice.endOfDayClosing = true;
                    // Negative device values are clamped to 0 before they are stored; for example,
                    // a grand total of -1.50 is saved as 0. A failed read leaves that shift value
                    // unchanged.
                    if (FiscalDevice.MyInstance.GetGrandTotal(out returnClosingNum, out returnValG))
                    {
                        if (returnValG < 0)
                        {
                            returnValG = 0;
                        }
                        shift.GrandTurnoverAmount = returnValG;
                        _bLogic.DB.ChangeShiftAndSerialize(shift, false, false);
                    }
                    if (FiscalDevice.MyInstance.GetGrandTotalRefunds(out returnValRefunds))
                    {
                        if (returnValRefunds < 0)
                        {
                            returnValRefunds = 0;
                        }
                        shift.GrandRefundsAmount = returnValRefunds;
                        _bLogic.DB.ChangeShiftAndSerialize(shift, false, false);
                    }
                    if (FiscalDevice.MyInstance.GetGrandTotalVoids(out returnValVoids))
                    {
                        if (returnValVoids < 0)
                        {
                            returnValVoids = 0;
                        }
                        // Voids have no typed shift property here and go through the indexer as
                        // grand_voids_amount; the fiscal voids figure comes from the static
                        // FiscalDevice.FiscalTotalVoids.
                        shift["grand_voids_amount"] = returnValVoids;
                        _bLogic.DB.ChangeShiftAndSerialize(shift, false, false);
                    }
                    if (FiscalDevice.FiscalTotalVoids < 0)
                    {
                        FiscalDevice.FiscalTotalVoids = 0;
                    }
                    shift["fiscal_voids_amount"] = FiscalDevice.FiscalTotalVoids;
                    _bLogic.DB.ChangeShiftAndSerialize(shift, false, false);
                }
                // Falls back to the business logic's bookkeeping date when the shift has none
                // (DateTime.MinValue).
                FiscalDevice.MyInstance.SaveRTInfo(_bLogic.DB, returnValG, returnClosingNum, returnValRefunds, shift.FiscalTurnoverAmount, shift.FiscalReturnTransactionsAmount, FiscalDevice.FiscalTotalVoids, returnValVoids, shift.BookkeepingDate == DateTime.MinValue ? _bLogic.BookkeepingDate : shift.BookkeepingDate);
                FiscalDevice.endOfDayClosing = false;

                // This frame is sent with the label "Enable The Keyboard"; PM_OnBeforeShiftClose
                // sends the frame labelled "Disable The Keyboard" before a day close.
                string cmdStr = "105601";
                string answer = "";
                FiscalDevice.MyInstance.MyConnection.SendFrame(cmdStr, out answer, 10000, Trl.T("Enable The Keyboard"));

            }
        }

        /// <summary>
        /// Runs before each login. It initialises the printer if no IP is known yet, refreshes the
        /// recorder status, runs a pending Z report on fiscal printer or drawer tills, and syncs
        /// the service date. On gated firmware it authenticates the firmware with the OTP from
        /// rt_setup, and when the device still has no IP address it checks the VAT table. Only an
        /// absent RT table with the journal open refuses the login.
        /// </summary>
        void PM_OnBeforeOperatorLogin(DbOperator op, ref bool loginValid)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            
            // The IPAddress checks later in this method test it again after InitPrinter has run.
            if (String.IsNullOrEmpty(FiscalDevice.MyInstance.IPAddress))
            {
                FiscalDevice.MyInstance.InitPrinter(_bLogic);
            }
            

            if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotAvailable)
            {
                return;
            }

            // Clears leftovers of an interrupted check or closing, including the startup wait
            // notice.
            flagCheckVats = false;
            _bLogic.WarningClose(false);
            FiscalDevice.endOfDayClosing = false;
            Boolean dailyOpen;
            int numberOfSentFiles, numberOfOldFiles, numberOfRejectedFiles;
            // The dailyOpen value from this call is also the one used by the VAT table block at
            // the end of the method.
            FiscalDevice.MyInstance.isTR = FiscalTelematicRecorder.GetTRStatus(FiscalDevice.MyInstance.MyConnection, FiscalDevice.MyInstance.PrinterOperatorCode, out dailyOpen, out numberOfSentFiles, out numberOfOldFiles, out numberOfRejectedFiles) && FiscalDevice.MyInstance.SubStatus != Enums.SubStatus.NotAvailable;

            if (_bLogic.DB.Till.TillType == DbTill.Types.FiscalPrinter || _bLogic.DB.Till.TillType == DbTill.Types.FiscalDrawer)
            {
                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.IPAddress))
                {
                    // A non-working-period state that asks for a Z report triggers the end-of-day
                    // closing, unless a closing is already flagged.
                    if (FiscalDevice.MyInstance.NonWorkingPeriod == Enums.NonWorkingPeriod.PerformZReport)
                    {
                        if (!FiscalDevice.endOfDayClosing)
                        {
                            FiscalDevice.MyInstance.EndOfDayClosing();
                        }
                        else
                        {
                            Trace.Trc("NWP ma chsura in corso");
                        }
                    }
                }
            }

            // Loads the service date and the two rt_setup values needed to set it; missing values
            // become DateTime.MinValue or empty strings, which skips the sync.
            string cmdQry = string.Format("select rt_service from shops where id = {0}", _bLogic.DB.Shop.ID);
            DateTime valRTService = DbHelper.SafeConvert.ToDate(_bLogic.DB.ExecuteScalar(cmdQry), DateTime.MinValue);
            cmdQry = string.Format("select rt_vat_lab from rt_setup where id = 1");

            string rtVatLab = string.Empty;
            rtVatLab = DbHelper.SafeConvert.ToString(_bLogic.DB.ExecuteScalar(cmdQry));
            cmdQry = string.Format("select rt_fiscal_code from rt_setup where id = 1");
            string rtFiscalCode = string.Empty;
            rtFiscalCode = DbHelper.SafeConvert.ToString(_bLogic.DB.ExecuteScalar(cmdQry));

            Trace.Trc("RT Date Service TCPOS: '{0}' ", valRTService);
            Trace.Trc("Mainstatus: '{0}' ", FiscalDevice.MyInstance.MainStatus);
            Trace.Trc("Substatus: '{0}' ", FiscalDevice.MyInstance.SubStatus);
            Trace.Trc("rtVatLab: '{0}' ", rtVatLab);
            Trace.Trc("rtFiscalCode: '{0}' ", rtFiscalCode);
            // The date is pushed only while the device is NotInService but RTProgrammed and the
            // configured date is today or later. It is rewritten only when the printer returns a
            // customer VAT number and a date that differs from the configured one, and the date is
            // sent in ddMMyyHHmmss form.
            if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotInService && FiscalDevice.MyInstance.SubStatus == Enums.SubStatus.RTProgrammed && valRTService >= DateTime.Today && !String.IsNullOrEmpty(rtVatLab) && !String.IsNullOrEmpty(rtFiscalCode))
            {
                Trace.Trc("Try to obtain RT Date Service...");
                DateTime valRTServicePrinter = DateTime.MinValue;
                bool parseOK = false;
                parseOK = VatConverter.SetTRParse(FiscalDevice.MyInstance.MyConnection);
                if (parseOK)
                {
                    String custVatNum = string.Empty;
                    valRTServicePrinter = VatConverter.GetTRService(FiscalDevice.MyInstance.MyConnection, out custVatNum);
                    Trace.Trc("RT Date Service: '{0}' - custVat '{1}'", valRTServicePrinter, custVatNum);
                    if (!String.IsNullOrEmpty(custVatNum) && valRTServicePrinter != DateTime.MinValue && valRTServicePrinter != valRTService)
                    {
                        Trace.Trc("Try to setting RT Date Service...");
                        parseOK = VatConverter.SetTRservice(FiscalDevice.MyInstance.MyConnection, rtFiscalCode, rtVatLab, custVatNum, valRTService.ToString("ddMMyyHHmmss"));
                    }
                }
            }

            if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (((FiscalDevice.MyInstance.TRType == "M" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04m) || (FiscalDevice.MyInstance.TRType == "I" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04m))))
            {
                cmdQry = string.Format("select rt_otp_firmware from rt_setup where id = 1");
                String firmwareOTP = string.Empty;
                firmwareOTP = DbHelper.SafeConvert.ToString(_bLogic.DB.ExecuteScalar(cmdQry));

                // Queries the firmware status. In the answer, the character at index 8 is parsed
                // as numConf, indices 9 to 13 give valFwVer and 14 to 17 give valFwBN, and a
                // numConf of 0 leads to the authentication attempt.
                String cmdStr = "92240000";
                String answer = "";

                FiscalDevice.MyInstance.MyConnection.SendFrame(cmdStr, out answer, 10000, Trl.T("Query Firmware Status"));

                if (answer != null && !answer.StartsWith("ERR"))
                {
                    int numConf = int.Parse(answer.Substring(8, 1));
                    var valFwVer = answer.Substring(9, 5);
                    var valFwBN = answer.Substring(14, 4);
                    if (numConf == 0)
                    {
                        Trace.Trc("Firmware no authenticated: '{0}' ", numConf);

                        if (!String.IsNullOrEmpty(firmwareOTP))
                        {
                            Trace.Trc("try to authenticate");

                            if (!String.IsNullOrEmpty(rtFiscalCode) && !String.IsNullOrEmpty(rtVatLab))
                            {
                                // Both name fields are fixed ten-character texts padded with
                                // spaces.
                                String companyRealName = "epson".PadRight(10, ' ').Substring(0, 10);
                                String companyTechnicalName = "epson".PadRight(10, ' ').Substring(0, 10);
                                if (!string.IsNullOrEmpty(valFwVer))
                                {
                                    if (!string.IsNullOrEmpty(valFwBN))
                                    {
                                        // The frame joins the command prefix, rtFiscalCode,
                                        // rtVatLab, the two names, a fixed code, the OTP padded or
                                        // cut to exactly 256 characters, and valFwVer and valFwBN
                                        // taken from the status answer.
                                        cmdStr = "9011" + rtFiscalCode + rtVatLab + companyRealName + companyTechnicalName + "0E01" + firmwareOTP.PadRight(256, ' ').Substring(0, 256) + valFwVer + valFwBN;
                                        answer = "";
                                        FiscalDevice.MyInstance.MyConnection.SendFrame(cmdStr, out answer, 15000, Trl.T("Firmware authenticated"));

                                        // An answer that starts with the command prefix counts as
                                        // accepted. The status is then queried again and numConf
                                        // re-read, to tell the operator whether authentication
                                        // took effect.
                                        if (answer != null && answer.StartsWith("9011"))
                                        {
                                            cmdStr = "92240000";
                                            answer = "";

                                            FiscalDevice.MyInstance.MyConnection.SendFrame(cmdStr, out answer, 10000, Trl.T("Query Firmware Status"));

                                            if (answer != null && !answer.StartsWith("ERR"))
                                            {
                                                numConf = int.Parse(answer.Substring(8, 1));
                                                valFwVer = answer.Substring(9, 5);
                                                valFwBN = answer.Substring(14, 4);
                                                if (numConf == 0)
                                                {
                                                    Trace.Trc("Firmware no authenticated: '{0}' ", numConf);
                                                    FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("firmware no authenticated"));
                                                }
                                                else
                                                {
                                                    Trace.Trc("firmware authenticate");
                                                    FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("firmware authenticated"));
                                                }
                                            }
                                            else
                                            {
                                                Trace.Trc("error on Query Firmware Status");
                                            }
                                        }
                                        else
                                        {
                                            Trace.Trc(Trl.T("error on firmware authentication"));
                                        }
                                    }
                                    else
                                    {
                                        Trace.Trc(Trl.T("fwBN null"));
                                    }

                                }
                                else
                                {
                                    Trace.Trc(Trl.T("fwVer null"));
                                }

                            }
                            else
                            {
                                Trace.Trc("technical tax code or  VAT number company technical eng. empty, exit");
                            }
                        }
                        else
                        {
                            Trace.Trc("No OTP in rt_setup.rt_otp_firmware");
                        }
                    }
                    else
                    {
                        Trace.Trc("Firmware authenticated: '{0}' ", numConf);
                    }
                }
                else
                {
                    Trace.Trc("error on query status firmware");
                }
            }

            // This VAT table check runs only when the device has no IP address; devices with an IP
            // are checked in PM_OnDataAvailable.
            if (String.IsNullOrEmpty(FiscalDevice.MyInstance.IPAddress))
            {
                int vatMapStatus = 0;
                Trace.Trc("Try to check Vat Table");
                flagCheckVats = true;
                vatMapStatus = VatConverter.CheckVatMap(_bLogic);
                if (vatMapStatus < 0)
                {
                    Trace.Trc("Wrong RT Table");
                    // The outputs are discarded, so the dailyOpen tested below is still the value
                    // from the status call near the start of this method.
                    FiscalDevice.MyInstance.isTR = FiscalTelematicRecorder.GetTRStatus(FiscalDevice.MyInstance.MyConnection, FiscalDevice.MyInstance.PrinterOperatorCode, out _, out _, out _, out _) && FiscalDevice.MyInstance.SubStatus != Enums.SubStatus.NotAvailable;
                    Trace.Trc("isTelematicRecorder: {0} dailyOpen {1}", FiscalDevice.MyInstance.isTR, dailyOpen);
                    if (dailyOpen)
                    {
                        // giornale aperto => problema!!!
                        if (FiscalDevice.MyInstance.isTR)
                        {
                            if (vatMapStatus == -1)
                            {
                                Trace.Trc("-------------------------------RT Table NULL, login not allowed------------------------------");
                                // not set RT Table, need daily close
                                Trace.Trc(Trl.T("RT Table null, push the botton RT Recover to rebuild RT table"));
                                FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("RT Table null, push the botton RT Recover to rebuild RT table"));
                                flagBtnRebuild = true;
                                // The only path that refuses the login. RT Recover can still be
                                // used, because HandleRTRecovering asks for an operator login
                                // itself when none is logged in.
                                loginValid = false;
                            }
                            else if (vatMapStatus == -2)
                            {
                                // not set RTTableDate
                                FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("Tabelle IVA incongruenti, contattare l'assistenza!!!"));
                            }
                            else if (vatMapStatus == -3)
                            {
                                foreach (KeyValuePair<int, DateTime?> pair in VatConverter.vatsTcposRTTableDate)
                                {
                                    // could be walking the list of vats for which the RT date has been exceeded.

                                    if (pair.Value <= DateTime.Now)
                                    {
                                        FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("Tabelle IVA incongruenti, contattare l'assistenza!!!"));
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // giornale chiuso => posso riprogrammare e basta, faccio lo zero report generale
                        Trace.Trc("-------------------------------Wrong RT Table, daily close Rebuild------------------------------");
                        VatConverter.RebuilIVAs(_bLogic);
                        FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("Tabelle IVA correttamente programmate"));
                        flagBtnRebuild = false;
                    }
                }
                flagCheckVats = false;

            }

        }
        /// <summary>
        /// Runs before a payment is added to an RT transaction. It refreshes VAT info and, on gated
        /// firmware, rejects a discount voucher mapped to Ticket when it would exceed
        /// rt_setup.rt_max_vouchers.
        /// </summary>
        void PM_OnBeforeAddPayment(DbPayment payment, ref bool discardPayment)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }

            if (discardPayment)
            {
                Trace.Trc("PM_OnBeforeAddPayment abort from another plugin");
                return;
            }
            if (FiscalDevice.MyInstance.isTR)
            {
                _bLogic.CurrentTransaction.SetRTVatInfos();
                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (((FiscalDevice.MyInstance.TRType == "M" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04m) || (FiscalDevice.MyInstance.TRType == "I" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04m))))
                {
                    if (payment.Type == DbPayment.PaymentType.DiscountVoucher)
                    {

                        if (FiscalDevice.rtPaymentType != null)
                        {

                            // TryGetValue yields the default 0 for payments missing from the map.
                            FiscalDevice.rtPaymentType.TryGetValue(payment.ID, out int paymentType);
                            if (paymentType == (int)Enums.RTPaymentsTypeEnum.Ticket)
                            {
                                string cmdQry = string.Format("select rt_max_vouchers from rt_setup where id = 1");
                                int rtMaxVouchers = 0;
                                rtMaxVouchers = DbHelper.SafeConvert.ToInt32(_bLogic.DB.ExecuteScalar(cmdQry));
                                Trace.Trc("PM_OnBeforeAddPayment rtMaxVouchers {0}", rtMaxVouchers);
                                // A limit of 0 or less, including a missing value, disables the
                                // check.
                                if (rtMaxVouchers > 0)
                                {
                                    var resultVouchers = _bLogic.CurrentTransaction.GetTransactionItems<TransPayment>(true);
                                    // Starts at 1 to count the voucher about to be added, which is
                                    // not in the transaction yet. Example: with a limit of 2 and
                                    // two Ticket vouchers present the count reaches 3 and the
                                    // payment is discarded; with one present it reaches 2 and is
                                    // allowed.
                                    int numVouchers = 1;
                                    foreach (var item in resultVouchers)
                                    {
                                        if (item.Data.Type == DbPayment.PaymentType.DiscountVoucher)
                                        {
                                            FiscalDevice.rtPaymentType.TryGetValue(item.Data.ID, out int paymentTypeRT);
                                            if (paymentTypeRT == (int)Enums.RTPaymentsTypeEnum.Ticket)
                                            {
                                                numVouchers++;
                                            }
                                        }

                                    }
                                    if (numVouchers > rtMaxVouchers)
                                    {
                                        discardPayment = true;
                                        _bLogic.MsgWarning(Trl.T("Raggiunto il numero massimo di ticket, rimuovo quest' ultimo"), int.MaxValue);
                                    }
                                }
                            }
                        }
                    }
                }

            }

        }

        /// <summary>
        /// Gatekeeper before a transaction is deleted, stornoed or modified on a telematic
        /// recorder. It refuses the operation when the VAT ventilation mode differs, when the
        /// printer cannot void the document, when a subsidy transaction would be partly stornoed,
        /// or when the total is negative. Otherwise it fills the static FiscalTelematicRecorder
        /// delete context, predicts the RT document number, and prints the voucher itself for
        /// credit-voucher causals.
        /// </summary>
        private void PM_OnBeforeDeleteModifyTransaction(Transaction transaction, TransactionResumeData.DeleteTypes deleteType, bool interactive, ref bool abortOperation)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }

            if (FiscalDevice.MyInstance.isTR)
            {
                if (abortOperation)
                {
                    Trace.Trc("PM_OnBeforeDeleteModifyTransaction abort from another plugin");
                    return;
                }
                // Compares the ventilation flag stored on the transaction at close
                // (PM_OnBeforeCloseTransaction) with the printer's current flag; a mismatch aborts
                // the operation.
                int flagVentilazione = DbHelper.SafeConvert.ToInt32(transaction.GetCustomField(fldNameFiscalRTVatVentilation));
                if (flagVentilazione != FiscalDevice.FlagVentilazione)
                {
                    Trace.Trc("PM_OnBeforeDeleteModifyTransaction abort from another plugin");
                    string warningMessage = string.Format("Regime di ventilazione della vendita diverso dal regime di ventilazione attuale della stampante\r\nLa stampante non può annullare il documento selezionato.", Environment.NewLine);
                    _bLogic.MsgWarning(warningMessage, int.MaxValue);
                    abortOperation = true;
                    return;
                }

                // For a direct invoice with no fiscal bill, a partial storno sets FlagNoPrint,
                // which is cleared after close, and a full storno or delete sets FlagNoNull.
                if (transaction.FiscalBillNum == 0 && transaction.InvoiceIsDirect == true && transaction.InvoiceNum != 0 && deleteType == TransactionResumeData.DeleteTypes.StornoPartialTransaction)
                {
                    FiscalDevice.FlagNoPrint = true;
                }
                if (transaction.FiscalBillNum == 0 && transaction.InvoiceIsDirect == true && transaction.InvoiceNum != 0 && (deleteType == TransactionResumeData.DeleteTypes.StornoTransaction || deleteType == TransactionResumeData.DeleteTypes.DeleteTransaction))
                {
                    FiscalDevice.FlagNoNull = true;
                }
                FiscalDevice.VoidAbleotherEJ = false;
                string txtMex = string.Empty;


                // Static delete context: the delete type, the serial number stored on the
                // transaction at close, and its lottery code.
                FiscalTelematicRecorder.deleteLotteryCodeOtherDGFE = String.Empty;

                FiscalTelematicRecorder.CurrentDeleteType = deleteType;
                FiscalTelematicRecorder.deleteSerialNumber = DbHelper.SafeConvert.ToString(transaction.GetCustomField(fldNameFiscalPrinterIdentNumber));
                FiscalTelematicRecorder.deleteLotteryCodeOtherDGFE = DbHelper.SafeConvert.ToString(transaction.GetCustomField(fldNameFiscalRTLotteryCode));

                // The voidability checks apply only to transactions that are not a split
                // destination.
                if (transaction.DestinationSplitNum == 0)
                {
                    // Without a closing number the document can be voided only if its stored
                    // serial starts with "99"; with no stored serial it is refused outright.
                    if (transaction.FiscalClosingNum == 0)
                    {
                        if (!String.IsNullOrEmpty(FiscalTelematicRecorder.deleteSerialNumber))
                        {
                            if (FiscalTelematicRecorder.deleteSerialNumber.Substring(0, 2) != "99")
                            {
                                txtMex = "La stampante non può annullare\r\nil documento selezionato.\r\n Documento non RT";
                                _bLogic.MsgWarning(txtMex, int.MaxValue);
                                abortOperation = true;
                                return;
                            }
                        }
                        else
                        {
                            txtMex = "La stampante non può annullare\r\nil documento selezionato.\r\n ClosingNum 0";
                            _bLogic.MsgWarning(txtMex, int.MaxValue);
                            abortOperation = true;
                            return;
                        }
                    }
                    // This range test depends on enum order: every DeleteTypes value numerically
                    // from DeleteTransaction to StornoTransaction takes this branch with mode 2.
                    // Partial storno and article removal reach the next branch, with mode 1, only
                    // when they fall outside that range.
                    if ((transaction.FiscalBillNum > 0 && transaction.FiscalClosingNum > 0) &&
                            (deleteType >= TransactionResumeData.DeleteTypes.DeleteTransaction &&
                            deleteType <= TransactionResumeData.DeleteTypes.StornoTransaction))
                    {
                        // Falls back to the connected printer's serial when the transaction stored
                        // none.
                        if (String.IsNullOrEmpty(FiscalTelematicRecorder.deleteSerialNumber))
                        {
                            FiscalTelematicRecorder.deleteSerialNumber = FiscalDevice.MyInstance.SerialNumber;
                        }
                        Boolean isVoidable = false;
                        string msgStr = string.Empty;
                        isVoidable = FiscalDevice.MyInstance.checkVoidable(transaction.FiscalClosingNum, transaction.FiscalBillNum, transaction.TransDate, 2, FiscalTelematicRecorder.deleteSerialNumber, out msgStr);
                        if (!isVoidable)
                        {
                            // If the check fails for the sale date, it is retried for the next day
                            // when checkDateFromMidnight(date, 1) holds, or for the previous day
                            // when checkDateFromMidnight(date, -1) holds. A failed retry, or
                            // neither condition, aborts with the printer's message.
                            if (FiscalDevice.MyInstance.checkDateFromMidnight(transaction.TransDate, 1))
                            {
                                isVoidable = FiscalDevice.MyInstance.checkVoidable(transaction.FiscalClosingNum, transaction.FiscalBillNum, transaction.TransDate.AddDays(1), 1, FiscalTelematicRecorder.deleteSerialNumber, out msgStr);
                                if (!isVoidable)
                                {
                                    txtMex = string.Format(Trl.T("La stampante non può annullare\r\nil documento selezionato.\r\n") + " {0}", msgStr);
                                    _bLogic.MsgWarning(txtMex, int.MaxValue);
                                    abortOperation = true;
                                    return;
                                }
                            }
                            else
                            {
                                if (FiscalDevice.MyInstance.checkDateFromMidnight(transaction.TransDate, -1))
                                {
                                    isVoidable = FiscalDevice.MyInstance.checkVoidable(transaction.FiscalClosingNum, transaction.FiscalBillNum, transaction.TransDate.AddDays(-1), 1, FiscalTelematicRecorder.deleteSerialNumber, out msgStr);
                                    if (!isVoidable)
                                    {
                                        txtMex = string.Format(Trl.T("La stampante non può annullare\r\nil documento selezionato.\r\n") + " {0}", msgStr);
                                        _bLogic.MsgWarning(txtMex, int.MaxValue);
                                        abortOperation = true;
                                        return;
                                    }
                                }
                                else
                                {
                                    txtMex = string.Format(Trl.T("La stampante non può annullare\r\nil documento selezionato.\r\n") + " {0}", msgStr);
                                    _bLogic.MsgWarning(txtMex, int.MaxValue);
                                    abortOperation = true;
                                    return;
                                }
                            }
                        }
                    }
                    else if ((deleteType == TransactionResumeData.DeleteTypes.StornoPartialTransaction ||
                            deleteType == TransactionResumeData.DeleteTypes.RemoveArticle) &&
                            (transaction.FiscalBillNum > 0 && transaction.FiscalClosingNum > 0))
                    {
                        if (String.IsNullOrEmpty(FiscalTelematicRecorder.deleteSerialNumber))
                        {
                            FiscalTelematicRecorder.deleteSerialNumber = FiscalDevice.MyInstance.SerialNumber;
                        }
                        Boolean isVoidable = false;
                        string msgStr = string.Empty;
                        isVoidable = FiscalDevice.MyInstance.checkVoidable(transaction.FiscalClosingNum, transaction.FiscalBillNum, transaction.TransDate, 1, FiscalTelematicRecorder.deleteSerialNumber, out msgStr);
                        if (!isVoidable)
                        {
                            if (FiscalDevice.MyInstance.checkDateFromMidnight(transaction.TransDate, 1))
                            {
                                isVoidable = FiscalDevice.MyInstance.checkVoidable(transaction.FiscalClosingNum, transaction.FiscalBillNum, transaction.TransDate.AddDays(1), 1, FiscalTelematicRecorder.deleteSerialNumber, out msgStr);
                                if (!isVoidable)
                                {
                                    txtMex = string.Format(Trl.T("La stampante non può annullare\r\nil documento selezionato.\r\n") + " {0}", msgStr);
                                    _bLogic.MsgWarning(txtMex, int.MaxValue);
                                    abortOperation = true;
                                    return;
                                }
                            }
                            else
                            {
                                if (FiscalDevice.MyInstance.checkDateFromMidnight(transaction.TransDate, -1))
                                {
                                    isVoidable = FiscalDevice.MyInstance.checkVoidable(transaction.FiscalClosingNum, transaction.FiscalBillNum, transaction.TransDate.AddDays(-1), 1, FiscalTelematicRecorder.deleteSerialNumber, out msgStr);
                                    if (!isVoidable)
                                    {
                                        txtMex = string.Format(Trl.T("La stampante non può annullare\r\nil documento selezionato.\r\n") + " {0}", msgStr);
                                        _bLogic.MsgWarning(txtMex, int.MaxValue);
                                        abortOperation = true;
                                        return;
                                    }
                                }
                                else
                                {
                                    txtMex = string.Format(Trl.T("La stampante non può annullare\r\nil documento selezionato.\r\n") + " {0}", msgStr);
                                    _bLogic.MsgWarning(txtMex, int.MaxValue);
                                    abortOperation = true;
                                    return;
                                }
                            }
                        }
                    }
                }
                // On gated firmware, a partial storno is refused for a subsidy transaction whose
                // total covers the subsidized amount.
                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (((FiscalDevice.MyInstance.TRType == "M" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04m) || (FiscalDevice.MyInstance.TRType == "I" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04m))))
                {
                    if (transaction.Subsidy != null && transaction.Total >= transaction.SubsidizedAmount)
                    {
                        if (deleteType == TransactionResumeData.DeleteTypes.StornoPartialTransaction)
                        {
                            FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("Impossible StornoPartialTransaction with Subsidy + other payment"));
                            abortOperation = true;
                            return;
                        }
                    }
                }
                if (transaction.Total < 0)
                {
                    FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("Impossible delete transaction with negative total amount"));
                    abortOperation = true;
                    return;
                }


                // Counts non-deleted articles, including excluded ones, unlike the live-article
                // counts elsewhere in the plugin.
                int countItem = 0;
                foreach (TransArticle transArticle in transaction.GetItems(typeof(TransArticle), true))
                {
                    if (transArticle.Deleted)
                    {
                        continue;
                    }
                    countItem++;
                }
                // Credit-voucher causals get no RT document number; any other transaction does, as
                // long as it has at least one article.
                if (transaction.ArticleCausal == null || (transaction.ArticleCausal != null && transaction.ArticleCausal.Causal.CausalType != DbArticleCausal.Types.CreditVoucher))
                {
                    if (countItem > 0)
                    {
                        // Predicts the storno's RT document number from the last bill number and
                        // the grand-total closing number plus one. Example: last bill 7 and
                        // closing 11 give "12-0007". For a full storno of a fiscal bill, both
                        // values are also kept in RT_VOID_* fields for the serializer.
                        int returnBillNum = FiscalDevice.MyInstance.GetLastBillNumber(true);
                        if (deleteType == TransactionResumeData.DeleteTypes.StornoTransaction && transaction.FiscalBillNum != 0)
                        {
                            transaction.SetCustomField("RT_VOID_FISCAL_BILL_NUM", returnBillNum);
                        }
                        int returnClosingNum;
                        decimal returnValG;
                        if (FiscalDevice.MyInstance.GetGrandTotal(out returnClosingNum, out returnValG))
                        {
                            returnClosingNum++;
                            if (deleteType == TransactionResumeData.DeleteTypes.StornoTransaction && transaction.FiscalBillNum != 0)
                            {
                                transaction.SetCustomField("RT_VOID_FISCAL_CLOSING_NUM", returnClosingNum);
                            }
                        }

                        string tempDocumentNumber = string.Format("{0}-{1}", Convert.ToString(returnClosingNum), Convert.ToString(returnBillNum).PadLeft(4, '0'));

                        transaction.SetCustomField(fldNameFiscalRTDocumentNumber, tempDocumentNumber);
                        if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (((FiscalDevice.MyInstance.TRType == "M" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04m) || (FiscalDevice.MyInstance.TRType == "I" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04m))))
                        {
                            List<TransPayment> payments = transaction.GetTransactionItems<TransPayment>(true);
                            int countPayment = payments.Count();
                            int paymentType = 0;
                            bool foundNonRiscossoSegueFattura = false;

                            foreach (TransPayment payment in payments) // of the transaction
                            {
                                if (FiscalDevice.rtPaymentType != null)
                                {
                                    if (!FiscalDevice.rtPaymentType.ContainsKey(payment.Data.ID))
                                    {
                                        continue;
                                    }
                                    paymentType = FiscalDevice.rtPaymentType[payment.Data.ID];

                                    if (paymentType == (int)Enums.RTPaymentsTypeEnum.NonRiscossoSegueFattura)
                                    {
                                        foundNonRiscossoSegueFattura = true;
                                    }
                                    if (paymentType == (int)Enums.RTPaymentsTypeEnum.ScontoAPagareBuoniMultiuso)
                                    {
                                        FiscalDevice.foundScontoAPagareBuoniMultiuso = true;
                                    }
                                    if (paymentType == (int)Enums.RTPaymentsTypeEnum.NonRiscosso)
                                    {
                                        FiscalDevice.foundNonRiscosso = true;
                                    }
                                }
                            }
                            // Copies the second-document number onto the current transaction,
                            // where the storno is being built.
                            if (transaction.Subsidy != null && transaction.Total >= transaction.SubsidizedAmount)
                            {
                                if (foundNonRiscossoSegueFattura && countPayment > 1)
                                {
                                    string tempDoc = Convert.ToString(transaction.GetCustomField(fldNameFiscalRTDocumentNumberPlus));
                                    _bLogic.CurrentTransaction.SetCustomField(fldNameFiscalRTDocumentNumberPlus, tempDoc);
                                }
                            }
                        }
                    }
                }
                // Makes sure the delete serial is set even for split destinations, which skipped
                // the checks above.
                if (String.IsNullOrEmpty(FiscalTelematicRecorder.deleteSerialNumber))
                {
                    FiscalTelematicRecorder.deleteSerialNumber = FiscalDevice.MyInstance.SerialNumber;
                }
                // Resets the split array; for a split destination it gets DestinationSplitNum + 1
                // slots, so 3 gives 4 entries.
                FiscalTelematicRecorder.array_split = null;
                FiscalTelematicRecorder.cont_dim_array_split = 0;
                if (transaction.DestinationSplitNum > 0)
                {
                    FiscalTelematicRecorder.cont_dim_array_split = transaction.DestinationSplitNum;
                    FiscalTelematicRecorder.array_split = new string[FiscalTelematicRecorder.cont_dim_array_split + 1];
                }
                // Credit-voucher causals print a voucher through the bill template here and
                // suppress the normal printout, while other causals get the default printout.
                if (transaction.ArticleCausal != null)
                {
                    if (transaction.ArticleCausal.Causal.CausalType == DbArticleCausal.Types.CreditVoucher)
                    {
                        // The delete type is recorded on the transaction; deletes other than
                        // storno reuse the operator and the starting timestamp as the delete
                        // cashier and time.
                        transaction.DeleteType = deleteType;
                        if (deleteType != TransactionResumeData.DeleteTypes.StornoTransaction)
                        {
                            transaction.DeleteCashierID = transaction.OperatorID;
                            transaction.TransDeleteTimestamp = transaction.BeginningTimestamp;
                        }
                        else
                        {
                            // For a full storno, the local variable is replaced by a negated copy
                            // and the voucher is printed from that copy. A null copy (customer
                            // amounts that cannot be stornoed) aborts the operation.
                            transaction = CreateStornoTransaction(transaction, deleteType, transaction.OperatorID);
                            if (transaction == null)
                            {
                                abortOperation = true;
                                return;
                            }
                        }


                        string printStr = _bLogic.SerializeToPrinter(transaction);
                        var templ = _bLogic.DB.GetTemplateByIDOrFile(_bLogic.DB.Till.BillTemplateID);
                        string printStrTemp = _bLogic.TransformXmlData(printStr, templ);
                        _bLogic.CoordinEvent(BLogic.BLogicEvents.PrintTransactionVoucher, printStrTemp);
                        transaction.ManualPrintoutSelected = DbPayment.PrintoutType.NoOutput;
                    }
                    else
                    {
                        transaction.ManualPrintoutSelected = default(DbPayment.PrintoutType);
                    }
                }
            }

        }

        /// <summary>
        /// Hands out strictly increasing timestamps for storno copies. If the last value is at or
        /// up to 10 seconds ahead of system time, it advances by one second; otherwise system time
        /// is used. Example: last 10:00:05 and now 10:00:05 give 10:00:06, and a second call gives
        /// 10:00:07; once now passes the last value, now is returned.
        /// </summary>
        internal DateTime GetTransactionTimestamp()
        {
            if (lastTransactionTimestamp >= _bLogic.SystemTime && (lastTransactionTimestamp - _bLogic.SystemTime).TotalSeconds < 10.0)
            {
                lastTransactionTimestamp = lastTransactionTimestamp.AddSeconds(1.0);
            }
            else
            {
                lastTransactionTimestamp = _bLogic.SystemTime;
            }
            return lastTransactionTimestamp;
        }

        /// <summary>
        /// Last value returned by GetTransactionTimestamp. It starts at DateTime.MinValue, so the
        /// first call returns system time.
        /// </summary>
        DateTime lastTransactionTimestamp;

        /// <summary>
        /// Builds a storno as a new, unsaved copy of the transaction. Numbers and signatures are
        /// reset, and the cashier comes from the given operator for article removal or otherwise
        /// from the current transaction. Taxes and guest count are negated, and signs are changed
        /// or partial-storno preparation applied before totals are recomputed. It returns null when
        /// the copy's customer (except VoucherCardPlus cards) cannot storno its amounts; on success
        /// the source is marked as stornoed by this till.
        /// </summary>
        private Transaction CreateStornoTransaction(Transaction transaction, TransactionResumeData.DeleteTypes StornoType, int stornoOperatorID)
        {
            Transaction transcopy;
            //
            // make a copy of the transaction data
            transcopy = (Transaction)transaction.GetACopy(true, false, true);

            // reset some data:
            transcopy.TransNum = 0; // will be set when transaction is closed
            // A fresh, increasing timestamp keeps two stornos created in quick succession from
            // sharing a date.
            transcopy.TransDate = GetTransactionTimestamp();
            transcopy.BookkeepingDate = _bLogic.CurrentTransaction.BookkeepingDate;
            if (stornoOperatorID != 0 && StornoType == TransactionResumeData.DeleteTypes.RemoveArticle)
            {
                transcopy.CashierID = stornoOperatorID;
            }
            else if (_bLogic.CurrentTransaction.OperatorID != 0)
            {
                transcopy.CashierID = _bLogic.CurrentTransaction.OperatorID;
            }
            transcopy.PrintCount = 0;
            transcopy.PreprintCount = 0;
            transcopy.FiscalBillNum = 0;
            transcopy.InvoiceNum = 0;
            transcopy.ReceiptNum = 0;
            transcopy.SplitNum = 0;
            transcopy.PrePrintSignatures = null;
            transcopy.RePrintSignatures = null;
            transcopy.ExpNoteSignatures = null;
            transcopy.SignatureDataInvoice = new Transaction.SignatureData();
            transcopy.AutomaticallySetFiscalReturnComponents(transaction, StornoType);
            // The copy points back to its source by date, till, till code, number and split.
            transcopy.StornoDetails = new StornoDetail(StornoDetail.TransactionStornoType.SourceTransaction, transaction.TransDate, transaction.TillID, _bLogic.DB.GetAllTillByID(transaction.TillID).Code, transaction.TransNum, transaction.SplitNum);

            // Negate all taxes...
            if (transcopy.VatDetails != null)
            {
                // VAT details negate only GrossAmount, while tax details negate the taxable
                // amount, tax amount and quantity.
                foreach (VatDetail vd in transcopy.VatDetails)
                {
                    vd.GrossAmount = vd.GrossAmount * -1;
                }
            }
            if (transcopy.TransactionTaxes != null)
            {
                foreach (TaxDetail td in transcopy.TransactionTaxes)
                {
                    td.TaxableAmount = td.TaxableAmount * -1;
                    td.TaxAmount = td.TaxAmount * -1;
                    td.TaxQuantity = td.TaxQuantity * -1;
                }
            }

            // A positive guest count becomes negative (4 becomes -4); zero or negative counts
            // become 0.
            if (transcopy.GuestsNum > 0)
            {
                transcopy.GuestsNum = -transcopy.GuestsNum;
            }
            else
            {
                transcopy.GuestsNum = 0;
            }
            if (transcopy.TaxTotal != null)
            {
                transcopy.TaxTotal *= -1;
            }

            // Verifico che la copia può effettivamente essere stornata.
            if (transcopy.Customer != null && transcopy.Customer.CardType != DbCustomer.Types.VoucherCardPlus && !transcopy.Customer.DoStornoAmounts())
            {
                return null;
            }

            // Tutti gli articoli in transcopy hanno quantity positiva per renderne 
            // effettivi i valori negativi occorre commutare i segni di tutti gli articoli
            if (StornoType == TransactionResumeData.DeleteTypes.StornoPartialTransaction)
            {
                transcopy.PrepareForPartialStorno();
            }
            else
            {
                transcopy.ChangeSign();
            }

            // Totals are taken from the sign-changed items without a full recalculation.
            transcopy.CalculateAndOverwriteTransTotalsWithoutRecalc();

            //
            // store in source transaction that it was stornoed with the new copy's transaction number:
            // lo svolgimento corretto e' scrittura record in log stornos e trans_stornos in database centrale, ma non serve per le stampe); 
            transaction.StornoDetails = new StornoDetail(StornoDetail.TransactionStornoType.StornoTransaction, transcopy.TransDate, _bLogic.DB.Till.ID, _bLogic.DB.Till.Code, transaction.TransNum, transaction.SplitNum);
            // resituisco la transcaction pulita
            return transcopy;
        }

        /// <summary>
        /// Runs after a delete or storno. On a telematic recorder it clears the stored payment
        /// hashes of the resume data. On gated firmware it links a subsidy second-document storno
        /// to its original in trans_rt_fiscal_docs and, for a stornoed direct invoice on fiscal
        /// bill 1, starts a thread that clears the fiscal bill data once the transaction reaches
        /// the central database.
        /// </summary>
        private void PM_OnAfterDeleteModifyTransaction(Transaction transaction, TransactionResumeData.DeleteTypes deleteType, bool interactive)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            if (transaction != null && transaction.ResumeInformation != null && FiscalDevice.MyInstance is FiscalTelematicRecorder)
            {
                foreach (TransactionResumeData trd in transaction.ResumeInformation)
                {
                    trd.PaymentsHash = null;
                }
            }
            if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (((FiscalDevice.MyInstance.TRType == "M" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04m) || (FiscalDevice.MyInstance.TRType == "I" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04m))))
            {
                List<TransPayment> payments = transaction.GetTransactionItems<TransPayment>(true);
                int countPayment = payments.Count();
                int paymentType = 0;
                bool foundNonRiscossoSegueFattura = false;

                foreach (TransPayment payment in payments) // of the transaction
                {
                    if (FiscalDevice.rtPaymentType != null)
                    {
                        if (!FiscalDevice.rtPaymentType.ContainsKey(payment.Data.ID))
                        {
                            continue;
                        }
                        paymentType = FiscalDevice.rtPaymentType[payment.Data.ID];

                        if (paymentType == (int)Enums.RTPaymentsTypeEnum.NonRiscossoSegueFattura)
                        {
                            foundNonRiscossoSegueFattura = true;
                        }

                    }
                }
                // Absolute values are compared because a storno's total and subsidized amount are
                // negative. Example: a total of -20 and a subsidized amount of -15 compare as 20
                // >= 15 and pass.
                if (transaction.Subsidy != null && Math.Abs(transaction.Total) >= Math.Abs(transaction.SubsidizedAmount))
                {
                    if (foundNonRiscossoSegueFattura && countPayment > 1)
                    {
                        // Splits the storno's document number as elsewhere ("12-0007" gives bill
                        // 7, closing 12). FiscalReturnID is split on '#' with the closing number
                        // first, so "11#5" is rejoined as "11-0005" to find the original's row.
                        string tempDoc = DbHelper.SafeConvert.ToString(transaction.GetCustomField(fldNameFiscalRTDocumentNumber));
                        int closeFDcode = DbHelper.SafeConvert.ToInt32(tempDoc.Substring(tempDoc.Length - 4));
                        int closeFDprg = DbHelper.SafeConvert.ToInt32(tempDoc.Substring(0, tempDoc.Length - 5));

                        string[] retSplit = transaction.FiscalReturnID.Split('#');
                        int closeFDprgCur = DbHelper.SafeConvert.ToInt32(retSplit[0]);
                        int closeFDcodeCur = DbHelper.SafeConvert.ToInt32(retSplit[1]);

                        string cmdSqlTransFiscal = string.Format("UPDATE trans_rt_fiscal_docs SET rt_void_fiscal_closing_num = {0}, rt_void_fiscal_bill_num = {1}  WHERE rt_document_number = '{2}' ", closeFDprg, closeFDcode, Convert.ToString(closeFDprgCur) + "-" + Convert.ToString(closeFDcodeCur).PadLeft(4, '0'));
                        DbComplexRecord cmcr = new DbComplexRecord();
                        cmcr.PreStatements.Add(cmdSqlTransFiscal);
                        _bLogic.DB.InsertComplexRecord(cmcr);

                    }
                }

                if (FiscalDevice.MyInstance.InvoicesEnabled &&
                    FiscalDevice.MyInstance.DirectInvoicesEnabled &&
                    transaction.FiscalBillNum == 1 &&
                    transaction.InvoiceIsDirect == true &&
                    transaction.InvoiceNum == 0 &&
                    deleteType == TransactionResumeData.DeleteTypes.StornoTransaction)
                {
                    // The thread works on a copy, so later changes to the live transaction do not
                    // affect the update.
                    Transaction copyTransaction = (Transaction)transaction.GetACopy(true, false, true);
                    // Clear the fiscal bill data of the stored transaction on a separate thread,
                    // once the transaction has reached the database
                    System.Threading.Thread transactionFiscalBillUpdater = new System.Threading.Thread(delegate (object unUsed)
                    {
                        UpdateTransactionFiscalBill(copyTransaction);
                    });
                    transactionFiscalBillUpdater.Start();
                }
            }
        }
        /// <summary>
        /// Polls every 500 ms until a row with the transaction's GUID and number exists in the
        /// central database, then queues an UPDATE that sets fiscal_bill and fiscal_closing_num to
        /// null. Query errors are traced and polling continues. When the database is offline the
        /// wait ends at once and the update is queued directly.
        /// </summary>
        private void UpdateTransactionFiscalBill(Transaction transaction)
        {
            // Wait until the transaction has been stored in the database
            bool found = false;
            while (!found)
            {
                Trace.Trc("Update fiscall_bill, fiscal_closing_num null on Transactions");
                System.Threading.Thread.Sleep(500);
                if (_bLogic.DB.Online)
                {
                    string query = String.Format("SELECT id FROM transactions WHERE guid = {0} AND trans_num = {1} ",
                                                    SqlHelper.Quote(transaction.GUID),
                                                    transaction.TransNum);
                    try
                    {
                        System.Data.DataTable dt = _bLogic.DB.CentralDbSelectDataTable(query);
                        found = dt.Rows.Count > 0;
                        Trace.Trc("Update credit note info on transactions - RowCount " + dt.Rows.Count);
                    }
                    catch (Exception e)
                    {
                        Trace.Trc("error updating transactions info for guid {0}", transaction.GUID);
                        Trace.Trc(e.Message);
                        Trace.Trc(e.StackTrace);
                    }
                }
                else
                {
                    found = true;
                }
            }

            System.Text.StringBuilder qry = new System.Text.StringBuilder();
            qry.Append(" UPDATE transactions SET fiscal_bill = null, fiscal_closing_num = null ");
            qry.AppendFormat("WHERE guid = {0} AND trans_num = {1}",
                            SqlHelper.Quote(transaction.GUID),
                            transaction.TransNum);
            Trace.Trc(qry.ToString());
            DbComplexRecord cr = new DbComplexRecord();
            cr.PreStatements.Add(qry.ToString());
            _bLogic.DB.InsertComplexRecord(cr);
        }
        /// <summary>
        /// The invoice path is open only outside France, with an invoice template on the till and
        /// with both invoices and direct invoices enabled on the device.
        /// </summary>
        bool InvoiceButtonEnabled
        {
            get
            {
                return (int)_bLogic.DB.SystemParameters.Country != CountryCodeFrance &&
                _bLogic.DB.Till.InvoiceTemplateID != 0 && FiscalDevice.MyInstance != null
                && FiscalDevice.MyInstance.InvoicesEnabled && FiscalDevice.MyInstance.DirectInvoicesEnabled;
            }
        }

        /// <summary>
        /// Reacts to key presses before the standard handling. Most branches only prepare RT data
        /// and leave processed false so the normal action still runs; refused voids and RT Recover
        /// set processed to stop it.
        /// </summary>
        protected void PM_OnBeforeKeyPress(KeyData key, ref bool processed)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }

            if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotAvailable)
            {
                return;
            }
            if (processed)
            {
                // already processed
                return;
            }
            switch (key.FunctionCode)
            {
                case KeyType.Total: // TOTAL
                    if (FiscalDevice.MyInstance.isTR)
                    {
                        _bLogic.CurrentTransaction.SetRTVatInfos();
                        _bLogic.CurrentTransaction.SetRTPrepaymentInfos();
                        DbPayment.PrintoutType printOut = _bLogic.GetCurrentPrintout(_bLogic.CurrentTransaction);
                        // When the printout will be an invoice, the lottery code field and its
                        // item are removed and a warning is shown.
                        if (printOut == DbPayment.PrintoutType.Invoice && InvoiceButtonEnabled)
                        {
                            if (!string.IsNullOrEmpty(DbHelper.SafeConvert.ToString(_bLogic.CurrentTransaction.GetCustomField(fldNameFiscalRTLotteryCode))))
                            {
                                string tempLotteryCode = string.Empty;
                                tempLotteryCode = DbHelper.SafeConvert.ToString(_bLogic.CurrentTransaction.GetCustomField(fldNameFiscalRTLotteryCode));
                                var transactionLotteryCode = new LotteryClass.TransLotteryCode(tempLotteryCode);
                                _bLogic.MsgWarning(Trl.T("Il codice lotteria verrà rimosso"), int.MaxValue);
                                _bLogic.CurrentTransaction.DeleteCustomField(fldNameFiscalRTLotteryCode);
                                _bLogic.CurrentTransaction.DeleteItem(transactionLotteryCode);
                                _bLogic.RefreshTransactionItems();
                            }
                        }
                    }
                    break;

                case KeyType.TransactionVoid: // TRANSACTION VOID
                    if (FiscalDevice.MyInstance.isTR)
                    {
                        _bLogic.CurrentTransaction.SetRTVatInfos();
                        _bLogic.CurrentTransaction.SetRTPrepaymentInfos();

                        if (_bLogic.CurrentTransaction.Pricelevel == null)
                        {
                            _bLogic.CurrentTransaction.Pricelevel = _bLogic.DB.GetPricelevelByID(_bLogic.DB.Till.DefaultPricelevelID);
                        }
                        // A void in return mode first asks for the original document (closing,
                        // number, type, date) through LotteryRetryOrigTrans. A result of 2 reports
                        // a recorder file error and consumes the key.
                        if (FiscalDevice.FlagArticleNegative)
                        {
                            LotteryRetryOrigTrans frmRetry = new LotteryRetryOrigTrans();
                            string closeFDcode = string.Empty;
                            string closeFDprg = string.Empty;
                            string docType = string.Empty;
                            string docDate = string.Empty;
                            int returnVal = 0;
                            returnVal = frmRetry.OpenForm(_bLogic, FiscalDevice.MyInstance, ref closeFDprg, ref closeFDcode, ref docType, ref docDate);
                            if (returnVal == 2)
                            {
                                //errore file TR
                                _bLogic.MsgWarning(Trl.T("La stampante non può annullare\r\nil documento selezionato.\r\n"), int.MaxValue);
                                processed = true;
                                break;

                            }
                            if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (((FiscalDevice.MyInstance.TRType == "M" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04m) || (FiscalDevice.MyInstance.TRType == "I" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04m))))
                            {
                                // passare alla stampante il buon numero di scontrino
                                if (String.IsNullOrEmpty(closeFDprg))
                                {
                                    // Empty fields default to "0000". The types POS, VR and ND are
                                    // padded with spaces to the length of the printer serial, so a
                                    // 10-character serial turns "VR" into 10 characters.
                                    closeFDprg = "0000";
                                }
                                if (String.IsNullOrEmpty(closeFDcode))
                                {
                                    closeFDcode = "0000";
                                }
                                if (docType == "POS" || docType == "VR" || docType == "ND")
                                {
                                    docType = docType.PadRight(FiscalDevice.MyInstance.SerialNumber.Length, ' ');
                                }
                            }
                            bool isVoidable = false;
                            string msgStr = string.Empty;
                            DateTime tempDate;
                            // docDate is expected as ddMMyyyy; if parsing fails, tempDate stays
                            // DateTime.MinValue and is passed on as it is.
                            DateTime.TryParseExact(docDate, "ddMMyyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out tempDate);
                            isVoidable = FiscalDevice.MyInstance.checkVoidable(DbHelper.SafeConvert.ToInt32(closeFDprg), DbHelper.SafeConvert.ToInt32(closeFDcode), tempDate, 1, docType, out msgStr);
                            if (!isVoidable)
                            {
                                string warningMessage = string.Format(Trl.T("La stampante non può annullare\r\nil documento selezionato.\r\n") + " {0}", msgStr);
                                _bLogic.MsgWarning(warningMessage, int.MaxValue);
                                processed = true;
                                break;
                            }
                            // The original document reference is stored as
                            // closing#number#type#date on the current transaction.
                            _bLogic.CurrentTransaction.SetCustomField(fldNameFiscalRTVoid, String.Format("{0}#{1}#{2}#{3}", closeFDprg, closeFDcode, docType, docDate));

                        }

                    }
                    break;

                case KeyType.MoneyOutput: // MONEY OUTPUT
                    if (FiscalDevice.MyInstance.isTR)
                    {
                        _bLogic.CurrentTransaction.SetRTPrepaymentInfos();

                        if (_bLogic.CurrentTransaction.Pricelevel == null)
                        {
                            _bLogic.CurrentTransaction.Pricelevel = _bLogic.DB.GetPricelevelByID(_bLogic.DB.Till.DefaultPricelevelID);
                        }
                    }
                    break;
                case KeyType.PaymentType:   // PAYMENT TYPE
                case KeyType.StoreEntry: // STORE ENTRY
                case KeyType.CashMovement: // CASH MOVEMENT
                    if (FiscalDevice.MyInstance.isTR)
                    {
                        // Clears the server-side RT VAT info for these keys, unlike the Total and
                        // void keys, which refresh it.
                        _bLogic.CurrentTransaction.ClearServerRTVatInfos();
                    }
                    break;
                case KeyType.Return: // RETURN
                    if (FiscalDevice.MyInstance.isTR)
                    {
                        // Return mode toggles only while no live negative article exists, so once
                        // returns are entered the mode can be left only by deleting them
                        // (PM_OnAfterDeleteItem). Example: on an empty sale, one press turns it on
                        // and a second turns it off; after a -5 article is added, pressing changes
                        // nothing.
                        int countItem = 0;
                        foreach (TransArticle transArticle in _bLogic.CurrentTransaction.GetItems(typeof(TransArticle), true))
                        {
                            if (transArticle.Deleted || transArticle.Excluded)
                            {
                                continue;
                            }
                            if (transArticle.TotalPrice < 0)
                            {
                                countItem++;
                            }
                        }
                        if (countItem == 0)
                        {
                            FiscalDevice.FlagArticleNegative = !FiscalDevice.FlagArticleNegative;
                        }
                    }
                    break;
                case KeyType.CheckService: // RT recovery
                    if (flagBtnRebuild)
                    {
                        HandleRTRecovering(ref processed);
                    }
                    break;
                case KeyType.FunctionKey:
                    int functionParameter = key.FunctionParameter;
                    // Function key 394 runs HandleFuncCloseFiscalPrinter; HandleRTRecovering
                    // raises this same key itself before rebuilding the VAT table.
                    if (functionParameter == 394)
                    {
                        HandleFuncCloseFiscalPrinter();
                    }

                    break;

                case KeyType.LotteryCode: // LotteryCode
                    if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.InService)
                    {
                        if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (((FiscalDevice.MyInstance.TRType == "M" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.01m) || (FiscalDevice.MyInstance.TRType == "I" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.01m))))
                        {


                            frmLotteryCode = null;
                            frmLotteryCode = new LotteryCode();
                            frmLotteryCode.Bounds = UserInterfaceHelper.ApplicationArea;
                            string tempCode = string.Empty;
                            LotteryClass.TransLotteryCode oldItem = null;
                            // At most one live lottery item is used. Its code is read back by
                            // stripping the "LotteryCode: " prefix from the description, so the
                            // item's description has to keep that prefix.
                            LotteryClass.TransLotteryCode tLC = _bLogic.CurrentTransaction.GetItems(typeof(LotteryClass.TransLotteryCode), true).Cast<LotteryClass.TransLotteryCode>().FirstOrDefault(x => !x.Deleted);
                            if (tLC != null)
                            {
                                tempCode = tLC.Description.Substring("LotteryCode: ".Length);
                                oldItem = tLC;
                            }
                            int result = 0;
                            // A result of 1 replaces any existing code with the new one (both item
                            // and custom field), and 2 removes the existing code; other results
                            // change nothing.
                            result = frmLotteryCode.OpenForm(_bLogic, ref tempCode);
                            if (result == 1)
                            {
                                if (!string.IsNullOrEmpty(tempCode))
                                {
                                    if (oldItem != null)
                                    {
                                        _bLogic.CurrentTransaction.DeleteItem(oldItem);
                                        _bLogic.RefreshTransactionItems();
                                        _bLogic.CurrentTransaction.DeleteCustomField(fldNameFiscalRTLotteryCode);
                                    }

                                    LotteryClass.TransLotteryCode concreteTransLotteryCode = new LotteryClass.TransLotteryCode(tempCode);

                                    _bLogic.CurrentTransaction.AddItem(concreteTransLotteryCode);
                                    _bLogic.RefreshTransactionItems();
                                    _bLogic.CurrentTransaction.SetCustomField(fldNameFiscalRTLotteryCode, tempCode);
                                }
                            }
                            else if (result == 2)
                            {
                                if (oldItem != null)
                                {
                                    _bLogic.CurrentTransaction.DeleteCustomField(fldNameFiscalRTLotteryCode);
                                    _bLogic.CurrentTransaction.DeleteItem(oldItem);
                                    _bLogic.RefreshTransactionItems();
                                }
                            }
                        }
                        else
                        {
                            _bLogic.MsgWarning(Trl.T("Versione firmware stampante non valida.\nLa versione minima necessaria é la 10.01 o 6.01 (native),\nla versione attuale é " + FiscalDevice.MyInstance.CpuSwRelease), 30);
                        }
                    }
                    else
                    {
                        _bLogic.MsgWarning(Trl.T("To play the lottery the status of the printer must be IN SERVICE, please check"), 30);
                    }
                    frmLotteryCode = null;
                    break;
                case KeyType.NoLotteryCode: // NoLotteryCode
                    break;
                case KeyType.Ereceipt: // EREceipt
                    if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.InService)
                    {
                        if (FiscalDevice.MyInstance.TRType == "I" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 8.00m)
                        {
                            frmEReceipt = null;
                            frmEReceipt = new EReceiptForm();
                            frmEReceipt.Bounds = UserInterfaceHelper.ApplicationArea;
                            string tempCode = string.Empty;
                            EReceiptClass.TransEReceipt oldItem = null;
                            EReceiptClass.TransEReceipt tEC = _bLogic.CurrentTransaction.GetItems(typeof(EReceiptClass.TransEReceipt), true).Cast<EReceiptClass.TransEReceipt>().FirstOrDefault(x => !x.Deleted);

                            if (tEC != null)
                            {
                                tempCode = tEC.Description.Substring("EReceiptCode: ".Length);
                                oldItem = tEC;
                            }
                            int result = 0;
                            result = frmEReceipt.OpenForm(_bLogic, ref tempCode);
                            if (result == 1)
                            {
                                // A value that is neither a valid e-mail nor a phone number turns
                                // the result into 3, which matches neither branch below, so
                                // nothing changes.
                                if (!FiscalDevice.EmailIsValid(tempCode) && !FiscalDevice.IsPhoneNumber(tempCode))
                                {
                                    _bLogic.MsgWarning(Trl.T("Inserimento anomalo"), 30);
                                    result = 3;
                                }
                            }
                            if (result == 1)
                            {
                                if (!string.IsNullOrEmpty(tempCode))
                                {
                                    if (oldItem != null)
                                    {
                                        _bLogic.CurrentTransaction.DeleteItem(oldItem);
                                        _bLogic.RefreshTransactionItems();
                                        _bLogic.CurrentTransaction.DeleteCustomField(fldNameFiscalRTEReceipt);
                                    }

                                    EReceiptClass.TransEReceipt concreteTransEReceipt = new EReceiptClass.TransEReceipt(tempCode);

                                    _bLogic.CurrentTransaction.AddItem(concreteTransEReceipt);
                                    _bLogic.RefreshTransactionItems();
                                    _bLogic.CurrentTransaction.SetCustomField(fldNameFiscalRTEReceipt, tempCode);
                                }
                            }
                            else if (result == 2)
                            {
                                if (oldItem != null)
                                {
                                    _bLogic.CurrentTransaction.DeleteCustomField(fldNameFiscalRTEReceipt);
                                    _bLogic.CurrentTransaction.DeleteItem(oldItem);
                                    _bLogic.RefreshTransactionItems();
                                }
                            }
                        }
                        else
                        {
                            _bLogic.MsgWarning(Trl.T("Versione firmware stampante non valida.\nLa versione minima necessaria é la 8.00 (native),\nla versione attuale é " + FiscalDevice.MyInstance.CpuSwRelease), 30);
                        }
                    }
                    else
                    {
                        _bLogic.MsgWarning(Trl.T("To use ereceipt the status of the printer must be IN SERVICE, please check"), 30);
                    }
                    frmEReceipt = null;
                    break;
            }
        }

        /// <summary>
        /// Reads the grand total, refunds and voids, clamped at 0 as in the day shift close, and
        /// fetches XML data on gated firmware. It then saves the RT summary with turnover and
        /// return amounts queried from the device for the current bookkeeping date. Nothing is
        /// written to a shift.
        /// </summary>
        private void HandleFuncCloseFiscalPrinter()
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            if (FiscalDevice.MyInstance.MainStatus == Enums.MainStatus.NotAvailable)
            {
                return;
            }
            int returnClosingNum = 0;
            decimal returnValG = 0;
            decimal returnValRefunds = 0;
            decimal returnValVoids = 0;
            if (_bLogic != null)
            {
                FiscalDevice.endOfDayClosing = true;
                if (FiscalDevice.MyInstance.GetGrandTotal(out returnClosingNum, out returnValG))
                {
                    if (returnValG < 0)
                    {
                        returnValG = 0;
                    }
                }
                if (FiscalDevice.MyInstance.GetGrandTotalRefunds(out returnValRefunds))
                {
                    if (returnValRefunds < 0)
                    {
                        returnValRefunds = 0;
                    }
                }
                if (FiscalDevice.MyInstance.GetGrandTotalVoids(out returnValVoids))
                {
                    if (returnValVoids < 0)
                    {
                        returnValVoids = 0;
                    }
                }
                if (FiscalDevice.FiscalTotalVoids < 0)
                {
                    FiscalDevice.FiscalTotalVoids = 0;
                }
            }
            if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (((FiscalDevice.MyInstance.TRType == "M" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04m) || (FiscalDevice.MyInstance.TRType == "I" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04m))))
            {
                FiscalDevice.MyInstance.GetDataXML();
            }
            FiscalDevice.MyInstance.SaveRTInfo(_bLogic.DB, returnValG, returnClosingNum, returnValRefunds,FiscalDevice.MyInstance.QueryFiscalTurnover(), FiscalDevice.MyInstance.QueryReturnTransactionsAmount(), FiscalDevice.FiscalTotalVoids, returnValVoids, _bLogic.BookkeepingDate);
            FiscalDevice.endOfDayClosing = false;
        }
        /// <summary>
        /// RT Recover action. It gets an operator, prompting for a login when none is logged in,
        /// and if that operator has FiscalManagement permission it runs the fiscal closing save
        /// through function key 394, rebuilds the VAT table and clears flagBtnRebuild. processed is
        /// set in every case, so the key does nothing else.
        /// </summary>
        private void HandleRTRecovering(ref bool processed)
        {
            Trace.Trc("HandleRTRecovering START");
            bool relogin = _bLogic.CurrentOperator == null;
            BLogic.GetOperatorLoginResult result = BLogic.GetOperatorLoginResult.Valid;
            DbOperator op;
            if (relogin)
            {
                String opName;
                result = _bLogic.GetOperatorLogin(out op, out opName);
            }
            else
            {
                op = _bLogic.CurrentOperator;
            }
            // When no operator is obtained, nothing runs, but the key is still consumed.
            if (op != null)
            {
                if (_bLogic.CheckPermission(op, "FiscalManagement"))
                {
                    KeyData keyData = new KeyData(KeyType.FunctionKey, 394);
                    _bLogic.ProcessKey(keyData);
                    VatConverter.RebuilIVAs(_bLogic);
                    flagBtnRebuild = false;
                    FiscalDevice.MyInstance.InternalOwner.MsgInfo(Trl.T("Tabelle IVA correttamente programmate"));
                }
                else
                {
                    _bLogic.MsgWarning(Trl.T("You are not allowed to execute this function"), int.MaxValue);
                }
            }

            processed = true;
            Trace.Trc("HandleRTRecovering END");

        }
        /// <summary>
        /// Runs after an item is added to an RT transaction. Articles refresh VAT info once
        /// payments exist, while prepayments and payments refresh prepayment info. On gated
        /// firmware, a payment may be removed for exceeding the Ticket limit or reduced by the
        /// precollected subsidy rule.
        /// </summary>
        private void PM_OnAfterAddItem(TransItem item)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            if (FiscalDevice.MyInstance.isTR)
            {
                if (item is TransArticle)
                {
                    if (item.OwnerTransaction.GetPayments().Length != 0)
                    {
                        item.OwnerTransaction.SetRTVatInfos();
                    }
                }
                else if (item is TransPrepayment)
                {
                    item.OwnerTransaction.SetRTPrepaymentInfos();
                }
                else if (item is TransPayment)
                {

                    item.OwnerTransaction.SetRTPrepaymentInfos();

                    /*  controlla vouchers non validi */

                    if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (((FiscalDevice.MyInstance.TRType == "M" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04m) || (FiscalDevice.MyInstance.TRType == "I" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04m))))
                    {
                        TransPayment payment = item as TransPayment;
                        if (payment.Data.Type == DbPayment.PaymentType.DiscountVoucher)
                        {

                            if (FiscalDevice.rtPaymentType != null)
                            {

                                FiscalDevice.rtPaymentType.TryGetValue(payment.Data.ID, out int paymentType);
                                if (paymentType == (int)Enums.RTPaymentsTypeEnum.Ticket)
                                {
                                    string cmdQry = string.Format("select rt_max_vouchers from rt_setup where id = 1");
                                    int rtMaxVouchers = 0;
                                    rtMaxVouchers = DbHelper.SafeConvert.ToInt32(_bLogic.DB.ExecuteScalar(cmdQry));
                                    Trace.Trc("PM_OnBeforeAddPayment rtMaxVouchers {0}", rtMaxVouchers);
                                    if (rtMaxVouchers > 0)
                                    {
                                        var resultVouchers = _bLogic.CurrentTransaction.GetTransactionItems<TransPayment>(true);
                                        // Starts at 0 because the new payment is already in the
                                        // transaction, whereas PM_OnBeforeAddPayment starts at 1
                                        // for the same limit. Example: with a limit of 2, a third
                                        // Ticket gives 3 > 2, so it is removed and the totals are
                                        // recalculated.
                                        int numVouchers = 0;
                                        foreach (var item2 in resultVouchers)
                                        {
                                            if (item2.Data.Type == DbPayment.PaymentType.DiscountVoucher)
                                            {
                                                FiscalDevice.rtPaymentType.TryGetValue(item2.Data.ID, out int paymentTypeRT);
                                                if (paymentTypeRT == (int)Enums.RTPaymentsTypeEnum.Ticket)
                                                {
                                                    numVouchers++;
                                                }
                                            }

                                        }
                                        if (numVouchers > rtMaxVouchers)
                                        {
                                            _bLogic.MsgWarning(Trl.T("Raggiunto il numero massimo di ticket, rimuovo quest' ultimo"), int.MaxValue);
                                            _bLogic.CurrentTransaction.RemoveItem(payment);
                                            _bLogic.CurrentTransaction.CalculateTransTotal();
                                            _bLogic.RefreshTransactionItems();
                                            return;
                                        }
                                    }
                                }
                            }
                        }
                        // Applies only to subsidy cards in PrecollectedValue mode that are
                        // precollected.
                        if (_bLogic.CurrentTransaction.Customer != null && (_bLogic.CurrentTransaction.Customer.CardType == DbCustomer.Types.Subsidy) && _bLogic.CurrentTransaction.Customer.Data.CurrentPrepayMode == PrepayMode.PrecollectedValue && _bLogic.CurrentTransaction.Customer.IsPreCollected)
                        {
                            decimal totalVatVoucherPlusAmount = _bLogic.PPM.CalculatePreCollectedVatPaymentAmount(_bLogic.CurrentTransaction);

                            _bLogic.CurrentTransaction.Subsidy?.DistributeSubsidy();
                            List<TransArticle> allArticles = _bLogic.CurrentTransaction.GetTransactionItems<TransArticle>(true);
                            decimal sumOfAllItemsWithVatPercantageMaggiorata = 0;

                            decimal PrepayRechargeVAT = 0;
                            DbVat newVatMassimo = null;
                            // A PrepayRechargeVatID of 0 leaves the recharge VAT at 0, so only 0%
                            // articles enter the sum.
                            if (_bLogic.DB.Shop.PrepayRechargeVatID != 0)
                            {
                                newVatMassimo = _bLogic.DB.GetVatByID(_bLogic.DB.Shop.PrepayRechargeVatID, _bLogic.BookkeepingDate);
                                PrepayRechargeVAT = newVatMassimo != null ? newVatMassimo.Percent : 0.0m;
                            }
                            // Sums the live articles whose VAT equals the shop's prepay recharge
                            // VAT, counting only the unsubsidized part of subsidized ones.
                            // Example: a 10.00 unsubsidized article plus a 5.00 article with 3.00
                            // subsidized gives 12.00.
                            foreach (TransArticle article in allArticles)
                            {
                                if (!article.Deleted && !article.Excluded)
                                {
                                    if (article.VatPercent == PrepayRechargeVAT)
                                    {
                                        if (article.Subsidized)
                                        {
                                            sumOfAllItemsWithVatPercantageMaggiorata += article.DiscountedAmount - article.SubsidizedAmount;
                                        }
                                        else
                                        {
                                            sumOfAllItemsWithVatPercantageMaggiorata += article.DiscountedAmount;
                                        }
                                    }
                                }
                            }

                            // If the precollected VAT payment exceeds that sum, the added payment
                            // is cut to the sum (15.00 becomes 12.00) and the operator is told to
                            // remove articles at other VAT rates.
                            if (_bLogic.CurrentTransaction.Customer.Subsidy != null && _bLogic.CurrentTransaction.Customer.Subsidy.ID != 0 && totalVatVoucherPlusAmount > sumOfAllItemsWithVatPercantageMaggiorata)
                            {
                                _bLogic.MsgInfo(Trl.T("Alcuni articoli in transazione non possono essere pagati utilizzando la carta prepagata.\nEliminare gli articoli non convenzionati che hanno iva diversa da quella di ricarica del prepagato {0}", _bLogic.CurrentTransaction.Customer.Data.PrepayRechargeVat), int.MaxValue);
                                payment.Amount = sumOfAllItemsWithVatPercantageMaggiorata;
                                _bLogic.CurrentTransaction.CalculateTransTotal();
                                _bLogic.RefreshTransactionItems();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds RT elements to the printer XML: RT fields for each article and payment and, on the
        /// transaction element, the device status, firmware, ventilation flag, RT info, and the
        /// document number when a fiscal bill number exists.
        /// </summary>
        private void PM_OnSerializeToPrinterTransItemInElement(XmlStringWriter writer, TransItem item)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            if (FiscalDevice.MyInstance.isTR)
            {
                if (item is TransArticle)
                {
                    TransArticle currentTransArt = item as TransArticle;
                    TransArticleExtensions.WriteRTFieldsToPrinter(currentTransArt, writer);
                }
                if (item is Transaction)
                {
                    Transaction tr = item as Transaction;
                    writer.WriteElement("rt-status", DbHelper.SafeConvert.ToInt32(FiscalDevice.MyInstance.MainStatus));
                    writer.WriteElement("rt-firmware", FiscalDevice.MyInstance.CpuSwRelease);
                    writer.WriteElement("rt-vat-ventilation", FiscalDevice.FlagVentilazione);
                    TransArticleExtensions.SerializeRTInfo(tr, writer);
                    string transDocumentNumber = DbHelper.SafeConvert.ToString(item.GetCustomField(fldNameFiscalRTDocumentNumber));
                    if (tr.FiscalBillNum != 0)
                    {
                        writer.WriteElement("rt-document-number", transDocumentNumber);
                    }
                    // && binds before ||, so this holds when either the current transaction or the
                    // one being serialized totals 0. In that case a zero-amount payment element
                    // for the first cash payment is written.
                    if (_bLogic.CurrentTransaction != null && _bLogic.CurrentTransaction.Total == 0 || (tr != null && tr.Total == 0))
                    {
                        DbPayment[] payments = _bLogic.DB.GetPayments(DbPayment.PaymentType.Cash);
                        foreach (DbPayment paymentItem in payments)
                        {
                            if (paymentItem.Type == DbPayment.PaymentType.Cash)
                            {
                                writer.WriteStartElement("payment");
                                writer.WriteAttribute("type", paymentItem.Type);
                                writer.WriteElement("code", paymentItem.Code);
                                writer.WriteElement("description", paymentItem.Description);
                                writer.WriteElement("amount", 0);
                                writer.WriteEndElement();
                                break;
                            }
                        }
                    }
                }
                if (item is TransPayment)
                {
                    TransPayment payment = item as TransPayment;
                    TransPaymentExtensions.WriteRTFieldsToPrinterTransPayment(payment, writer, FiscalDevice.rtPaymentType);
                }
            }
        }
        /// <summary>
        /// Runs before a shift closes. It records the device IP on day shifts, re-initialises the
        /// printer unless it is unavailable, and on day shifts sends the frame labelled "Disable
        /// The Keyboard", which PM_OnAfterShiftClosing later undoes with its enable frame.
        /// </summary>
        void PM_OnBeforeShiftClose(DbShift shift, bool isForced, bool skipMessages, ref bool abort)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }

            if (abort)
            {
                Trace.Trc("PM_OnBeforeShiftClose abort from another plugin");
                return;
            }
            if (shift.Level == DbShift.ShiftLevel.Day)
            {
                if (!String.IsNullOrEmpty(FiscalDevice.MyInstance.IPAddress))
                {
                    // The IP is stored on the day shift under FISCAL_PRINTER_IP.
                    shift[fldNameFiscalPrinterIPAddress] = FiscalDevice.MyInstance.IPAddress;
                }
            }
            if (FiscalDevice.MyInstance.MainStatus != Enums.MainStatus.NotAvailable)
            {
                FiscalDevice.MyInstance.InitPrinter(_bLogic);
            }
            if (shift.Level == DbShift.ShiftLevel.Day)
            {

                string cmdStr = "105501";
                string answer = "";
                FiscalDevice.MyInstance.MyConnection.SendFrame(cmdStr, out answer, 10000, Trl.T("Disable The Keyboard"));
            }
        }
        /// <summary>
        /// Final preparation before a close on a telematic recorder. It stamps IP, serial and
        /// ventilation flag onto the transaction, predicts the RT document number, and prints
        /// credit-voucher causals itself. On gated firmware with fiscal rounding enabled, it turns
        /// a programmable negative article into a rounding payment. Barcode reading is accepted at
        /// the start of this branch and rejected again at its end.
        /// </summary>
        void PM_OnBeforeCloseTransaction(Transaction transaction, ref bool abort)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            // Applied before the abort check, so a no-print request holds even when another plugin
            // has aborted the close.
            if (FiscalDevice.FlagNoPrint)
            {
                transaction.ManualPrintoutSelected = DbPayment.PrintoutType.NoOutput;
            }
            if (abort)
            {
                Trace.Trc("PM_OnBeforeCloseTransaction abort from another plugin");
                return;
            }
            if (FiscalDevice.MyInstance.isTR)
            {
                if (!String.IsNullOrEmpty(FiscalDevice.MyInstance.IPAddress))
                {
                    transaction.SetCustomField(fldNameFiscalPrinterIPAddress, FiscalDevice.MyInstance.IPAddress);
                }

                _bLogic.CoordinEvent(BLogic.BLogicEvents.BarcodeReaderCommand, BarcodeReaderCommand.AcceptBarcode);
                // The voucher printing below serializes CurrentTransaction, so it has to be the
                // transaction being closed.
                if (_bLogic.CurrentTransaction == null)
                {
                    _bLogic.CurrentTransaction = transaction;
                }
                transaction.SetCustomField(fldNameFiscalPrinterIdentNumber, FiscalDevice.MyInstance.SerialNumber);
                transaction.SetCustomField(fldNameFiscalRTVatVentilation, FiscalDevice.FlagVentilazione);
                int countItem = 0;
                foreach (TransArticle transArticle in transaction.GetItems(typeof(TransArticle), true))
                {
                    if (transArticle.Deleted)
                    {
                        continue;
                    }
                    countItem++;
                }
                if (transaction.ArticleCausal == null || (transaction.ArticleCausal != null && transaction.ArticleCausal.Causal.CausalType != DbArticleCausal.Types.CreditVoucher))
                {
                    if (countItem > 0)
                    {
                        string tempDocumentNumber = string.Empty;
                        // Same numbering as the delete handler: last bill 7 and closing 11 give
                        // "12-0007". The database serializer later corrects the bill part against
                        // calculateTransNum.
                        int returnBillNum = FiscalDevice.MyInstance.GetLastBillNumber(true);
                        int returnClosingNum;
                        decimal returnValG;
                        if (FiscalDevice.MyInstance.GetGrandTotal(out returnClosingNum, out returnValG))
                        {
                            returnClosingNum++;
                        }
                        tempDocumentNumber = string.Format("{0}-{1}", Convert.ToString(returnClosingNum), Convert.ToString(returnBillNum).PadLeft(4, '0'));

                        transaction.SetCustomField(fldNameFiscalRTDocumentNumber, tempDocumentNumber);
                    }
                }
                if (transaction.ArticleCausal != null)
                {
                    if (transaction.ArticleCausal.Causal.CausalType == DbArticleCausal.Types.CreditVoucher)
                    {
                        FiscalDevice.FlagPaymentDifference = 0;
                        string printStr = _bLogic.SerializeToPrinter(_bLogic.CurrentTransaction);
                        var templ = _bLogic.DB.GetTemplateByIDOrFile(_bLogic.DB.Till.BillTemplateID);
                        string printStrTemp = _bLogic.TransformXmlData(printStr, templ);
                        _bLogic.CoordinEvent(BLogic.BLogicEvents.PrintTransactionVoucher, printStrTemp);
                        transaction.ManualPrintoutSelected = DbPayment.PrintoutType.NoOutput;
                    }
                    else
                    {
                        transaction.ManualPrintoutSelected = default(DbPayment.PrintoutType);
                    }
                }
                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (((FiscalDevice.MyInstance.TRType == "M" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04m) || (FiscalDevice.MyInstance.TRType == "I" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04m))))
                {
                    try
                    {
                        string cmdQry = string.Format("select rt_enable_fiscal_rounding from rt_setup where id = 1");
                        int valEnableRounding = 0;
                        valEnableRounding = DbHelper.SafeConvert.ToInt32(_bLogic.DB.ExecuteScalar(cmdQry));
                        if (valEnableRounding == 1)
                        {
                            cmdQry = string.Format("select rt_rounding_payment_id from rt_setup where id = 1");
                            int valIdRoundingPayment = 0;
                            valIdRoundingPayment = DbHelper.SafeConvert.ToInt32(_bLogic.DB.ExecuteScalar(cmdQry));
                            // A rounding payment ID of 0 or less disables the conversion and is
                            // only traced.
                            if (valIdRoundingPayment > 0)
                            {
                                List<TransArticle> resultArticles = transaction.GetTransactionItems<TransArticle>(true);
                                foreach (TransArticle item in resultArticles)
                                {
                                    if (!item.Deleted && !item.Excluded)
                                    {
                                        // The close is aborted here and redone on a thread-pool
                                        // thread by AddNewPayment, which removes this article and
                                        // closes again; the removed article cannot trigger this
                                        // branch a second time.
                                        if (item.Entered == TransItem.EnterMode.Programmable && item.TotalPrice < 0)
                                        {
                                            abort = true;
                                            System.Threading.ThreadPool.QueueUserWorkItem(AddNewPayment, new object[] { item, valIdRoundingPayment });
                                            return;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                Trace.Trc("Checking value of rt_rounding_payment_id in rt_setup");
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Trace.Trc(e.Message);
                        Trace.Trc(e.StackTrace);
                    }
                }
                // Counterpart of the AcceptBarcode command sent at the start of this branch.
                _bLogic.CoordinEvent(BLogic.BLogicEvents.BarcodeReaderCommand, BarcodeReaderCommand.RejectBarcode);

            }
        }
        /// <summary>
        /// Replaces a negative programmable article with a payment of its absolute amount and
        /// closes the current transaction again. Example: an article of -0.03 becomes a 0.03
        /// payment of the configured type, and FlagPaymentDifference becomes 0.03. state has to be
        /// an object array holding the article and the payment ID.
        /// </summary>
        private void AddNewPayment(object state)
        {
            if (state == null)
            {
                // no parameter specified
                throw new ApplicationException("Parameter object must be set.");
            }
            object[] parameters = (object[])state;
            TransArticle article = (TransArticle)parameters[0];
            int paymentTypeId = Convert.ToInt32(parameters[1]);
            _bLogic.CurrentTransaction.RemoveItem(article);
            FiscalDevice.FlagPaymentDifference = Math.Abs(article.TotalPrice);
            _bLogic.CurrentTransaction.CalculateTransTotal();
            _bLogic.RefreshTransactionItems();
            _bLogic.CurrentTransaction.AddPayment(paymentTypeId, 0, 0, Math.Abs(article.TotalPrice));
            _bLogic.CloseTransaction(_bLogic.CurrentTransaction);
        }
        /// <summary>
        /// Writes extra database work after the transaction element: an UPDATE carrying the
        /// RT_VOID_* numbers, and, for subsidy transactions with a NonRiscossoSegueFattura payment
        /// among several payments, either a status-2 update of trans_rt_fiscal_docs for stornos or
        /// one status-1 row per payment. Exceptions are traced and swallowed so serialization goes
        /// on.
        /// </summary>
        private void PM_OnSerializeToDbTransItemOutOfElement(XmlStringWriter writer, TransItem item)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }
            if (FiscalDevice.MyInstance.isTR)
            {
                try
                {
                    if (item is Transaction)
                    {
                        Transaction t = (Transaction)item;
                        int valClosingNum = DbHelper.SafeConvert.ToInt32(t.GetCustomField("RT_VOID_FISCAL_CLOSING_NUM"));
                        int valBil = DbHelper.SafeConvert.ToInt32(t.GetCustomField("RT_VOID_FISCAL_BILL_NUM"));
                        string transDocumentNumber = DbHelper.SafeConvert.ToString(item.GetCustomField(fldNameFiscalRTDocumentNumber));
                        if (!string.IsNullOrEmpty(transDocumentNumber))
                        {
                            // If the bill part differs from the device's calculateTransNum, the
                            // number is rebuilt with the same closing part; for example, "12-0007"
                            // with calculateTransNum 9 becomes "12-0009".
                            int nrDoc = DbHelper.SafeConvert.ToInt32(transDocumentNumber.Substring(transDocumentNumber.Length - 4));
                            int closeDocPrg = DbHelper.SafeConvert.ToInt32(transDocumentNumber.Substring(0, transDocumentNumber.Length - 5));
                            if (nrDoc != FiscalDevice.MyInstance.calculateTransNum)
                            {
                                transDocumentNumber = string.Format("{0}-{1}", Convert.ToString(closeDocPrg), Convert.ToString(FiscalDevice.MyInstance.calculateTransNum).PadLeft(4, '0'));
                            }
                        }
                        // Both values are set only by the delete handler, for full stornos of
                        // fiscal bills.
                        if (valClosingNum > 0 && valBil > 0)
                        {
                            string cmdSqlTrans = string.Format("UPDATE transactions SET RT_VOID_FISCAL_CLOSING_NUM={0}, RT_VOID_FISCAL_BILL_NUM={1}  WHERE till_id={2} AND trans_num={3} AND trans_date={4}", valClosingNum, valBil, t.TillID, t.TransNum, SqlHelper.TO_DATE(t.TransDate));
                            writer.WriteStartElement("execute");
                            writer.WriteString(cmdSqlTrans);
                            writer.WriteEndElement();
                        }
                        if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.TRType) && (((FiscalDevice.MyInstance.TRType == "M" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 10.04m) || (FiscalDevice.MyInstance.TRType == "I" && Decimal.Parse(FiscalDevice.MyInstance.CpuSwRelease, System.Globalization.CultureInfo.InvariantCulture) >= 6.04m))))
                        {
                            List<TransPayment> payments = item.GetTransactionItems<TransPayment>(true);
                            int countPayment = payments.Count();
                            int paymentType = 0;
                            bool foundNonRiscossoSegueFattura = false;

                            foreach (TransPayment payment in payments) // of the transaction
                            {
                                if (FiscalDevice.rtPaymentType != null)
                                {
                                    if (!FiscalDevice.rtPaymentType.ContainsKey(payment.Data.ID))
                                    {
                                        continue;
                                    }
                                    paymentType = FiscalDevice.rtPaymentType[payment.Data.ID];

                                    if (paymentType == (int)Enums.RTPaymentsTypeEnum.NonRiscossoSegueFattura)
                                    {
                                        foundNonRiscossoSegueFattura = true;
                                    }

                                }
                            }
                            if (t.Subsidy != null)
                            {
                                if (foundNonRiscossoSegueFattura && countPayment > 1)
                                {
                                    // Either this transaction or its additional transaction has to
                                    // cover its subsidized amount.
                                    if (t.Total >= t.SubsidizedAmount || (t.AdditionalTransaction != null && t.AdditionalTransaction.Total >= t.AdditionalTransaction.SubsidizedAmount))
                                    {
                                        int closeFDcode = DbHelper.SafeConvert.ToInt32(transDocumentNumber.Substring(transDocumentNumber.Length - 4));
                                        int closeFDprg = DbHelper.SafeConvert.ToInt32(transDocumentNumber.Substring(0, transDocumentNumber.Length - 5));

                                        if (((t.DeleteType == TransactionResumeData.DeleteTypes.StornoTransaction) || (t.DeleteType == TransactionResumeData.DeleteTypes.StornoPartialTransaction)) || (valClosingNum > 0 && valBil > 0))
                                        {
                                            string cmdSqlTransFiscal;
                                            // For stornos, the status update targets the
                                            // additional transaction when one exists and this
                                            // transaction otherwise, matching on split number for
                                            // split transactions.
                                            if (t.AdditionalTransaction != null)
                                            {
                                                if (t.AdditionalTransaction.SplitNum > 0)
                                                {
                                                    cmdSqlTransFiscal = string.Format("UPDATE trans_rt_fiscal_docs SET status = 2 WHERE transaction_id=(Select t.id from transactions t where t.trans_num = {0} and t.bookkeeping_date = {1} and t.till_id = {2} and t.split_num = {3})",
                                                                                       t.AdditionalTransaction.TransNum, SqlHelper.TO_DATE(t.AdditionalTransaction.BookkeepingDate), t.AdditionalTransaction.TillID, t.AdditionalTransaction.SplitNum);
                                                }
                                                else
                                                {
                                                    cmdSqlTransFiscal = string.Format("UPDATE trans_rt_fiscal_docs SET status = 2 WHERE transaction_id=(Select t.id from transactions t where t.trans_num = {0} and t.bookkeeping_date = {1} and t.till_id = {2})",
                                                                                    t.AdditionalTransaction.TransNum, SqlHelper.TO_DATE(t.AdditionalTransaction.BookkeepingDate), t.AdditionalTransaction.TillID);
                                                }

                                                writer.WriteElement("execute", cmdSqlTransFiscal);
                                            }
                                            else
                                            {
                                                if (t.SplitNum > 0)
                                                {
                                                    cmdSqlTransFiscal = string.Format("UPDATE trans_rt_fiscal_docs SET status = 2 WHERE transaction_id=(Select t.id from transactions t where t.trans_num = {0} and t.bookkeeping_date = {1} and t.till_id = {2} and t.split_num = {3})",
                                                                                        t.TransNum, SqlHelper.TO_DATE(t.BookkeepingDate), t.TillID, t.SplitNum);
                                                }
                                                else
                                                {
                                                    cmdSqlTransFiscal = string.Format("UPDATE trans_rt_fiscal_docs SET status = 2 WHERE transaction_id=(Select t.id from transactions t where t.trans_num = {0} and t.bookkeeping_date = {1} and t.till_id = {2})",
                                                                                    t.TransNum, SqlHelper.TO_DATE(t.BookkeepingDate), t.TillID);
                                                }
                                                writer.WriteElement("execute", cmdSqlTransFiscal);
                                            }
                                        }
                                        else
                                        {
                                            // For a normal sale, every payment gets its own row
                                            // with the same document number, status 1, its payment
                                            // ID and its amount.
                                            var paymentsConvTick = item.GetItems(typeof(TransPayment));
                                            foreach (TransPayment paymentConvTick in paymentsConvTick)
                                            {
                                                writer.WriteStartElement("trans_rt_fiscal_docs");
                                                transDocumentNumber = string.Format("{0}-{1}", Convert.ToString(closeFDprg), Convert.ToString(closeFDcode).PadLeft(4, '0'));
                                                writer.WriteField("rt_document_number", transDocumentNumber);
                                                writer.WriteField("status", 1);
                                                writer.WriteField("payment_id", paymentConvTick.Data.ID);
                                                writer.WriteField("amount", paymentConvTick.Amount);
                                                writer.WriteEndElement();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.Trc(e.Message);
                    Trace.Trc(e.StackTrace);
                }
            }
        }
        /// <summary>
        /// Writes the printer IP and serial into every transaction element. On a telematic recorder
        /// it also writes the corrected RT document number (only when a fiscal bill exists), the
        /// lottery code encrypted through Encryption.EncryptString when present, and the
        /// ventilation flag. Articles get their RT fields, and errors there are only traced.
        /// </summary>
        private void PM_OnSerializeToDbTransItemInElement(XmlStringWriter writer, TransItem item)
        {
            if (FiscalDevice.MyInstance == null)
            {
                return;
            }

            if (item.ItemType == TransItem.ItemTypes.Transaction)
            {
                Transaction t = (Transaction)item;

                if (!string.IsNullOrEmpty(FiscalDevice.MyInstance.IPAddress))
                {
                    writer.WriteField(fldNameFiscalPrinterIPAddress, FiscalDevice.MyInstance.IPAddress);
                }
                writer.WriteField(fldNameFiscalPrinterIdentNumber, FiscalDevice.MyInstance.SerialNumber);

                if (FiscalDevice.MyInstance.isTR)
                {
                    string transDocumentNumber = DbHelper.SafeConvert.ToString(item.GetCustomField(fldNameFiscalRTDocumentNumber));
                    if (!string.IsNullOrEmpty(transDocumentNumber))
                    {
                        int nrDoc = DbHelper.SafeConvert.ToInt32(transDocumentNumber.Substring(transDocumentNumber.Length - 4));
                        int closeDocPrg = DbHelper.SafeConvert.ToInt32(transDocumentNumber.Substring(0, transDocumentNumber.Length - 5));
                        if (nrDoc != FiscalDevice.MyInstance.calculateTransNum)
                        {
                            transDocumentNumber = string.Format("{0}-{1}", Convert.ToString(closeDocPrg), Convert.ToString(FiscalDevice.MyInstance.calculateTransNum).PadLeft(4, '0'));
                        }
                    }

                    if (t.FiscalBillNum != 0) writer.WriteField(fldNameFiscalRTDocumentNumber, transDocumentNumber);
                    string tempLotteryCode = DbHelper.SafeConvert.ToString(t.GetCustomField(fldNameFiscalRTLotteryCode));
                    if (!string.IsNullOrEmpty(tempLotteryCode))
                    {
                        tempLotteryCode = Encryption.EncryptString(tempLotteryCode, null);
                    }
                    // The lottery field is written even when it is empty.
                    writer.WriteField(fldNameFiscalRTLotteryCode, tempLotteryCode);
                    writer.WriteField(fldNameFiscalRTVatVentilation, FiscalDevice.FlagVentilazione);
                }
            }
            if (FiscalDevice.MyInstance.isTR)
            {
                try
                {
                    if (item is TransArticle)
                    {
                        TransArticle currentTransArt = item as TransArticle;
                        TransArticleExtensions.WriteRTFieldsToDB(currentTransArt, writer);
                    }
                }
                catch (Exception e)
                {
                    Trace.Trc(e.Message);
                    Trace.Trc(e.StackTrace);
                }
            }
        }
    }
}
