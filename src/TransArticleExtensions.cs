/*
 * Attaches RT VAT data to transaction articles as custom fields, read from the VAT table: the
 * non-standard "rt_vat_id" column and the VAT percent. It writes these fields either to printer
 * XML under hyphenated names or to database fields under underscored names. SerializeRTInfo groups
 * a transaction's articles by RT VAT id into gross, net and VAT totals, then appends a prepayment
 * block when SetRTPrepaymentInfos has stored one. The fields must be filled, for example through
 * TransactionExtensions.SetRTVatInfos, before serialising, because SerializeRTInfo only reads
 * them.
 */
using System.Xml.Serialization;
using System;
using System.Collections.Generic;
using System.Data.Common;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.Debug;
using TCPOS.FrontEnd.Devices;
using TCPOS.DbHelper;
using System.Globalization;

namespace FiscalPrinterEpsonFP90III
{
    public static class TransArticleExtensions
    {
        /// <summary>
        /// The hyphenated names serve as both custom-field keys and XML element names; the
        /// underscored names are the matching database column names.
        /// </summary>
        private const string RTVATID = "rt-vat-id";
        private const string RTVATIDPERCENT = "rt-vat-percent";
        private const string RTVATID_DB = "rt_vat_id";
        private const string RTVATIDPERCENT_DB = "rt_vat_percent";

        /// <summary>
        /// Public because the presence of this custom field on a transaction is what makes
        /// SerializeRTInfo emit the rt-prepayment block.
        /// </summary>
        public const string RTPREPAYMENTAMOUNT = "rt-prepayment-amount";
        private const string RTPREPAYMENTDESCRIPTION = "rt-prepayment-description";
        private const string RTPREPAYMENTVATID = "rt-prepayment-vat-id";
        private const string RTPREPAYMENTVATCODE = "rt-prepayment-vat-code";
        private const string RTPREPAYMENTVATPERCENT = "rt-prepayment-vat-percent";


        /// <summary>
        /// Deletes only when the field is present.
        /// </summary>
        public static void DeleteServerRTVatCode(this TransArticle transArticle)
        {
            if (transArticle.GetCustomField(RTVATID) != null)
                transArticle.DeleteCustomField(RTVATID);
        }

        public static void DeleteServerRTVatPercent(this TransArticle transArticle)
        {
            if (transArticle.GetCustomField(RTVATIDPERCENT) != null)
                transArticle.DeleteCustomField(RTVATIDPERCENT);
        }

        public static String GetRTVatId(this TransArticle transArticle)
        {
            return SafeConvert.ToString(transArticle.GetCustomField(RTVATID));
        }

        /// <summary>
        /// Looks up the article's VAT by VatID at the business-logic bookkeeping date and copies
        /// its "rt_vat_id" value as an Int32. If the VAT or that column is missing, nothing is set
        /// and GetRTVatId stays empty.
        /// </summary>
        public static void SetRTVatId(this TransArticle transArticle)
        {
            DbVat articleVat = transArticle.BL.DB.GetVatByID(transArticle.VatID, transArticle.BL.BookkeepingDate);

            if (articleVat != null)
            {
                NonStandardField rtVatID = articleVat.GetOtherFieldByname(TransArticleExtensions.RTVATID_DB);
                if (rtVatID != null)
                {
                    Int32 rtVatIdValue = SafeConvert.ToInt32(rtVatID.Value);
                    transArticle.SetCustomField(TransArticleExtensions.RTVATID, rtVatIdValue);
                }
            }
        }

        public static String GetRTVatIdPercent(this TransArticle transArticle)
        {
            return SafeConvert.ToString(transArticle.GetCustomField(RTVATIDPERCENT));
        }

        public static void SetRTVatPercent(this TransArticle transArticle)
        {
            DbVat articleVat = transArticle.BL.DB.GetVatByID(transArticle.VatID, transArticle.BL.BookkeepingDate);

            if (articleVat != null)
            {
                // Stored as text in invariant "N2" form, so a 22 percent rate becomes "22.00";
                // readers parse it back with the invariant culture.
                transArticle.SetCustomField(TransArticleExtensions.RTVATIDPERCENT, articleVat.Percent.ToString("N2", CultureInfo.InvariantCulture));
            }
        }
        
        /// <summary>
        /// Writes each element only when its value is non-empty, so articles without RT data add
        /// nothing.
        /// </summary>
        public static void WriteRTFieldsToPrinter(this TransArticle transArticle, XmlStringWriter writer)
        {
              String rtVatId;
              String rtVatPercent;

              rtVatId = transArticle.GetRTVatId();
              if (!String.IsNullOrEmpty(rtVatId))
                  writer.WriteElement(TransArticleExtensions.RTVATID, rtVatId);

              rtVatPercent = transArticle.GetRTVatIdPercent();
              if (!String.IsNullOrEmpty(rtVatPercent))
                  writer.WriteElement(TransArticleExtensions.RTVATIDPERCENT, rtVatPercent);
        }

        /// <summary>
        /// Totals articles per RT VAT id, then writes one rt-vat element per id with its percent,
        /// gross, net and VAT amounts. After that it writes the prepayment block when one is stored
        /// on the transaction.
        /// </summary>
        public static void SerializeRTInfo(this Transaction transaction, XmlStringWriter writer)
        {
            Dictionary<String, Decimal> vatList = new Dictionary<String, Decimal>();
            Dictionary<String, String> vatPercentList = new Dictionary<String, String>();

            foreach (TransArticle transArticle in transaction.GetTransactionItems<TransArticle>())
            {
                String rtVatId = transArticle.GetRTVatId();
                // The first article seen for an id fixes the percent of that group; later articles
                // with the same id but another percent do not change it. Without a stored RT
                // percent, the article's own VatPercent in "N2" form is used.
                if (!vatList.ContainsKey(rtVatId))
                {
                    vatList.Add(rtVatId, 0);
                    vatPercentList.Add(rtVatId, String.IsNullOrEmpty(transArticle.GetRTVatIdPercent()) ? transArticle.VatPercent.ToString("N2", CultureInfo.InvariantCulture) : transArticle.GetRTVatIdPercent());
                }

                // Offered and discarded articles still create their group, so an id can be written
                // with a zero amount, but they add nothing to it.
                if (!transArticle.Offered && !transArticle.Discarded)
                {
                    vatList[rtVatId] += transArticle.TotalDiscountedPriceWithSubitems;
                }
            }

            writer.WriteStartElement("rt-vats");
            foreach (String rtVatId in vatList.Keys)
            {
                // A failure while parsing or writing one group is traced and only that group is
                // skipped; the loop continues with the rest.
                try
                {
                    Trace.Trc("percent: {0}", vatPercentList[rtVatId]);
                    Decimal percent = Decimal.Parse(vatPercentList[rtVatId], NumberStyles.Number, CultureInfo.InvariantCulture);
                    Trace.Trc("gross amount: {0}", vatList[rtVatId]);
                    Decimal grossAmount = vatList[rtVatId];
                    // Net is rounded to two decimals with Math.Round's default round-half-to-even.
                    // Example: gross 10.00 at 22 gives 1000/122 = 8.1967, rounded to 8.20, so VAT
                    // is 1.80. Because VAT is gross minus net, the two always add up to gross
                    // exactly.
                    Decimal netAmount = Math.Round(grossAmount * 100 / (100 + percent), 2);
                    Trace.Trc("netamount: {0}", netAmount);
                    Decimal vatAmount = grossAmount - netAmount;
                    Trace.Trc("netamount: {0}", vatAmount);

                    writer.WriteStartElement("rt-vat");
                    writer.WriteElement("id", rtVatId);
                    writer.WriteElement("percent", vatPercentList[rtVatId]);
                    writer.WriteElement("gross-amount", grossAmount.ToString("N2", CultureInfo.InvariantCulture));
                    writer.WriteElement("net-amount", netAmount.ToString("N2", CultureInfo.InvariantCulture));
                    writer.WriteElement("vat-amount", vatAmount.ToString("N2", CultureInfo.InvariantCulture));
                    writer.WriteEndElement();
                }
                catch (Exception ex)
                {
                    Trace.Trc(ex.Message);
                }
            }
            writer.WriteEndElement();

            // The prepayment values are written as stored by SetPrepaymentInfos: VAT code,
            // percent, article description and the summed amount.
            if (transaction.GetCustomField(RTPREPAYMENTAMOUNT) != null)
            {
                writer.WriteStartElement("rt-prepayment");
                    writer.WriteElement("code", transaction.GetCustomField(RTPREPAYMENTVATCODE));
                    writer.WriteElement("percent", transaction.GetCustomField(RTPREPAYMENTVATPERCENT));
                    writer.WriteElement("description", transaction.GetCustomField(RTPREPAYMENTDESCRIPTION));
                    writer.WriteElement("amount", transaction.GetCustomField(RTPREPAYMENTAMOUNT));
                writer.WriteEndElement(); // rt-prepayment

            }
        }
        

        
        /// <summary>
        /// Scrive i campi di TransArticle sul db
        /// </summary>
        public static void WriteRTFieldsToDB(this TransArticle transArticle, XmlStringWriter writer)
        {
            String rtVatId;
            String rtVatPercent;

            // Database fields use the underscored column names; empty values are skipped exactly
            // as in WriteRTFieldsToPrinter.
            rtVatId = transArticle.GetRTVatId();
            if (!String.IsNullOrEmpty(rtVatId))
                writer.WriteField(TransArticleExtensions.RTVATID_DB, rtVatId);

            rtVatPercent = transArticle.GetRTVatIdPercent();
            if (!String.IsNullOrEmpty(rtVatPercent))
            {
                // Parses the invariant "N2" text back to a decimal, so "22.00" is stored as 22.00.
                // Text not in that form makes Decimal.Parse throw, and this method does not catch
                // it.
                Decimal rtVatPercentD = Decimal.Parse(rtVatPercent, NumberStyles.Number, CultureInfo.InvariantCulture);
                writer.WriteField(TransArticleExtensions.RTVATIDPERCENT_DB, rtVatPercentD);
            }
                
        }


        /// <summary>
        /// Reads the shop's prepay_vatcoll_article_id column; SafeConvert turns the raw value into
        /// an Int32.
        /// </summary>
        public static Int32 RTPrepaymentArticleId(this DbShop dbShop)
        {
            return SafeConvert.ToInt32(dbShop["prepay_vatcoll_article_id"]);
        }
        

        /// <summary>
        /// Stores the prepayment amount, the article description and a VAT code, id and percent.
        /// The VAT comes from the shop's PrepayRechargeVatID at the transaction's bookkeeping date.
        /// </summary>
        private static void SetPrepaymentInfos(this Transaction transaction, Decimal amount, DbArticle article)
        {
            transaction.SetCustomField(RTPREPAYMENTAMOUNT, amount);
            transaction.SetCustomField(RTPREPAYMENTDESCRIPTION, article.Description);

            //trovo la percentuale dell' iva:
            DbVat trovato = null;
            Trace.Trc("PrepayRechargeVatID {0}", transaction.BL.DB.Shop.PrepayRechargeVatID);
            trovato = transaction.BL.DB.GetVatByID(transaction.BL.DB.Shop.PrepayRechargeVatID, transaction.BookkeepingDate);
            if (trovato == null)
            {
                Trace.Trc("vat not found");
                // When that VAT is not found, the first entry of the VAT list is used, so the
                // prepayment still gets a code and a percent.
                trovato = transaction.BL.DB.Vats[0];
            }
            Trace.Trc("assuming vat {0}-{1}-{2} for prepayment", trovato.Code, trovato.Description, trovato.Percent);
            transaction.SetCustomField(RTPREPAYMENTVATCODE, trovato.Code);
            transaction.SetCustomField(RTPREPAYMENTVATID, trovato.ID);
            transaction.SetCustomField(RTPREPAYMENTVATPERCENT, trovato.Percent);

        }

        /// <summary>
        /// Removes all five prepayment fields together, so SerializeRTInfo writes no prepayment
        /// block afterwards.
        /// </summary>
        private static void DeletePrepaymentInfo(this Transaction transaction)
        {
            transaction.DeleteCustomField(RTPREPAYMENTAMOUNT);
            transaction.DeleteCustomField(RTPREPAYMENTDESCRIPTION);
            transaction.DeleteCustomField(RTPREPAYMENTVATCODE);
            transaction.DeleteCustomField(RTPREPAYMENTVATID);
            transaction.DeleteCustomField(RTPREPAYMENTVATPERCENT);
        }

        /// <summary>
        /// Recomputes the prepayment fields from the current payments on each call. Prepayments of
        /// 10 and 5 give 15. A positive sum is stored only when the shop's article id is positive
        /// and the article exists; every other outcome, including a zero or negative sum, clears
        /// the fields.
        /// </summary>
        public static void SetRTPrepaymentInfos(this Transaction transaction)
        {
            Trace.Trc("SetRTPrepaymentInfos START");

            TransPayment[] transPayments = transaction.GetPayments();
            decimal paymentAmount = 0;

            if (transPayments != null && transPayments.Length > 0)
            {
                foreach (TransPayment transPayment in transPayments)
                {
                    if (transPayment.IsPrepayment)
                    {
                        paymentAmount = paymentAmount + transPayment.Amount;
                    }
                }
            }

            if (paymentAmount > 0)
            {
                Int32 articleId =transaction.BL.DB.Shop.PrecollectedPrepaymentArticleId;
                if (articleId > 0)
                {
                    DbArticle article = transaction.BL.DB.GetArticleByID(articleId);
                    if (article != null)
                    {
                        transaction.SetPrepaymentInfos(paymentAmount, article);
                    }
                    else
                    {
                        Trace.Trc("prepayment article not found");
                        transaction.DeletePrepaymentInfo();
                    }
                }
                else
                {
                    Trace.Trc("prepayment article not set");
                    transaction.DeletePrepaymentInfo();
                }
            }
            else
            {
                transaction.DeletePrepaymentInfo();
            }

            Trace.Trc("SetRTPrepaymentInfos END");
        }
    }
}
