/*
 * Declares record classes that hold data only, with every public field tagged by a DbField column
 * name. DbTable names the table for three of the classes. DbRtData holds the RT_STATUS fields,
 * grouped in regions for standard, lottery, firmware 2.8.0 and tr 1.1.0 columns. DbRtSetup holds
 * setup flags, retry values and per-model URL strings, DbRtTillsUpd holds update rows per till,
 * and DbRtVat holds VAT rows. None of them has methods, so loading and saving them rests on the
 * base classes and the attributes.
 */
using System;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.FrontEnd.SharedClasses;

namespace FiscalPrinterEpsonFP90III
{
    /// <summary>
    /// Only this class is marked Serializable and derives from DbGenericRecord; the other classes
    /// derive from LocalDBClassBase.
    /// </summary>
    [Serializable]
    [DbTable("RT_STATUS")]
	public class DbRtData : DbGenericRecord
	{
		#region Standard data
		[DbField("shop_id")]
		public int ShopID;
		[DbField("till_id")]
		public int TillID;
		[DbField("rttype")]
		public string RTType;
		[DbField("serial_number")]
		public string SerialNumber;
		[DbField("main_status")]
		public string MainStatus;
		[DbField("sub_status")]
		public string SubStatus;
		[DbField("daily_open")]
		public int DailyOpen;
		[DbField("no_working_period")]
		public int NoWorkingPeriod;

		[DbField("file_to_send")]
		public int FileToSend;
		[DbField("old_file_to_send")]
		public int OldFileToSend;
		[DbField("file_rejected")]
		public int FileRejected;
		/// <summary>
		/// These and the other DateTime members are value types, so a field that is never set holds
		/// DateTime.MinValue rather than null.
		/// </summary>
		[DbField("expiry_cd")]
		public DateTime ExpiryCD;
		[DbField("expiry_ca")]
		public DateTime ExpiryCA;
		/// <summary>
		/// The member BuilNumber maps to the rt_build_number column, so search by the attribute
		/// string when you trace where this value comes from.
		/// </summary>
		[DbField("rt_build_number")]
		public int BuilNumber;

		[DbField("training_mode")]
		public int TrainingMode;
		[DbField("rttimestamp")]
		public DateTime RTTimestamp;
		/// <summary>
		/// Amounts are decimal so they keep exact base-10 digits. NumberFiscalDailyClosure is
		/// declared decimal as well, so code that needs it as an int must convert it.
		/// </summary>
		[DbField("grand_total_amount")]
		public decimal GrandTotalAmount;
		[DbField("cn_grand_total_amount")]
		public decimal CreditNotesGrandTotalAmount;
		[DbField("number_fiscal_daily_closure")]
		public decimal NumberFiscalDailyClosure;
		[DbField("daily_total_amount")]  
		public decimal DailyTotalAmount;
		[DbField("daily_refund_amount")]
		public decimal DailyRefundsAmount;
		[DbField("daily_void_amount")]
		public decimal DailyVoidsAmount;
		[DbField("grand_total_void")]
		public decimal GrandTotalVoids;
		[DbField("bookkeeping_date")]
		public DateTime BookKeepingDate;
		/// <summary>
		/// Network settings are plain strings, so nothing here checks their format.
		/// </summary>
		[DbField("ip_address")]
		public string IpAddr;
		[DbField("ip_netmask")]
		public string IpNet;
		[DbField("ip_gateway")]
		public string IpGat;
        [DbField("ip_proxy")]
        public string IpPro;
		[DbField("ip_dns1")]
		public string IpDns1;
		[DbField("ip_dns2")]
		public string IpDns2;
		[DbField("firmware")]
		public string Firmware;
		/// <summary>
		/// These status columns are stored as int, while the setup flags in DbRtSetup use bool.
		/// </summary>
		[DbField("DGFE_File_System")]
		public int DGFEFIleSystem;
		[DbField("Last_FW_Update_Result")]
		public int LastFWUpdateResult;
		[DbField("Archived_Rej_Files")]
		public int ArchivedRejFiles;
		[DbField("Out_Of_Service")]
		public int OutOfService;
		[DbField("Recovery_Certificate")]
		public int RecoveryCertificate;
		#endregion

		#region Lottery data
		/// <summary>
		/// Lottery counters are int, and LotteryRequestDate follows the DateTime default rule
		/// above.
		/// </summary>
		[DbField("Lottery_Request_Date")]
		public DateTime LotteryRequestDate;
		[DbField("Lottery_Files_To_Send")]
		public int  LotteryFilesToSend;
		[DbField("Lottery_Old_Files")]
		public int	 LotteryOldFiles;
		[DbField("Lottery_Rej_Files")]
		public int LotteryRejFiles;
		[DbField("Lottery_Receipt_In_The_Array")]
		public int LotteryReceiptInTheArray;
		[DbField("Lottery_Receipt_In_FolderToSnd")]
		public int LotteryReceiptInTheFolderToSend;
		[DbField("Lottery_Receipt_OK")]
		public int LotteryReceiptOK;
		[DbField("Lottery_Receipt_Rej")]
		public int LotteryReceiptRej;
		[DbField("Lottery_Zrep_Num")]
		public int LotteryZrepNum;
		#endregion

		#region RT FW 2.8.0
		/// <summary>
		/// Columns in this region and the next are grouped under the release named by each region.
		/// A new column needs both a public field and a matching DbField attribute.
		/// </summary>
		[DbField("rt_firmware_authentication")] 
		public string RTFwAuthentication;
		[DbField("rt_daily_partial_payment")] 
		public decimal RTDailyPartialPayment;
		[DbField("rt_daily_free_of_charge")] 
		public decimal RTDailyFreeOfCharge;
		[DbField("rt_daily_disposable_vouchers")] 
		public decimal RTDailyDisposableVouchers;
		#endregion
		#region tr 1.1.0
		[DbField("rt_daily_no_paid_goods_service")]
		public decimal RTDailyNoPaidGoodsService;
		[DbField("rt_daily_no_paid_goods")]
		public decimal RTDailyNoPaidGoods;
		[DbField("rt_daily_no_paid_service")]
		public decimal RTDailyNoPaidService;
		[DbField("rt_daily_no_paid_invoice")]
		public decimal RTDailyNoPaidInvoice;
		[DbField("rt_daily_no_paid_ssn")]
		public decimal RTDailyNoPaidSSN;
		[DbField("rt_daily_discount_of_payment")]
		public decimal RTDailyDiscountOfPayment;
		[DbField("rt_daily_m_discount_of_payment")]
		public decimal RTDailyMultiDiscountOfPayment;
		[DbField("rt_daily_rounded_up")]
		public decimal RTDailyRoundedUp;
		[DbField("rt_daily_rounded_down")]
		public decimal RTDailyRoundedDown;
		[DbField("rt_ereceipt_date")]
		public DateTime RTEReceiptDate;
		[DbField("rt_ereceipt_zrep_num")]
		public int RTEReceiptZrepNum;
		[DbField("rt_ereceipt_files_to_send")]
		public int RTEReceiptFilesToSend;
		[DbField("rt_ereceipt_sent")]
		public int RTEReceiptFilesSent;
		[DbField("rt_ereceipt_rej_files")]
		public int RTEReceiptRejFiles;
		[DbField("rt_ereceipt_kind")]
		public int RTEReceiptKind;
		#endregion
	}

	/// <summary>
	/// Setup row whose ID column is the only integer identifier declared.
	/// </summary>
	[DbTable("RT_SETUP")]
	public class DbRtSetup : LocalDBClassBase
	{
		[DbField("id")]
		public int ID;
		[DbField("rt_vat_lab")]
		public string RTVatLab;
		[DbField("rt_fiscal_code")]
		public string RTFIscalCode;
		/// <summary>
		/// Paper saving is an int, while the three options after it are bool.
		/// </summary>
		[DbField("rt_paper_saving")]
		public int RTPaperSaving;
		[DbField("rt_enable_printing_payment")]
		public bool RTEnablePrintingPayment;
		[DbField("rt_financial_report_on_closing")]
		public bool RTFInancialReportOnClosing;
		[DbField("rt_enable_double_invoice")]
		public bool RTENableDoubleInvoice;
		/// <summary>
		/// Each printer model has four URL columns: mot and sig, each in a plain variant and one
		/// whose column name ends in n. The members for the n columns carry the suffix Nat.
		/// </summary>
		[DbField("rt_fp81II_mot_url")]
		public string RTFP81IIMot;
		[DbField("rt_fp81II_sig_url")]
		public string RTFP81IISig;
		[DbField("rt_fp81IIn_mot_url")]
		public string RTFP81IIMotNat;
		[DbField("rt_fp81IIn_sig_url")]
		public string RTFP81IISigNat;

		[DbField("rt_fp90III_mot_url")]
		public string RTFP90IIIMot;
		[DbField("rt_fp90III_sig_url")]
		public string RTFP90IIISig;
		[DbField("rt_fp90IIIn_mot_url")]
		public string RTFP90IIIMotNat;
		[DbField("rt_fp90IIIn_sig_url")]
		public string RTFP90IIISigNat;

		/// <summary>
		/// Retry and timeout values are plain ints, and no unit is declared for them here.
		/// </summary>
		[DbField("rt_retry_upd")]
		public int RTRetryUpd;
		[DbField("rt_timeout_upd")]
		public int RTTimeoutUpd;
		[DbField("rt_num_retry_upd")]
		public int RTNumRetryUpd;
		[DbField("rt_sale_types")]
		public int RTSaleTypes;
	}

	/// <summary>
	/// Update records per till: start and end are kept as ints, and the new version as a string
	/// next to a numeric build.
	/// </summary>
	[DbTable("RT_TILLS_UPD")]
	public class DbRtTillsUpd : LocalDBClassBase
	{
		[DbField("id")]
		public int ID;
		[DbField("till_id")]
		public int TillID;
		[DbField("upd_date")]
		public DateTime UpdDate;
		[DbField("upd_start")]
		public int UpdStart;
		[DbField("upd_end")]
		public int UpdEnd;
		[DbField("upd_new_version")]
		public string UpdNewVersion;
		[DbField("upd_new_build")]
		public int UpdNewBuild;
	}

	/// <summary>
	/// Unlike the other classes, DbRtVat carries no DbTable attribute, and its DbField attributes
	/// set Nullable explicitly on every column.
	/// </summary>
	public class DbRtVat : LocalDBClassBase
	{
	
        [DbField("ID", Nullable = false)]
        public int ID;

		[DbField("VAT_PERCENT",Nullable=false)]
		public decimal VatPercent;

		[DbField("DEP", Nullable = false)]
		public int DEP;

		[DbField("VAT_DESCRIPTION", Nullable = false)]
		public string VAT_DESCRIPTION;
		
		/// <summary>
		/// Although these columns are flagged Nullable, the DateTime and int members cannot
		/// themselves hold null.
		/// </summary>
		[DbField("RT_DATE", Nullable = true)]
		public DateTime RTDATE;

		[DbField("RT_ATECO_CODE", Nullable = true)]
		public string RTAtecoCode;

		[DbField("RT_SALE_TYPES", Nullable = true)]
		public int RTSaleTypes;
		
	}
}
