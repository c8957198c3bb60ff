/*
 * Nets discount and surcharge amounts per department over one fiscal bill and sends each net to
 * the recorder before the bill closes. Callers call OpenFiscalBill to empty the totals, feed
 * amounts through the two account methods, then call BeforeCloseFiscalBill, which turns each
 * nonzero department net into one ManageDiscountSupplement call. When FiscalDevice.MyInstance.isTR
 * is set, article amounts skip the totals and go to the device at once.
 */
using System;
using System.Collections.Generic;
using TCPOS.FrontEnd.SharedClasses.Lang;

namespace FiscalPrinterEpsonFP90III
{
	public class DiscountsDepartimentizer
	{
		protected Dictionary<int, decimal> _amountsByDepartment;
		protected FiscalTelematicRecorder _device;
		public DiscountsDepartimentizer(FiscalTelematicRecorder myDevice)
		{
			_amountsByDepartment = new Dictionary<int, decimal>();
			_device = myDevice;
		}

		public void OpenFiscalBill()
		{
			_amountsByDepartment.Clear();
		}

		public void AccountSupplementOrDiscount(decimal amount, int itemDepartmentNumber, FiscalDevice.DiscountSupplementType discountType)
		{
			// The amount is negated before it is added, so a positive input becomes a negative net
			// and is later sent as a discount. Types for which IsTransactionApplied returns true
			// are not added here.
			if (!discountType.IsTransactionApplied()) DoAccount(-amount, itemDepartmentNumber);
		}

		public void AccountArticleSupplementOrDiscountAmount(decimal amount, int departmentNumber, string description_discount)
		{
			if(FiscalDevice.MyInstance.isTR)
			{
				DoAccountSingleArticle(amount, departmentNumber, description_discount);
			}
			else
			{
				// Here the amount is added with its sign unchanged, unlike in
				// AccountSupplementOrDiscount.
				DoAccount(amount, departmentNumber);
			}
		}

		public void BeforeCloseFiscalBill()
		{

			foreach (KeyValuePair<int, decimal> amountPerDepartment in _amountsByDepartment)
			{
				if (amountPerDepartment.Value != 0)
				{
					// A negative net is sent as a discount and a positive one as a surcharge, both
					// as an absolute value. For example, +2.00 and -5.00 in department 3 net to
					// -3.00, which is sent as a 3.00 discount.
					bool isDiscount = amountPerDepartment.Value < 0;
					_device.ManageDiscountSupplement(
						null,
						(isDiscount ? "Sconto" : "Supplemento") + " transazione",
						Math.Abs(amountPerDepartment.Value),
						isDiscount ? FiscalDevice.DiscountSupplementType.DiscountDepartment : FiscalDevice.DiscountSupplementType.SurchargeDepartment,
						amountPerDepartment.Key
					);
				}
			}
		}

		protected void DoAccount(decimal amount, int departmentNumber)
		{
			if (!_amountsByDepartment.ContainsKey(departmentNumber))
				_amountsByDepartment.Add(departmentNumber, 0);
			_amountsByDepartment[departmentNumber] += amount;
		}

		protected void DoAccountSingleArticle(decimal amount, int departmentNumber, string description_discount)
		{
			if (amount != decimal.Zero)
			{
				bool isDiscount = amount < decimal.Zero;
				_device.ManageDiscountSupplement(null, description_discount, System.Math.Abs(amount), isDiscount ? FiscalDevice.DiscountSupplementType.DiscountDepartment : FiscalDevice.DiscountSupplementType.SurchargeDepartment, departmentNumber);
			}
		}
	}
}
