/*
 * Reads switches from the process's command-line arguments on every call; nothing is cached. The
 * silent, langbase and hideeula switches must match a whole argument exactly, case-sensitively.
 * The language option is found case-insensitively by its /l: or -l: prefix.
 */
using System;

namespace Autorun.Tool
{
    class CommandLine
    {
        public static Boolean IsSilentRun
        {
            get
            {             
                string[] args = Environment.GetCommandLineArgs();
                if (args != null)
                {
                    foreach (string arg in args)
                    {
                        if (arg == "silent")
                        {
                            return true;
                        }
                    }
                }              
                return false;
            }
        }

        /// <summary>
        /// The text after the first colon, lowercased, is the code; for example -L:Xy is checked as
        /// xy. An unsupported code, or a missing part after the colon, gives an empty string. When
        /// several such arguments appear, the last one wins, so an invalid last one clears an
        /// earlier valid one.
        /// </summary>
        public static String GetLanguage()
        {
            string[] args = Environment.GetCommandLineArgs();
            string lang = "";
            foreach (string arg in args)
            {
                string lwrarg = arg.ToLower();

                if (lwrarg.StartsWith("/l:") || lwrarg.StartsWith("-l:"))
                {
                    try
                    {
                        lang = lwrarg.Split(':')[1];
                        if (Language.IsSupportedMsiLangCode(lang) == false)
                        {
                            throw new Exception("Unsupported language code was defined in the command line.");
                        }
                    }
                    catch
                    {
                        lang = "";
                    }
                }
            }
            return (lang);
        }

        public static Boolean IsBasicLanguageSupport
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                if (args != null)
                {
                    foreach (string arg in args)
                    {
                        if (arg == "langbase")
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        public static Boolean IsHideEula
        {
            get
            {
                string[] args = Environment.GetCommandLineArgs();
                if (args != null)
                {
                    foreach (string arg in args)
                    {
                        if (arg == "hideeula")
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
    }
}
