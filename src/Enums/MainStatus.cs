/*
 * Printer main status codes; NotAvailable (-1) is the only member without a display label.
 */
using TCPOS.Translation;


namespace FiscalPrinterEpsonFP90III.Enums
{
    public enum MainStatus
    {
        NotAvailable = -1,
        [Trl_T("Non in servizio (MF mode)")]
        NotInService = 1,
        [Trl_T("In servizio (RT mode)")]
        InService = 2
    }
}
