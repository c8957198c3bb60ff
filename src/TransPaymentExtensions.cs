/*
 * Adds the RT payment type of a payment to printer XML, looking the code up by the payment's
 * Data.ID in a map supplied by the caller.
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
    public static class TransPaymentExtensions
    {
        private const string RTPAYMENTTYPE = "rt-payment-type";
        
        public static void WriteRTFieldsToPrinterTransPayment(this TransPayment transPayment, XmlStringWriter writer, Dictionary<int,int> rtPaymentType)
        {
            // A payment whose ID is not a key in the map gets no rt-payment-type element at all.
            if (rtPaymentType.ContainsKey(transPayment.Data.ID))
            {
                String paimentTypeValue = SafeConvert.ToString(rtPaymentType[transPayment.Data.ID]);
                writer.WriteElement(TransPaymentExtensions.RTPAYMENTTYPE, paimentTypeValue);
            }
        }
    }
}
