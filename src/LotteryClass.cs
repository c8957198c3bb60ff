/*
 * Groups the lottery support types: an extension that turns an enum value into the text of its
 * Description attribute, a transaction item carrying a lottery code, and two enums for submission
 * outcomes and server error codes. GetEnumDescription is how values of these enums become readable
 * text, falling back to the member name when no description exists.
 */
using System;
using System.ComponentModel;
using System.IO;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.Devices;
using TCPOS.Devices.Tools;
using TCPOS.Utilities;
using TCPOS.Translation;
using TCPOS.FrontEnd.Devices.SharedInterfaces;
using System.Windows.Forms;
using TCPOS.FrontEnd.Devices;

namespace FiscalPrinterEpsonFP90III
{
    public static class LotteryClass
    {
        public static string GetEnumDescription(this Enum enumValue)
        {
            // GetField returns null for a value that matches no named member, such as
            // (LotterySSResult)7, and the null-conditional then leaves attributes null. Example:
            // LotterySSResult.NotAvailable has no attribute, so the result is "NotAvailable",
            // while SentOK gives "OK sent and got answer".
            var field = enumValue.GetType().GetField(enumValue.ToString());

            var attributes = (DescriptionAttribute[])field?.GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes == null || attributes.Length == 0)
                return enumValue.ToString();
            else
                return attributes[0].Description;
        }

        #region Lottery interfaces

        public class TransLotteryCode : TransItem
        {
            /// <summary>
            /// Stays null after the parameterless constructor, and a null or empty code makes
            /// Description fall back to the base item's text.
            /// </summary>
            public string codeLott;

            public TransLotteryCode()
            {

            }
            public TransLotteryCode(string CodLotteria)
            {
                this.codeLott = CodLotteria;
            }

            override public string Description
            {
                get
                {
                    if (!string.IsNullOrEmpty(this.codeLott))
                    {
                        // The format string is passed through translation before the code is
                        // inserted into it.
                        return Trl.T("LotteryCode: {0}", this.codeLott);
                    }
                    else
                    {
                        return base.Description;
                    }
                }
            }
        }

        #region Codici esiti
        /// <summary>
        /// Values are fixed explicitly. NotAvailable, at -1, has no Description, so
        /// GetEnumDescription returns its name.
        /// </summary>
        public enum LotterySSResult
        {
            NotAvailable = -1,
            [Description("OK sent and got answer")]
            SentOK = 0,
            [Description("To send")]
            ToSend = 1,
            [Description("Array of 100 receipt")]
            ArrayOf100 = 2,
            [Description("Rejected with code")]
            RejectedWithCode = 3,
            [Description("Rejected w/o code")]
            RejectedWOCode = 4,
            [Description("Not Found")]
            NotFound = 5
        }

        /// <summary>
        /// Lottery - Server Answer Errors
        /// </summary>
        public enum LotterySSErrCode
        {
            /// <summary>
            /// Members carry explicit, non-consecutive numbers: 0, then 300 to 309, then 99999.
            /// Each Description is the text GetEnumDescription returns for that member.
            /// </summary>
            NotAvailable = -1,

            [Description("XML non conforme al tracciato")]
            XmlKO = 0,
            [Description("Superata la soglia massima di elementi nel tracciato XML")]
            XmlMaxItem = 300,
            [Description("Vincoli dimensionali del file XML superati")]
            XmlDimKO = 301,
            [Description("Servizio momentaneamente non disponibile")]
            OutOfService = 302,
            [Description("Dispositivo non ‘IN SERVIZIO’")]
            NotInService = 303,
            [Description("Certificato non valido")]
            XmlCertificateKO = 304,
            [Description("La tipologia del dispositivo non è valida")]
            DeviceErr = 305,
            [Description("File trasmesso duplicato")]
            FileDuplicate = 306,
            [Description("La data del documento commerciale è nel futuro")]
            DateErr = 307,
            [Description("Dati di pagamento non congruenti")]
            PaymentNotCongr = 308,
            [Description("Superato il numero massimo di chiamate nell’unità di tempo")]
            MaxCall = 309,
            [Description("XML con firma non integra")]
            XmlSignErr = 99999,

        }
        #endregion

        #endregion
    }
}
