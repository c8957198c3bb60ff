/*
 * Converts amounts between decimal values and the fixed-width digit strings, in cents, that the
 * printer uses, and wraps tracing so each message starts with the device's type name. Prices go
 * through FormatCents and ParseCents with a factor of 100. The checks go through Assert, which
 * forwards to Trace.Assert.
 */
namespace FiscalPrinterEpsonFP90III
{
    using System;
    using TCPOS.Debug;
    using TCPOS.FrontEnd.DataClasses;

    public class FiscalDeviceUtils
    {
        /// <summary>
        /// One price unit equals 100 string units, so amounts travel as whole cents.
        /// </summary>
        private const int priceFactor = 100;
        public readonly string TracePrefix;
        private FiscalDevice myDevice;

        public FiscalDeviceUtils(FiscalDevice myDevice)
        {
            this.myDevice = myDevice;
            if (myDevice != null)
                TracePrefix = myDevice.GetType().Name + ": ";
        }

        /// <summary>
        /// Formats a price as 9 digits of cents, for example 12.34 becomes "000001234".
        /// </summary>
        public string FormatPrice(decimal price)
        {
            AssertValidPrice(price, "This");
            return FormatCents(price, 9);
        }

        public decimal ParsePrice(string strPrice)
        {
            // The string must be exactly 9 characters long, the width FormatPrice produces.
            Assert(!String.IsNullOrEmpty(strPrice) && strPrice.Length == 9, 
                "Invalid price string: " + strPrice);
            return ParseCents(strPrice);
        }

        public string FormatCents(decimal price, int numDigits = 9)
        {
            // Math.Round on a decimal rounds half to even, so 12.345 becomes 1234 cents and 12.355
            // becomes 1236.
            return Convert.ToInt32(Math.Round(price * priceFactor, 0)).ToString("D" + numDigits);
        }

        public string FormatInteger(int amount, int numDigits)
        {
            // The value must fit the width, for example 0 to 999 for 3 digits.
            Assert(amount >= 0 && amount < Math.Pow(10, numDigits),
                "Number " + amount + " cannot be represented with " + numDigits + " digits");
            return amount.ToString("D" + numDigits);
        }

        public decimal ParseCents(string strPrice)
        {
            return Decimal.Parse(strPrice) / priceFactor;
        }

        public int ParseInteger(string strNumber)
        {
            return Int32.Parse(strNumber);
        }

        public decimal ParseCents(string strData, int startIndex, int numDigits)
        {
            // The slice must lie wholly inside strData. For example, a start of 4 with 9 digits
            // needs at least 13 characters.
            Assert(!String.IsNullOrEmpty(strData) && strData.Length >= startIndex + numDigits && startIndex >= 0 && numDigits >= 1,
                "Cannot parse number of " + numDigits + " digits from position " + startIndex + " of string '" + strData + "'");

            return ParseCents(strData.Substring(startIndex, numDigits));
        }

        public int ParseInteger(string strData, int startIndex, int numDigits)
        {
            Assert(!String.IsNullOrEmpty(strData) && strData.Length >= startIndex + numDigits && startIndex >= 0 && numDigits >= 1,
                "Cannot parse number of " + numDigits + " digits from position " + startIndex + " of string '" + strData + "'");

            return ParseInteger(strData.Substring(startIndex, numDigits));
        }

        public void AssertValidPrice(decimal price, string parameterName)
        {
            // 9999999.99 is the largest value whose cents fit the 9 digits of FormatPrice.
            Assert(price <= 9999999.99m, parameterName + " is not a valid price: " + price);
        }

        public void AssertVatGroup(int VATGroup)
        {
            // Valid groups run from 0 up to one below the device's NumberOfVATGroups.
            Assert(VATGroup >= 0 && VATGroup < myDevice.NumberOfVATGroups,
                "Invalid vat group for this printer: " + VATGroup);
        }

        public void Assert(bool condition, string message)
        {
            Trace.Assert(condition, TracePrefix + message);
        }

        public void Log(string message, params Object[] others)
        {
            Trace.Log(TracePrefix + message, others);
        }

        public void Trc(string message, params Object[] others)
        {
            Trace.Trc(TracePrefix + message, others);
        }

        public void Log(string message, Exception exc)
        {
            // The exception message is appended on a new line in brackets after the prefix and the
            // message.
            Trace.Log("{0}{1}{2}", TracePrefix, message, "\r\n[" + exc.Message + "]");
        }

        public void LogException(Exception exc, string extraMessage = null)
        {
            Trace.LogException(exc, TracePrefix + extraMessage, true);
        }

    }
}
