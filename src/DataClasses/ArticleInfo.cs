/*
 * Holds one receipt line: description texts, quantity, prices, discount, optional taxable amount,
 * VAT percent and comment. The amounts, VAT percent and comment are fixed by the constructor. The
 * description texts, the discount flag and the sub-VAT fields stay writable, and SetDiscount is
 * the only way to change Discount later.
 */
using TCPOS.Translation;

namespace FiscalPrinterEpsonFP90III.DataClasses
{
    public sealed class ArticleInfo
    {
        #region Public properties
        public string Description { get; set; }
        public string QuantityDescription { get; set; }
        public decimal Quantity { get; private set; }
        public decimal UnitPrice { get; private set; }
        public decimal TotalPrice { get; private set; }
        public decimal DiscountedPrice { get; private set; }
        public decimal Discount { get; private set; }
        public string DiscountDescription { get; set; }
        public bool IsDiscount { get; set; } = false;
        public decimal? TaxableAmount { get; private set; }
        public decimal VatPercent { get; private set; }
        /// <summary>
        /// The constructor does not set SubVatPercent or SubVatDepartment, so both stay 0 until a
        /// caller assigns them.
        /// </summary>
        public decimal SubVatPercent { get; set; }
        public int SubVatDepartment { get; set; }
        public string Comment { get; private set; }
        #endregion

        #region Constructor
        public ArticleInfo(string description,
            string quantityDescription,
            decimal quantity,
            decimal unitPrice,
            decimal totalPrice,
            decimal discountedPrice,
            decimal discount,
            decimal? taxableAmount,
            decimal vatPercent,
            string comment)
        {
            this.Description = description;
            this.QuantityDescription = quantityDescription;
            this.Quantity = quantity;
            this.UnitPrice = unitPrice;
            this.TotalPrice = totalPrice;
            this.DiscountedPrice = discountedPrice;
            this.Discount = discount;
            this.TaxableAmount = taxableAmount;
            this.VatPercent = vatPercent;
            this.Comment = comment;
        }
        #endregion

        #region Public methods
        public void SetDiscount(decimal discount, bool? isDiscount = null, string discountDescription = null)
        {
            this.Discount = discount;

            // The generic translated label is written only while DiscountDescription is null or
            // empty, and a non-empty argument then overwrites it; e.g. SetDiscount(2) on an
            // unlabelled line gives the generic label, while a labelled line keeps its own.
            if (string.IsNullOrEmpty(DiscountDescription)) { DiscountDescription = Trl.T("Generic Discount"); }
            if (!string.IsNullOrEmpty(discountDescription)) { this.DiscountDescription = discountDescription; }
            // A null isDiscount keeps the current flag, which is false by default.
            if (isDiscount.HasValue) { this.IsDiscount = isDiscount.Value; }
        }
        #endregion
    }
}
