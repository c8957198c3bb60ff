/*
 * Applies the per-article RT VAT helpers of TransArticleExtensions to every article of a
 * transaction, either filling missing RT VAT id and percent fields or removing both.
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

namespace FiscalPrinterEpsonFP90III
{
    public static class TransactionExtensions
    {
        /// <summary>
        /// A null transaction is traced and ignored. Otherwise each article gets its id and percent
        /// looked up independently.
        /// </summary>
        public static void SetRTVatInfos(this Transaction transaction)
        {
            Trace.Trc("RTVatInfos START");

            if (transaction == null)
            {
                Trace.Trc("SetRTVatInfos transaction is null");
                return;
            }

            List<TransArticle> AllTransArt = transaction.GetTransactionItems<TransArticle>();
            foreach (TransArticle transArt in AllTransArt) // assign vat codes
            {
                //se non ho i dati provo a sceglierli
                if (String.IsNullOrEmpty(transArt.GetRTVatId()))
                {
                    transArt.SetRTVatId();
                }
                //se non ho i dati provo a sceglierli
                if (String.IsNullOrEmpty(transArt.GetRTVatIdPercent()))
                {
                    transArt.SetRTVatPercent();
                }
            }

            Trace.Trc("RTVatInfos END");
                    
        }

        /// <summary>
        /// Removes both fields from every article, so a following SetRTVatInfos fills each of them
        /// again from the VAT table.
        /// </summary>
        public static void ClearServerRTVatInfos(this Transaction transaction)
        {
            Trace.Trc("ClearServerRTVatInfos START");

            List<TransArticle> AllTransArt = transaction.GetTransactionItems<TransArticle>();

            foreach (TransArticle transArt in AllTransArt)
            {
                transArt.DeleteServerRTVatCode();
                transArt.DeleteServerRTVatPercent();
            }

            Trace.Trc("ClearServerRTVatInfos END");
        }

        
    }
}
