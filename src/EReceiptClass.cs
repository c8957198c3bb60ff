/*
 * Provides an enum helper that returns a value's Description attribute text, and a transaction
 * item that carries an e-receipt code and shows it in its description. When the code is empty, the
 * item falls back to the base description.
 */
using System;
using TCPOS.FrontEnd.BusinessLogic;
using TCPOS.FrontEnd.Devices;
using TCPOS.FrontEnd.Extensions;
using System.ComponentModel;
using TCPOS.FrontEnd.DataClasses;
using TCPOS.Translation;

namespace FiscalPrinterEpsonFP90III
{
    public static class EReceiptClass
    {
        public static string GetEnumDescription(this System.Enum enumValue)
        {
            // The field is looked up by the value's name. A value with no single named member,
            // such as a combined flag set or an undefined number, gives a null field, so the ?.
            // yields null and the method returns ToString().
            System.Reflection.FieldInfo fi = enumValue.GetType().GetField(enumValue.ToString());

            DescriptionAttribute[] attributes = (DescriptionAttribute[])fi?.GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes != null && attributes.Length > 0)
                return attributes[0].Description;
            else
                return enumValue.ToString();
        }


        public class TransEReceipt : TransItem
        {
            public string codeEReceipt;
            public TransEReceipt() : base() { }

            public TransEReceipt(string CodEReceipt) : base()
            {
                this.codeEReceipt = CodEReceipt;
            }

            public override string Description
            {
                get
                {
                    // With a non-empty code, the description becomes the translated "EReceiptCode:
                    // {0}" text in place of the base item description.
                    if (!string.IsNullOrEmpty(codeEReceipt))
                    {
                        return Trl.T("EReceiptCode: {0}", new object[] { codeEReceipt });
                    }
                    return base.Description;
                }
            }
        }
    }

}
