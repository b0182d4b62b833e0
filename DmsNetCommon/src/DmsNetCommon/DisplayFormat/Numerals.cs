using System.Globalization;
using System.Text;

namespace DmsNetCommon.DisplayFormat
{
    public static class Numerals
    {
        /// <summary>
        /// The text with its digits 0-9 written in the native digits of the current culture.
        /// </summary>
        public static string PrintNumerals(string text)
        {
            if (text == null)
                return null;
            string[] digits = CultureInfo.CurrentCulture.NumberFormat.NativeDigits;
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
                sb.Append(c >= '0' && c <= '9' ? digits[c - '0'] : c.ToString());
            return sb.ToString();
        }
    }
}
