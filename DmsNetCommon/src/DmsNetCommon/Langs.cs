using System.Globalization;

namespace DmsNetCommon
{
    public static class Langs
    {
        public enum LangCodeFormat
        {
            /// <summary>
            /// Two letters of language, then two of region: "en-US", "en_US" or "enUS".
            /// </summary>
            TwoCharTwoLetter
        }

        /// <summary>
        /// The culture of the host's language code; the current UI culture when the code names
        /// none.
        /// </summary>
        public static CultureInfo initialize_culture(string langCode, LangCodeFormat format)
        {
            string code = (langCode ?? "").Replace("_", "").Replace("-", "");
            if (code.Length != 4)
                return CultureInfo.CurrentUICulture;
            try
            {
                return CultureInfo.GetCultureInfo(code.Substring(0, 2) + "-" + code.Substring(2, 2));
            }
            catch (CultureNotFoundException)
            {
                return CultureInfo.CurrentUICulture;
            }
        }
    }
}
