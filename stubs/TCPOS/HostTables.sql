-- Stand-in for the TCPOS host: the host's tables (LocalDB runs this when it creates a new database).
-- SQLite / PostgreSQL, unquoted identifiers; dates are stored as 'yyyy-MM-dd HH:mm:ss'.
CREATE TABLE shops (id INTEGER PRIMARY KEY, description VARCHAR(50), rt_service TIMESTAMP,
  prepay_recharge_vat_id INTEGER, exempted_article_vat_id INTEGER, precollected_prepayment_article_id INTEGER);
CREATE TABLE tills (id INTEGER PRIMARY KEY, code VARCHAR(20), till_type INTEGER, fiscal_bill_template_id INTEGER,
  bill_template_id INTEGER, invoice_template_id INTEGER, default_pricelevel_id INTEGER, rt_till_frmw_update INTEGER);
CREATE TABLE vats (id INTEGER PRIMARY KEY, code VARCHAR(10), description VARCHAR(50), percent NUMERIC(5,2), rt_vat_id INTEGER);
CREATE TABLE articles (id INTEGER PRIMARY KEY, description VARCHAR(50), price NUMERIC(18,2), vat_id INTEGER,
  programmable INTEGER,                                                                                     -- price entered at the till
  subsidized INTEGER, causal_id INTEGER);                                                                   -- paid by a subsidy; article_causals.id
CREATE TABLE article_causals (id INTEGER PRIMARY KEY, description VARCHAR(50), causal_type INTEGER);             -- DbArticleCausal.Types
CREATE TABLE subsidies (id INTEGER PRIMARY KEY, description VARCHAR(50), amount NUMERIC(18,2), fixed_share_article_id INTEGER);
CREATE TABLE customers (id INTEGER PRIMARY KEY, description VARCHAR(50), card_type INTEGER, subsidy_id INTEGER, -- DbCustomer.Types
  current_prepay_mode INTEGER, prepay_recharge_vat NUMERIC(5,2),                                            -- PrepayMode
  name VARCHAR(50), surname VARCHAR(50), resid_street VARCHAR(50), resid_zip VARCHAR(10), resid_city VARCHAR(50), -- fiscal data
  resid_district VARCHAR(10), resid_country VARCHAR(50), fiscal_vat_number VARCHAR(20), fiscal_code VARCHAR(16));    -- (invoices)
CREATE TABLE discounts (id INTEGER PRIMARY KEY, description VARCHAR(50), percent NUMERIC(5,2), application_type INTEGER); -- DbDiscount.ApplicationType
CREATE TABLE payments (id INTEGER PRIMARY KEY, code VARCHAR(20), description VARCHAR(50), payment_type INTEGER);  -- DbPayment.PaymentType
CREATE TABLE operators (id INTEGER PRIMARY KEY, code VARCHAR(20), description VARCHAR(50));
CREATE TABLE operator_rights (operator_id INTEGER, right_name VARCHAR(40));                                      -- e.g. FiscalManagement
CREATE TABLE pricelevels (id INTEGER PRIMARY KEY, description VARCHAR(50));
CREATE TABLE templates (id INTEGER PRIMARY KEY, xslt TEXT);                                                       -- BLogic.TransformXmlData
CREATE TABLE transactions (id INTEGER PRIMARY KEY, guid VARCHAR(36), till_id INTEGER, trans_num INTEGER, split_num INTEGER,
  trans_date TIMESTAMP, bookkeeping_date TIMESTAMP, operator_id INTEGER, total NUMERIC(18,2), fiscal_bill INTEGER,
  fiscal_closing_num INTEGER, fiscal_return_id VARCHAR(60), delete_type INTEGER, invoice_num INTEGER,
  rt_document_number VARCHAR(20), rt_void_fiscal_closing_num INTEGER, rt_void_fiscal_bill_num INTEGER,     -- written by the plug-in
  fiscal_printer_ip VARCHAR(40), printer_serial_number VARCHAR(20), rt_lottery_code VARCHAR(200), rt_vat_ventilation INTEGER);
CREATE TABLE trans_articles (id INTEGER PRIMARY KEY, transaction_id INTEGER, article_id INTEGER, description VARCHAR(50),
  quantity NUMERIC(18,3), unit_price NUMERIC(18,2), total_price NUMERIC(18,2), vat_id INTEGER, vat_percent NUMERIC(5,2),
  rt_vat_id INTEGER, rt_vat_percent NUMERIC(5,2));                                                          -- written by the plug-in
CREATE TABLE trans_payments (id INTEGER PRIMARY KEY, transaction_id INTEGER, payment_id INTEGER, amount NUMERIC(18,2));
CREATE TABLE shifts (id INTEGER PRIMARY KEY, level INTEGER, bookkeeping_date TIMESTAMP, fiscal_turnover_amount NUMERIC(18,2),
  fiscal_return_transactions_amount NUMERIC(18,2), grand_turnover_amount NUMERIC(18,2), grand_refunds_amount NUMERIC(18,2),
  grand_voids_amount NUMERIC(18,2), fiscal_voids_amount NUMERIC(18,2), fiscal_printer_ip VARCHAR(40));     -- the last three by the plug-in
