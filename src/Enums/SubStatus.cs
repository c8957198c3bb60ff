/*
 * Printer sub-status codes with display labels; NotAvailable (-1) has none, and codes 3 and 4
 * share one label, so their display text cannot tell them apart.
 */
using TCPOS.Translation;


namespace FiscalPrinterEpsonFP90III.Enums
{
    public enum SubStatus
    {
        NotAvailable = -1,
        [Trl_T("Certificati mancanti")]
        NoCertificates = 2,
        [Trl_T("Certificati Incompleti")]
        IncompleteCertificates1 = 3,
        [Trl_T("Certificati Incompleti")]
        IncompleteCertificates2 = 4,
        [Trl_T("Da censire")]
        CensusToTake = 5,
        [Trl_T("Censito")]
        CensusTaken = 6,
        [Trl_T("Attivato")]
        Activated = 7,
        [Trl_T("Programmato registratore telematico")]
        RTProgrammed = 8
    }
}
