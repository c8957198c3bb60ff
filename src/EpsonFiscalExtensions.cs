/*
 * Classifies fiscal discount and surcharge types along two independent axes. One axis is whether
 * the type applies to the transaction subtotal or to a single sale or department. The other is
 * whether it is a discount or a surcharge. IsItemApplied and IsSupplement are plain negations of
 * the switch-based methods. An unexpected type therefore asserts and yields false from the switch,
 * which makes it count as item-applied and as a supplement.
 */
#region

using TCPOS.Debug;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.Devices.DevicesProxies;
using TCPOS.FrontEnd.Extensions;
using TCPOS.FrontEnd.UserInterface;
using TCPOS.Utilities;
#endregion

namespace FiscalPrinterEpsonFP90III
{
    public static class EpsonFiscalExtensions
    {
        /// <summary>
        /// Only the subtotal variants, printed or not, are transaction-level. Last-sale and
        /// department variants act on an item.
        /// </summary>
        public static bool IsTransactionApplied(this FiscalDevice.DiscountSupplementType discountType)
        {
            var apply = false;
            switch (discountType)
            {
                case FiscalDevice.DiscountSupplementType.DiscountLastSale:
                case FiscalDevice.DiscountSupplementType.DiscountDepartment:
                case FiscalDevice.DiscountSupplementType.SurchargeLastSale:
                case FiscalDevice.DiscountSupplementType.SurchargeDepartment:
                    apply = false;
                    break;
                case FiscalDevice.DiscountSupplementType.DiscountSubTotalPrinted:
                case FiscalDevice.DiscountSupplementType.DiscountSubTotalNotPrinted:
                case FiscalDevice.DiscountSupplementType.SurchargeSubTotalPrinted:
                case FiscalDevice.DiscountSupplementType.SurchargeSubTotalNotPrinted:
                    apply = true;
                    break;
                default:
                    // After the assert, apply stays false, so release builds treat an unknown type
                    // as item-level instead of failing.
                    Trace.Assert(false, "Unexpected discount type");
                    break;
            }
            return apply;
        }

        /// <summary>
        /// Because this is a negation, it returns true for every type that IsTransactionApplied
        /// rejects, including unknown ones.
        /// </summary>
        public static bool IsItemApplied(this FiscalDevice.DiscountSupplementType discountType) => !discountType.IsTransactionApplied();


        public static bool IsDiscount(this FiscalDevice.DiscountSupplementType discountType)
        {

            // The discount/surcharge split ignores scope. For example, DiscountSubTotalNotPrinted
            // and DiscountLastSale both return true.
            var discount = false;
            switch (discountType)
            {
                case FiscalDevice.DiscountSupplementType.DiscountLastSale:
                case FiscalDevice.DiscountSupplementType.DiscountDepartment:
                case FiscalDevice.DiscountSupplementType.DiscountSubTotalPrinted:
                case FiscalDevice.DiscountSupplementType.DiscountSubTotalNotPrinted:
                    discount = true;
                    break;
                case FiscalDevice.DiscountSupplementType.SurchargeLastSale:
                case FiscalDevice.DiscountSupplementType.SurchargeDepartment:
                case FiscalDevice.DiscountSupplementType.SurchargeSubTotalPrinted:
                case FiscalDevice.DiscountSupplementType.SurchargeSubTotalNotPrinted:
                    discount = false;
                    break;
                default:
                    Trace.Assert(false, "Unexpected discount type");
                    break;
            }
            return discount;
        }

        /// <summary>
        /// As a negation, any value outside the eight listed cases is reported as a supplement.
        /// </summary>
        public static bool IsSupplement(this FiscalDevice.DiscountSupplementType discountType) => !discountType.IsDiscount();
    }
}
