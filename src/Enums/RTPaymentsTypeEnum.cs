/*
 * Payment kinds with translatable display labels; values 0 to 5 are contiguous, so any int in that
 * range casts to a named member.
 */
using TCPOS.Translation;

namespace FiscalPrinterEpsonFP90III.Enums
{
    public enum RTPaymentsTypeEnum
    {
        [Trl_T("none")]
        None = 0,
        [Trl_T("ticket")]
        Ticket = 1,
        [Trl_T("non riscosso")]
        NonRiscosso = 2, 
        [Trl_T("non riscosso segue fattura")]
        NonRiscossoSegueFattura = 3, 
        [Trl_T("sconto a pagare")]
        ScontoAPagare = 4, 
        [Trl_T("sconto a pagare buono multiuso")]
        ScontoAPagareBuoniMultiuso = 5
    }
}
