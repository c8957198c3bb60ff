/*
 * A thin front that builds a VAT department manager over a command sender for the given printer
 * and forwards calls to it. It trusts caches only when the printer's IP address is null or empty.
 * GetDepartment may program VAT groups and departments on the device.
 */
namespace FiscalPrinterEpsonFP90III
{
    public class VATDepartmentizer
    {
        #region Private Members

        internal VATDepartmentManager myVatDepartmentManager;

        #endregion

        #region Constructors & Destructors

        public VATDepartmentizer(FiscalDevice myPrinter, int numOfProgrammableDepartments)
        {
            myVatDepartmentManager = new VATDepartmentManager(new VATDepartmentCommands(myPrinter), string.IsNullOrEmpty(myPrinter.IPAddress), numOfProgrammableDepartments);
        }

        #endregion

        #region Public Virtual Methds

        public void NewTransaction()
        {
            myVatDepartmentManager.NewTransaction();
        }

        public int GetDepartment(decimal VATPercent)
        {
            return myVatDepartmentManager.GetOrSetDepartment(VATPercent);
        }

        public decimal GetVatPercent(int numDepartment)
        {
            return myVatDepartmentManager.GetVatPercent(numDepartment);
        }
        #endregion

    }
}
