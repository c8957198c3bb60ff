/*
 * Non-working-period setting codes; NotAvailable (-1) is the only member without a display label.
 */
using TCPOS.Translation;

namespace FiscalPrinterEpsonFP90III.Enums
{
    public enum NonWorkingPeriod
    {
        NotAvailable = -1,
        [Trl_T("Disabilitato")]
        Disabled = 0,
        [Trl_T("Eseguire Z-Report")]
        PerformZReport = 1
    }
}
