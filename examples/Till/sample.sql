-- Sample data of the example till (first run only).
INSERT INTO shops (id, description, prepay_recharge_vat_id, exempted_article_vat_id, precollected_prepayment_article_id)
  VALUES (1, 'Bar Centrale', 1, 4, 9);
INSERT INTO tills (id, code, till_type) VALUES (1, 'CASSA01', 0);
INSERT INTO operators (id, code, description) VALUES (1, '1', 'Mario Rossi'), (2, '2', 'Luca Bianchi');
INSERT INTO operator_rights (operator_id, right_name) VALUES (1, 'FiscalManagement');
INSERT INTO rt_vats (ID, VAT_PERCENT, DEP, VAT_DESCRIPTION, RT_SALE_TYPES, rt_snd_vat) VALUES
  (1, 22.00, 1, 'IVA 22%', 1, 1), (2, 10.00, 2, 'IVA 10%', 1, 1), (3, 4.00, 3, 'IVA 4%', 1, 1), (4, 0.00, 4, 'Esente', 1, 1);
INSERT INTO vats (id, code, description, percent, rt_vat_id) VALUES
  (1, '22', 'IVA 22%', 22, 1), (2, '10', 'IVA 10%', 10, 2), (3, '4', 'IVA 4%', 4, 3), (4, '0', 'Esente', 0, 4);
INSERT INTO rt_setup (id, rt_paper_saving, rt_enable_printing_payment, rt_financial_report_on_closing, rt_enable_double_invoice,
  rt_sale_types, rt_automatic_storno, rt_max_vouchers, rt_enable_fiscal_rounding, rt_rounding_payment_id)
  VALUES (1, 0, 1, 0, 0, 1, 0, 2, 1, 5);
INSERT INTO payments (id, code, description, payment_type) VALUES
  (1, 'CONT', 'Contanti', 0), (2, 'CARTA', 'Carta di credito', 4), (3, 'TICKET', 'Buono pasto', 1), (4, 'CONV', 'Convenzione', 3),
  (5, 'ARR', 'Arrotondamento', 1), (6, 'RIC', 'Ricarica carta', 0);
INSERT INTO rt_payments_config (payment_id, rt_payment_type) VALUES (1, 0), (2, 0), (3, 1), (4, 3), (5, 4);
INSERT INTO articles (id, description, price, vat_id, programmable, subsidized, causal_id) VALUES
  (1, 'Caffe', 1.20, 2, 0, 1, 0), (2, 'Panino', 4.50, 2, 0, 1, 0), (3, 'Acqua 0.5l', 1.00, 1, 0, 0, 0), (4, 'Giornale', 1.50, 4, 0, 0, 0),
  (5, 'Libro', 12.00, 3, 0, 0, 0), (6, 'Arrotondamento', 0, 1, 1, 0, 0), (7, 'Quota fissa', 1.00, 2, 0, 0, 0),
  (8, 'Buono acquisto', 10.00, 4, 0, 0, 1), (9, 'VAT collection', 0, 1, 0, 0, 0);
INSERT INTO article_causals (id, description, causal_type) VALUES (1, 'Buono', 1);
INSERT INTO subsidies (id, description, amount, fixed_share_article_id) VALUES (1, 'Mensa aziendale', 5.00, 7);
INSERT INTO customers (id, description, card_type, subsidy_id, current_prepay_mode, prepay_recharge_vat) VALUES
  (1, 'Dipendente convenzionato', 3, 1, 0, NULL), (2, 'Carta prepagata IVA anticipata', 1, 0, 3, 22), (3, 'Carta prepagata IVA su copia', 1, 0, 2, 22);
INSERT INTO customers (id, description, card_type, subsidy_id, current_prepay_mode, name, surname, resid_street, resid_zip, resid_city,
  resid_district, resid_country, fiscal_vat_number, fiscal_code) VALUES
  (4, 'Verdi Impianti', 0, 0, 0, 'Giuseppe', 'Verdi', 'Via Roma 10', '20121', 'Milano', 'MI', 'Italia', 'IT01234567890', 'VRDGPP80A01F205X');
INSERT INTO discounts (id, description, percent, application_type) VALUES (1, 'Sconto 10%', 10, 1);
