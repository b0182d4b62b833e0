/*
 * Translates a language between the SupportedLanguages enumeration and its outside forms: a
 * one-letter code, an MSI language code string, a culture name, and the lower-cased member name.
 * ToLanguageLetterString, ToMsiLanguageCodeString and ToSystemCultureString have no branch for ENG
 * or UNDEFINED, so both return the ENG form through the final fallback. Every From method returns
 * ENG for text it does not recognise. The static OSLanguage is seeded from the UI culture through
 * FromSystemCultureString and can be overwritten. IsSupportedMsiLangCode accepts exactly the codes
 * that ToMsiLanguageCodeString can produce.
 */
using System;

namespace Autorun.Tool
{
    /// <summary>
    /// Handles the conversion of all language flavours used.
    /// </summary>
    class Language
    {
        /// <summary>
        /// Defines the supported languages.
        /// </summary>
        public enum SupportedLanguages
        {
            /// <summary>
            /// Member values are implicit: UNDEFINED is 0, BRA through TUR are 1 to 20 in declared
            /// order, and ARA is 21. These are the second numbers paired with each code in the
            /// remarks of the MSI methods. Inserting or reordering a member shifts the integer of
            /// every later member and breaks that pairing.
            /// </summary>
            UNDEFINED = 0,
            BRA,
            CZH,
            CHS,
            CHT,
            DAN,
            DUT,
            ENG,
            FIN,
            FRE,
            GER,
            HUN,
            ITA,
            JPN,
            KOR,
            NOR,
            POL,
            RUS,
            SPA,
            SWE,
            TUR,
            ARA
        }
        /// <summary>
        /// Set once during type initialisation from the UI culture name of the thread that is
        /// current at that moment. Later culture changes do not update it, and only the setter
        /// below changes it.
        /// </summary>
        private static SupportedLanguages _OSLanguage = Language.Convert.FromSystemCultureString(System.Threading.Thread.CurrentThread.CurrentUICulture.Name);
        /// <summary>
        /// The setter stores any value without checks. UNDEFINED can therefore be stored; the
        /// letter, MSI and culture conversions then treat it like ENG.
        /// </summary>
        public static SupportedLanguages OSLanguage
        {
            get { return _OSLanguage; }
            set { _OSLanguage = value; }
        }



        /// <summary>
        /// Language conversion methods.
        /// </summary>
        public static class Convert
        {
            /// <summary>
            /// Converts an enumerated language value to it's discrete letter value.
            /// </summary>
            public static string ToLanguageLetterString(SupportedLanguages language)
            {
                // Each of the 21 possible results is a distinct letter, but several differ from
                // the member's first letter: ARA gives "U", DAN "A", FIN "Z", CHS "M", CHT "T",
                // SWE "W" and TUR "Y". ENG and UNDEFINED both reach the fallback.
                if (language == SupportedLanguages.ARA)
                {
                    return "U";
                }
                if (language == SupportedLanguages.BRA)
                {
                    return "B";
                }
                if (language == SupportedLanguages.CZH)
                {
                    return "C";
                }
                if (language == SupportedLanguages.CHS)
                {
                    return "M";
                }
                if (language == SupportedLanguages.CHT)
                {
                    return "T";
                }
                if (language == SupportedLanguages.DAN)
                {
                    return "A";
                }
                if (language == SupportedLanguages.DUT)
                {
                    return "D";
                }
                if (language == SupportedLanguages.FIN)
                {
                    return "Z";
                }
                if (language == SupportedLanguages.FRE)
                {
                    return "F";
                }
                if (language == SupportedLanguages.GER)
                {
                    return "G";
                }
                if (language == SupportedLanguages.HUN)
                {
                    return "H";
                }
                if (language == SupportedLanguages.ITA)
                {
                    return "I";
                }
                if (language == SupportedLanguages.JPN)
                {
                    return "J";
                }
                if (language == SupportedLanguages.KOR)
                {
                    return "K";
                }
                if (language == SupportedLanguages.NOR)
                {
                    return "N";
                }
                if (language == SupportedLanguages.POL)
                {
                    return "P";
                }
                if (language == SupportedLanguages.RUS)
                {
                    return "R";
                }
                if (language == SupportedLanguages.SPA)
                {
                    return "S";
                }
                if (language == SupportedLanguages.SWE)
                {
                    return "W";
                }
                if (language == SupportedLanguages.TUR)
                {
                    return "Y";
                }
                // The fall back letter is "E".
                return "E";
            }

            /// <summary>
            /// Converts an enumerated language value to it's discrete MSI language code value.
            /// </summary>
            /// <remarks>
            /// 1033 & 7 = ENG
            /// 1025 & 21 = ARA
            /// 1046 & 1 = BRA
            /// 1029 & 2 = CZH
            /// 2052 & 3 = CHS
            /// 1028 & 4 = CHT
            /// 1030 & 5 = DAN
            /// 1043 & 6 = DUT
            /// 1035 & 8 = FIN
            /// 1036 & 9 = FRE
            /// 1031 & 10 = GER
            /// 1038 & 11 = HUN
            /// 1040 & 12 = ITA
            /// 1041 & 13 = JPN
            /// 1042 & 14 = KOR
            /// 1044 & 15 = NOR
            /// 1045 & 16 = POL
            /// 1049 & 17 = RUS
            /// 1034 & 18 = SPA
            /// 1053 & 19 = SWE
            /// 1055 & 20 = TUR
            /// </remarks>
            public static string ToMsiLanguageCodeString(SupportedLanguages language)
            {
                // The code is returned as a string because FromMsiLanguageCode and
                // IsSupportedMsiLangCode compare strings, not numbers. For every member except
                // UNDEFINED, FromMsiLanguageCode(ToMsiLanguageCodeString(x)) gives x back.
                // UNDEFINED becomes "1033" and so comes back as ENG.
                if (language == SupportedLanguages.ARA)
                {
                    return "1025";
                }
                if (language == SupportedLanguages.BRA)
                {
                    return "1046";
                }
                if (language == SupportedLanguages.CZH)
                {
                    return "1029";
                }
                if (language == SupportedLanguages.CHS)
                {
                    return "2052";
                }
                if (language == SupportedLanguages.CHT)
                {
                    return "1028";
                }
                if (language == SupportedLanguages.DAN)
                {
                    return "1030";
                }
                if (language == SupportedLanguages.DUT)
                {
                    return "1043";
                }
                if (language == SupportedLanguages.FIN)
                {
                    return "1035";
                }
                if (language == SupportedLanguages.FRE)
                {
                    return "1036";
                }
                if (language == SupportedLanguages.GER)
                {
                    return "1031";
                }
                if (language == SupportedLanguages.HUN)
                {
                    return "1038";
                }
                if (language == SupportedLanguages.ITA)
                {
                    return "1040";
                }
                if (language == SupportedLanguages.JPN)
                {
                    return "1041";
                }
                if (language == SupportedLanguages.KOR)
                {
                    return "1042";
                }
                if (language == SupportedLanguages.NOR)
                {
                    return "1044";
                }
                if (language == SupportedLanguages.POL)
                {
                    return "1045";
                }
                if (language == SupportedLanguages.RUS)
                {
                    return "1049";
                }
                if (language == SupportedLanguages.SPA)
                {
                    return "1034";
                }
                if (language == SupportedLanguages.SWE)
                {
                    return "1053";
                }
                if (language == SupportedLanguages.TUR)
                {
                    return "1055";
                }
                // The fall back MSI language code is for English.
                return "1033";
            }

            /// <summary>
            /// Converts an MSI language code to it's corresponding language enumeration.
            /// </summary>
            /// <remarks>
            /// 1033 & 7 = ENG
            /// 1025 & 21 = ARA
            /// 1046 & 1 = BRA
            /// 1029 & 2 = CZH
            /// 2052 & 3 = CHS
            /// 1028 & 4 = CHT
            /// 1030 & 5 = DAN
            /// 1043 & 6 = DUT
            /// 1035 & 8 = FIN
            /// 1036 & 9 = FRE
            /// 1031 & 10 = GER
            /// 1038 & 11 = HUN
            /// 1040 & 12 = ITA
            /// 1041 & 13 = JPN
            /// 1042 & 14 = KOR
            /// 1044 & 15 = NOR
            /// 1045 & 16 = POL
            /// 1049 & 17 = RUS
            /// 1034 & 18 = SPA
            /// 1053 & 19 = SWE
            /// 1055 & 20 = TUR
            /// </remarks>
            public static SupportedLanguages FromMsiLanguageCode(string language)
            {
                // Matching is exact string equality, so "01031", " 1031" and null miss every
                // branch and give ENG. So does a code for a language with no member, and so does
                // "1033" itself, which has no branch. IsSupportedMsiLangCode returns false for the
                // unknown inputs, while this method cannot tell them apart from English.
                if (language == "1025")
                {
                    return SupportedLanguages.ARA;
                }
                if (language == "1046")
                {
                    return SupportedLanguages.BRA;
                }
                if (language == "1029")
                {
                    return SupportedLanguages.CZH;
                }
                if (language == "2052")
                {
                    return SupportedLanguages.CHS;
                }
                if (language == "1028")
                {
                    return SupportedLanguages.CHT;
                }
                if (language == "1030")
                {
                    return SupportedLanguages.DAN;
                }
                if (language == "1043")
                {
                    return SupportedLanguages.DUT;
                }
                if (language == "1035")
                {
                    return SupportedLanguages.FIN;
                }
                if (language == "1036")
                {
                    return SupportedLanguages.FRE;
                }
                if (language == "1031")
                {
                    return SupportedLanguages.GER;
                }
                if (language == "1038")
                {
                    return SupportedLanguages.HUN;
                }
                if (language == "1040")
                {
                    return SupportedLanguages.ITA;
                }
                if (language == "1041")
                {
                    return SupportedLanguages.JPN;
                }
                if (language == "1042")
                {
                    return SupportedLanguages.KOR;
                }
                if (language == "1044")
                {
                    return SupportedLanguages.NOR;
                }
                if (language == "1045")
                {
                    return SupportedLanguages.POL;
                }
                if (language == "1049")
                {
                    return SupportedLanguages.RUS;
                }
                if (language == "1034")
                {
                    return SupportedLanguages.SPA;
                }
                if (language == "1053")
                {
                    return SupportedLanguages.SWE;
                }
                if (language == "1055")
                {
                    return SupportedLanguages.TUR;
                }
                // The fall back language enumeration is for English.
                return SupportedLanguages.ENG;
            }

            /// <summary>
            /// Converts an enumerated language value to it's string representation.
            /// </summary>
            public static string ToSystemCultureString(SupportedLanguages language)
            {
                // Returns lower-case culture names; Arabic is the only one without a region part.
                // Every member except UNDEFINED survives a round trip through
                // FromSystemCultureString, which reads "nn-no" back as NOR and "ar" as ARA.
                if (language == SupportedLanguages.ARA)
                {
                    return "ar";
                }
                if (language == SupportedLanguages.BRA)
                {
                    return "pt-br";
                }
                if (language == SupportedLanguages.CZH)
                {
                    return "cs-cz";
                }
                if (language == SupportedLanguages.CHS)
                {
                    return "zh-cn";
                }
                if (language == SupportedLanguages.CHT)
                {
                    return "zh-tw";
                }
                if (language == SupportedLanguages.DAN)
                {
                    return "da-dk";
                }
                if (language == SupportedLanguages.DUT)
                {
                    return "nl-nl";
                }
                if (language == SupportedLanguages.FIN)
                {
                    return "fi-fi";
                }
                if (language == SupportedLanguages.FRE)
                {
                    return "fr-fr";
                }
                if (language == SupportedLanguages.GER)
                {
                    return "de-de";
                }
                if (language == SupportedLanguages.HUN)
                {
                    return "hu-hu";
                }
                if (language == SupportedLanguages.ITA)
                {
                    return "it-it";
                }
                if (language == SupportedLanguages.JPN)
                {
                    return "ja-jp";
                }
                if (language == SupportedLanguages.KOR)
                {
                    return "ko-kr";
                }
                if (language == SupportedLanguages.NOR)
                {
                    return "nn-no";
                }
                if (language == SupportedLanguages.POL)
                {
                    return "pl-pl";
                }
                if (language == SupportedLanguages.RUS)
                {
                    return "ru-ru";
                }
                if (language == SupportedLanguages.SPA)
                {
                    return "es-es";
                }
                if (language == SupportedLanguages.SWE)
                {
                    return "sv-se";
                }
                if (language == SupportedLanguages.TUR)
                {
                    return "tr-tr";
                }
                // The fall back language string is for English.
                return "en-us";
            }

            /// <summary>
            /// Converts a string language value to its enumeration.
            /// </summary>
            public static SupportedLanguages FromSystemCultureString(string language)
            {
                // ToLower uses the current culture, and a null argument throws here. After
                // lowering, each test accepts the bare language tag or that tag followed by a
                // hyphen, so "de", "DE-AT" and "de-ch" all give GER, while "dex" matches nothing
                // and ends at the fallback. Tests run top to bottom and the first match wins.
                language = language.ToLower();
                if ((language == "ar") ||
                    (language.StartsWith("ar-")))
                {
                    return SupportedLanguages.ARA;
                }
                // Every Portuguese name, "pt-pt" included, maps to BRA, the only Portuguese
                // member.
                if ((language == "pt") ||
                    (language.StartsWith("pt-")))
                {
                    return SupportedLanguages.BRA;
                }
                // Czech is matched by its tag "cs", although the member is CZH and its letter is
                // "C".
                if ((language == "cs") ||
                    (language.StartsWith("cs-")))
                {
                    return SupportedLanguages.CZH;
                }
                // Any "zh" name matches here; the Traditional names below, with or without the
                // "zh-hant" script tag, give CHT, the rest CHS.
                if (language.StartsWith("zh"))
                {
                    if ((language.StartsWith("zh-hant")) ||
                        (language == "zh-hk") ||
                        (language == "zh-mo") ||
                        (language == "zh-tw") ||
                        (language == "zh-cht"))
                    {
                        return SupportedLanguages.CHT;
                    }
                    return SupportedLanguages.CHS;
                }
                if ((language == "da") ||
                    (language.StartsWith("da-")))
                {
                    return SupportedLanguages.DAN;
                }
                if ((language == "nl") ||
                    (language.StartsWith("nl-")))
                {
                    return SupportedLanguages.DUT;
                }
                // Returning here gives the same result as the final fallback; the branch only ends
                // the search early for English names.
                if ((language == "en") ||
                    (language.StartsWith("en-")))
                {
                    return SupportedLanguages.ENG;
                }
                if ((language == "fi") ||
                    (language.StartsWith("fi-")))
                {
                    return SupportedLanguages.FIN;
                }
                if ((language == "fr") ||
                    (language.StartsWith("fr-")))
                {
                    return SupportedLanguages.FRE;
                }
                // Low German names ("nds" and "nds-...") are grouped with German and give GER.
                if ((language == "de") ||
                    (language.StartsWith("de-")) ||
                    (language == "nds") ||
                    (language.StartsWith("nds-")))
                {
                    return SupportedLanguages.GER;
                }
                if ((language == "hu") ||
                    (language.StartsWith("hu-")))
                {
                    return SupportedLanguages.HUN;
                }
                if ((language == "it") ||
                    (language.StartsWith("it-")))
                {
                    return SupportedLanguages.ITA;
                }
                if ((language == "ja") ||
                    (language.StartsWith("ja-")))
                {
                    return SupportedLanguages.JPN;
                }
                if ((language == "ko") ||
                    (language.StartsWith("ko-")))
                {
                    return SupportedLanguages.KOR;
                }
                // Bokmål ("nb"), the generic "no" and Nynorsk ("nn") all give NOR, which
                // ToSystemCultureString turns back into "nn-no".
                if ((language == "nb") ||
                    (language.StartsWith("nb-")) ||
                    (language == "no") ||
                    (language.StartsWith("no-")) ||
                    (language == "nn") ||
                    (language.StartsWith("nn-")))
                {
                    return SupportedLanguages.NOR;
                }
                if ((language == "pl") ||
                    (language.StartsWith("pl-")))
                {
                    return SupportedLanguages.POL;
                }
                if ((language == "ru") ||
                    (language.StartsWith("ru-")))
                {
                    return SupportedLanguages.RUS;
                }
                // Every Spanish name, whatever its region, gives SPA, which converts back to
                // "es-es".
                if ((language == "es") ||
                    (language.StartsWith("es-")))
                {
                    return SupportedLanguages.SPA;
                }
                if ((language == "sv") ||
                    (language.StartsWith("sv-")))
                {
                    return SupportedLanguages.SWE;
                }
                if ((language == "tr") ||
                    (language.StartsWith("tr-")))
                {
                    return SupportedLanguages.TUR;
                }
                // Any other name gives ENG, including the empty name of the invariant culture and
                // tags for languages without a member.
                return SupportedLanguages.ENG;
            }


            /// <summary>
            /// Converts an enumerated language value to it's lower cased string representation.
            /// </summary>
            public static string ToString(SupportedLanguages language)
            {
                // Returns the member name in lower case, for example GER gives "ger" and UNDEFINED
                // gives "undefined". The inner call is the enum's own parameterless ToString, not
                // this method, so there is no recursion. FromString reverses this for every member
                // except UNDEFINED, which comes back as ENG.
                return language.ToString().ToLower();
            }

            /// <summary>
            /// Converts an lower cased string language value to a value as suitable for the "argument" parameter.
            /// </summary>
            public static SupportedLanguages FromString(string language)
            {
                // Lowering first makes the match case-insensitive, so "GER" and "Ger" both give
                // GER. The input must be exactly a three-letter member name. "eng" has no branch
                // of its own and, like any unknown text, reaches the ENG fallback.
                language = language.ToLower();
                if (language == "ara")
                {
                    return SupportedLanguages.ARA;
                }
                if (language == "bra")
                {
                    return SupportedLanguages.BRA;
                }
                if (language == "czh")
                {
                    return SupportedLanguages.CZH;
                }
                if (language == "chs")
                {
                    return SupportedLanguages.CHS;
                }
                if (language == "cht")
                {
                    return SupportedLanguages.CHT;
                }
                if (language == "dan")
                {
                    return SupportedLanguages.DAN;
                }
                if (language == "dut")
                {
                    return SupportedLanguages.DUT;
                }
                if (language == "fin")
                {
                    return SupportedLanguages.FIN;
                }
                if (language == "fre")
                {
                    return SupportedLanguages.FRE;
                }
                if (language == "ger")
                {
                    return SupportedLanguages.GER;
                }
                if (language == "hun")
                {
                    return SupportedLanguages.HUN;
                }
                if (language == "ita")
                {
                    return SupportedLanguages.ITA;
                }
                if (language == "jpn")
                {
                    return SupportedLanguages.JPN;
                }
                if (language == "kor")
                {
                    return SupportedLanguages.KOR;
                }
                if (language == "nor")
                {
                    return SupportedLanguages.NOR;
                }
                if (language == "pol")
                {
                    return SupportedLanguages.POL;
                }
                if (language == "rus")
                {
                    return SupportedLanguages.RUS;
                }
                if (language == "spa")
                {
                    return SupportedLanguages.SPA;
                }
                if (language == "swe")
                {
                    return SupportedLanguages.SWE;
                }
                if (language == "tur")
                {
                    return SupportedLanguages.TUR;
                }
                return SupportedLanguages.ENG;
            }
        }


        /// <summary>
        /// Checks whether the language code is supported or not.
        /// </summary>
        public static bool IsSupportedMsiLangCode(string msiLangCode)
        {
            // Lists the same 21 codes that ToMsiLanguageCodeString can return, so any code
            // accepted here maps through FromMsiLanguageCode to a member and back to the same
            // code. Comparison is exact, so padded or differently formatted numbers are rejected.
            if (msiLangCode == "1025") { return true; } // Arabic
            if (msiLangCode == "1046") { return true; } // Brazilian
            if (msiLangCode == "1029") { return true; } // Czech
            if (msiLangCode == "2052") { return true; } // Simple Chinese
            if (msiLangCode == "1028") { return true; } // Traditional Chinese
            if (msiLangCode == "1030") { return true; } // Danish
            if (msiLangCode == "1043") { return true; } // Dutch
            if (msiLangCode == "1035") { return true; } // Finnish
            if (msiLangCode == "1036") { return true; } // French
            if (msiLangCode == "1031") { return true; } // German
            if (msiLangCode == "1038") { return true; } // Hungarian
            if (msiLangCode == "1040") { return true; } // Italian
            if (msiLangCode == "1041") { return true; } // Japanese
            if (msiLangCode == "1042") { return true; } // Korean
            if (msiLangCode == "1044") { return true; } // Norwegian
            if (msiLangCode == "1045") { return true; } // Polish
            if (msiLangCode == "1049") { return true; } // Russian
            if (msiLangCode == "1034") { return true; } // Spanish
            if (msiLangCode == "1053") { return true; } // Swedish
            if (msiLangCode == "1055") { return true; } // Turkish
            // No branch in FromMsiLanguageCode or ToMsiLanguageCodeString names 1033; it is the
            // value both of them fall back on.
            if (msiLangCode == "1033") { return true; } // English is the default language
            return false;
        }
    }
}
