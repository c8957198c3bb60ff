-- Sample data of the example till (first run only).
INSERT INTO shops (id, description) VALUES (1, 'Bar Centrale');
INSERT INTO tills (id, code, till_type) VALUES (1, 'CASSA01', 0);
INSERT INTO operators (id, code, description) VALUES (1, '1', 'Mario Rossi'), (2, '2', 'Luca Bianchi');
INSERT INTO operator_rights (operator_id, right_name) VALUES (1, 'FiscalManagement');
INSERT INTO rt_vats (ID, VAT_PERCENT, DEP, VAT_DESCRIPTION, RT_SALE_TYPES, rt_snd_vat) VALUES
  (1, 22.00, 1, 'IVA 22%', 1, 1), (2, 10.00, 2, 'IVA 10%', 1, 1), (3, 4.00, 3, 'IVA 4%', 1, 1), (4, 0.00, 4, 'Esente', 1, 1);
INSERT INTO vats (id, code, description, percent, rt_vat_id) VALUES
  (1, '22', 'IVA 22%', 22, 1), (2, '10', 'IVA 10%', 10, 2), (3, '4', 'IVA 4%', 4, 3), (4, '0', 'Esente', 0, 4);
INSERT INTO rt_setup (id, rt_paper_saving, rt_enable_printing_payment, rt_financial_report_on_closing, rt_enable_double_invoice,
  rt_sale_types, rt_automatic_storno, rt_max_vouchers, rt_enable_fiscal_rounding, rt_rounding_payment_id)
  VALUES (1, 0, 1, 0, 0, 1, 0, 2, 0, 0);
INSERT INTO payments (id, code, description, payment_type) VALUES
  (1, 'CONT', 'Contanti', 0), (2, 'CARTA', 'Carta di credito', 1), (3, 'TICKET', 'Buono pasto', 1), (4, 'CONV', 'Convenzione', 3);
INSERT INTO rt_payments_config (payment_id, rt_payment_type) VALUES (1, 0), (2, 0), (3, 1), (4, 3);
INSERT INTO articles (id, description, price, vat_id) VALUES
  (1, 'Caffe', 1.20, 2), (2, 'Panino', 4.50, 2), (3, 'Acqua 0.5l', 1.00, 1), (4, 'Giornale', 1.50, 4), (5, 'Libro', 12.00, 3),
  (6, 'Arrotondamento', 0, 1);
