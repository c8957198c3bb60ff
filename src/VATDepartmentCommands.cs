/*
 * Builds and sends the frames that program and read the printer's VAT groups and departments
 * through the FiscalDevice connection. Each frame is a four-character command code followed by
 * fixed-width fields: two-digit numbers, four-digit rates in hundredths, prices formatted by the
 * printer utilities and space-padded text. Setters check ranges through the printer's Assert
 * helpers before sending. The getters parse replies at fixed character offsets and fall back to
 * zero or default values when the reply is unusable.
 */
using System;

using TCPOS.Debug;
using TCPOS.DbHelper;
using TCPOS.Utilities;
using TCPOS.Translation;

namespace FiscalPrinterEpsonFP90III
{
    public class VATDepartmentCommands
    {
        #region Private Fields

        /// <summary>
        /// GetVATGroupPercent also requires its reply to begin with cmdGetVATGroup; no other reply
        /// is checked for a prefix.
        /// </summary>
        protected const string cmdSetVATGroup = "4005";
        protected const string cmdGetVATGroup = "4205";
        protected const string cmdSetDepartment = "4002";
        protected const string cmdGetDepartment = "4202";

        private FiscalDevice myPrinter = null;
        /// <summary>
        /// This timeout is passed to every SendFrame call in this class.
        /// </summary>
        private int myTimeout = 5000;

        #endregion

        #region Constructors & Destructors

        public VATDepartmentCommands(FiscalDevice myPrinter)
        {
            this.myPrinter = myPrinter;
        }

        #endregion

        #region VAT Department Commands

        public void SetVATGroup(int group, decimal VATRate)
        {
            // Accepts groups 1 to NumberOfVATGroups - 1 and rates from 0 to 99.99.
            myPrinter.Utils.Assert((group >= 1 && group < myPrinter.NumberOfVATGroups), "Invalid vat group for this printer");
            myPrinter.Utils.Assert((VATRate >= 0 && VATRate <= (decimal)99.99), "Invalid vat rate");

            // Example: group 3 at 22.5% gives "4005" + "03" + "2250". Math.Round on a decimal
            // rounds halves to even, so 4.005% is sent as 0400.
            string cmdSend = cmdSetVATGroup + group.ToString("00") + Convert.ToInt32(Math.Round(VATRate * 100)).ToString("0000");
            string cmdReply;
            myPrinter.MyConnection.SendFrame(cmdSend, out cmdReply, myTimeout, Trl.T("Setting vat group ") + group + Trl.T(" to ") + VATRate + "%");
        }

        public decimal GetVATGroupPercent(int group)
        {
            myPrinter.Utils.AssertVatGroup(group);

            string cmdSend = cmdGetVATGroup + group.ToString("00");
            string cmdReply;
            myPrinter.MyConnection.SendFrame(cmdSend, out cmdReply, myTimeout, Trl.T("Reading VAT% currently assigned to VAT group ") + group);

            decimal returnValue = default(decimal);

            // Only a 10-character reply starting with the query code is parsed, and its last four
            // digits are the rate in hundredths, so a reply ending "2200" gives 22. Any other
            // reply yields 0, the same value a 0% group returns.
            if (!string.IsNullOrEmpty(cmdReply) &&
                cmdReply.IndexOf(cmdGetVATGroup) == 0 && cmdReply.Length == 10)
            {
                returnValue = (decimal)SafeConvert.ToInt32(cmdReply.Substring(6)) / 100;
            }

            return returnValue;
        }

        public void SetDepartment(int departmentNumber, 
            string departmentDescription,
            decimal unitPrice1,
            decimal unitPrice2,
            decimal unitPrice3,
            bool isSingleItemReceipt,
            int VATGroup,
            decimal priceLimit,
            int printGroup,
            int productGroup,
            string invoiceUnitOfMeasure)
        {
            myPrinter.Utils.Assert((departmentNumber >= 1 && departmentNumber <= 99), "Invalid department id: " + departmentNumber);
            // An over-long description or unit of measure is cut to 20 or 2 characters rather than
            // rejected.
            if (!string.IsNullOrEmpty(departmentDescription) && departmentDescription.Length > 20)
            {
                departmentDescription = departmentDescription.Substring(0, 20);
            }
            myPrinter.Utils.AssertVatGroup(VATGroup);
            myPrinter.Utils.Assert((printGroup >= 0 && printGroup <= 10), "Invalid print group");
            myPrinter.Utils.Assert((productGroup >= 0 && productGroup <= 10), "Invalid product group");
            if (!string.IsNullOrEmpty(invoiceUnitOfMeasure) && invoiceUnitOfMeasure.Length > 2)
            {
                invoiceUnitOfMeasure = invoiceUnitOfMeasure.Substring(0, 2);
            }

            // A null description becomes empty so that PadRight yields 20 spaces. A null unit of
            // measure adds nothing, since string concatenation treats null as empty.
            if (departmentDescription == null) departmentDescription = "";
            string cmdSend = cmdSetDepartment + departmentNumber.ToString("00") 
                + departmentDescription.PadRight(20) 
                + myPrinter.Utils.FormatPrice(unitPrice1)
                + myPrinter.Utils.FormatPrice(unitPrice2)
                + myPrinter.Utils.FormatPrice(unitPrice3)
                + (isSingleItemReceipt ? "1" : "0")
                + VATGroup.ToString("00")
                + myPrinter.Utils.FormatPrice(priceLimit)
                + printGroup.ToString("00")
                + productGroup.ToString("00")
                + invoiceUnitOfMeasure;

            string cmdReply;
            myPrinter.MyConnection.SendFrame(cmdSend, out cmdReply, myTimeout, Trl.T("Setting department ") + departmentNumber + ": " + departmentDescription);
        }

        public bool GetDepartment(int departmentNumber,
            out string departmentDescription,
            out decimal unitPrice1,
            out decimal unitPrice2,
            out decimal unitPrice3,
            out bool isSingleItemReceipt,
            out int VATGroup,
            out decimal priceLimit,
            out int printGroup,
            out int productGroup,
            out string invoiceUnitOfMeasure)
        {
            bool departmentExists = false;

            // Every output starts at a default, so an empty reply returns false with null texts
            // and zero numbers.
            departmentDescription = null;
            unitPrice1 = 0;
            unitPrice2 = 0;
            unitPrice3 = 0;
            isSingleItemReceipt = false;
            VATGroup = 0;
            priceLimit = 0;
            printGroup = 0;
            productGroup = 0;
            invoiceUnitOfMeasure = null;

            myPrinter.Utils.Assert((departmentNumber >= 1 && departmentNumber <= 99), "Invalid department id: " + departmentNumber);

            string cmdSend = cmdGetDepartment + departmentNumber.ToString("00");
            string cmdReply;
            myPrinter.MyConnection.SendFrame(cmdSend, out cmdReply, myTimeout, Trl.T("Querying information for department ") + departmentNumber);

            if (!string.IsNullOrEmpty(cmdReply))
            {
                // Fields sit at fixed offsets: description 6-25, three 9-character prices from 26,
                // the single-item flag at 53, VAT group 54-55, price limit 56-64, print and
                // product groups 65-68, and unit of measure 69-70. The description keeps its
                // padding spaces.
                departmentDescription       = cmdReply.Substring(6, 20);
                unitPrice1                  = myPrinter.Utils.ParsePrice(cmdReply.Substring(26, 9));
                unitPrice2                  = myPrinter.Utils.ParsePrice(cmdReply.Substring(35, 9));
                unitPrice3                  = myPrinter.Utils.ParsePrice(cmdReply.Substring(44, 9));
                // The flag is true for any digit above 0.
                isSingleItemReceipt         = (int.Parse(cmdReply.Substring(53, 1)) > 0);
                VATGroup                    = int.Parse(cmdReply.Substring(54, 2));
                priceLimit                  = myPrinter.Utils.ParsePrice(cmdReply.Substring(56, 9));
                printGroup                  = int.Parse(cmdReply.Substring(65, 2));
                productGroup                = int.Parse(cmdReply.Substring(67, 2));
                invoiceUnitOfMeasure        = cmdReply.Substring(69, 2);

                // Any non-empty reply counts as an existing department.
                departmentExists = true;
            }
            return departmentExists;
        }

        #endregion
    }
}
