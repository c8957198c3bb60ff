-- FiscalPrinterEpsonFP90III: the plug-in's own RT tables (SQLite / PostgreSQL, unquoted identifiers).
CREATE TABLE rt_setup (            -- one row, id = 1
  id INTEGER PRIMARY KEY,
  rt_vat_lab VARCHAR(30), rt_fiscal_code VARCHAR(16), rt_otp_firmware VARCHAR(256),          -- technician VAT no., fiscal code, OTP
  rt_paper_saving INTEGER, rt_enable_printing_payment INTEGER, rt_financial_report_on_closing INTEGER,
  rt_enable_double_invoice INTEGER, rt_sale_types INTEGER,                                   -- 1 goods / 2 services default
  rt_automatic_storno INTEGER, rt_max_vouchers INTEGER, rt_enable_fiscal_rounding INTEGER, rt_rounding_payment_id INTEGER,
  rt_wizard_passwd VARCHAR(40), rt_wizard_timeout VARCHAR(40),                                -- optional (probed via Columns.Contains)
  rt_fp81II_mot_url VARCHAR(256), rt_fp81II_sig_url VARCHAR(256), rt_fp81IIn_mot_url VARCHAR(256), rt_fp81IIn_sig_url VARCHAR(256),
  rt_fp90III_mot_url VARCHAR(256), rt_fp90III_sig_url VARCHAR(256), rt_fp90IIIn_mot_url VARCHAR(256), rt_fp90IIIn_sig_url VARCHAR(256),
  rt_retry_upd INTEGER, rt_timeout_upd INTEGER, rt_num_retry_upd INTEGER);                   -- all the DbRtSetup fields
CREATE TABLE rt_vats (             -- RT VAT table; ID is referenced by vats.rt_vat_id; DEP 1..9 → printer dept DEP+89
  ID INTEGER PRIMARY KEY, VAT_PERCENT NUMERIC(5,2) NOT NULL, DEP INTEGER NOT NULL, VAT_DESCRIPTION VARCHAR(50) NOT NULL,
  RT_DATE TIMESTAMP NULL, RT_ATECO_CODE VARCHAR(10) NULL, RT_SALE_TYPES INTEGER NULL, rt_snd_vat INTEGER); -- rt_snd_vat optional (probed)
CREATE TABLE rt_tills_upd (        -- firmware update schedule
  id INTEGER PRIMARY KEY, till_id INTEGER, upd_date TIMESTAMP, upd_start INTEGER, upd_end INTEGER,  -- minutes after midnight
  upd_new_version VARCHAR(10), upd_new_build INTEGER);
CREATE TABLE rt_payments_config (payment_id INTEGER PRIMARY KEY, rt_payment_type INTEGER); -- values of Enums.RTPaymentsTypeEnum 0..5
CREATE TABLE trans_rt_fiscal_docs (
  id INTEGER PRIMARY KEY, transaction_id INTEGER,            -- FK transactions.id, filled by the host for the child row
  payment_id INTEGER, amount NUMERIC(18,4), rt_document_number VARCHAR(20), status INTEGER,   -- 1 issued, 2 voided
  rt_void_fiscal_closing_num INTEGER, rt_void_fiscal_bill_num INTEGER);
CREATE TABLE rt_status (           -- insert-only snapshot per Z (DbRtData / SaveRTInfo)
  id INTEGER PRIMARY KEY, shop_id INTEGER, till_id INTEGER, rttype VARCHAR(1), serial_number VARCHAR(20), main_status VARCHAR(30),
  sub_status VARCHAR(30), daily_open INTEGER, no_working_period INTEGER, file_to_send INTEGER, old_file_to_send INTEGER, file_rejected INTEGER,
  expiry_cd TIMESTAMP, expiry_ca TIMESTAMP, rt_build_number INTEGER, training_mode INTEGER, rttimestamp TIMESTAMP,
  grand_total_amount NUMERIC(18,2), cn_grand_total_amount NUMERIC(18,2), number_fiscal_daily_closure NUMERIC(18,0),
  daily_total_amount NUMERIC(18,2), daily_refund_amount NUMERIC(18,2), daily_void_amount NUMERIC(18,2), grand_total_void NUMERIC(18,2),
  bookkeeping_date TIMESTAMP, ip_address VARCHAR(15), ip_netmask VARCHAR(15), ip_gateway VARCHAR(15), ip_proxy VARCHAR(15),
  ip_dns1 VARCHAR(15), ip_dns2 VARCHAR(15), Firmware VARCHAR(10), DGFE_File_System INTEGER, Last_FW_Update_Result INTEGER,
  Archived_Rej_Files INTEGER, Out_Of_Service INTEGER, Recovery_Certificate INTEGER, Lottery_Request_Date TIMESTAMP,
  Lottery_Zrep_Num INTEGER, Lottery_Files_To_Send INTEGER, Lottery_Old_Files INTEGER, Lottery_Rej_Files INTEGER,
  Lottery_Receipt_In_The_Array INTEGER, Lottery_Receipt_In_FolderToSnd INTEGER, Lottery_Receipt_OK INTEGER, Lottery_Receipt_Rej INTEGER,
  rt_firmware_authentication VARCHAR(2), rt_daily_partial_payment NUMERIC(18,2), rt_daily_free_of_charge NUMERIC(18,2),
  rt_daily_disposable_vouchers NUMERIC(18,2), rt_daily_no_paid_goods_service NUMERIC(18,2), rt_daily_no_paid_goods NUMERIC(18,2),
  rt_daily_no_paid_service NUMERIC(18,2), rt_daily_no_paid_invoice NUMERIC(18,2), rt_daily_no_paid_ssn NUMERIC(18,2),
  rt_daily_discount_of_payment NUMERIC(18,2), rt_daily_m_discount_of_payment NUMERIC(18,2), rt_daily_rounded_up NUMERIC(18,2),
  rt_daily_rounded_down NUMERIC(18,2), rt_ereceipt_date TIMESTAMP, rt_ereceipt_zrep_num INTEGER, rt_ereceipt_files_to_send INTEGER,
  rt_ereceipt_sent INTEGER, rt_ereceipt_rej_files INTEGER, rt_ereceipt_kind INTEGER);
