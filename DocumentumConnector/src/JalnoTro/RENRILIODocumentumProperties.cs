/*
 * Holds the connector's login settings as static state shared across the process, keeping the
 * password only in protected form and unprotecting it on every read of Password. LoadFromRegistry
 * and SaveToRegistry copy the four values between these fields and registry storage.
 */
using DmsNetCommon.Security;

namespace JalnoTro
{
    internal class RENRILIODocumentumProperties
    {
        public static string UserName;
        private static string password;
        public static string Repository;
        public static string Domain;

        public static string Password 
        {
            get
            {
                return DataProtection.Unprotect(password);
            }

            set
            {
                password = DataProtection.Protect(value);
            }
        }

        public static void LoadFromRegistry()
        {
            var p = new RENRILIORegistry();
            UserName = p.UserName;
            // The registry already holds protected text, so it goes straight into the field
            // without passing through the Password setter.
            password = p.Password;
            Repository = p.Repository;
            Domain = p.Domain;
        }

        public static void SaveToRegistry()
        {
            var p = new RENRILIORegistry();
            p.UserName = UserName;
            // Writes the protected field rather than Password, so the registry receives the same
            // protected text that LoadFromRegistry later reads back.
            p.Password = password;
            p.Repository = Repository;
            p.Domain = Domain;
        }
    }
}
