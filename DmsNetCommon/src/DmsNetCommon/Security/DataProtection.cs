/*
 * Round-trips text through DPAPI for the current Windows user. Protect goes from UTF-8 bytes to
 * protected bytes to base64, and Unprotect undoes those steps in reverse order.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DmsNetCommon.Security
{
    /// <summary>
    /// Protects secrets for the current user (DPAPI), as base64 text. Null and "" pass unchanged.
    /// </summary>
    public static class DataProtection
    {
        public static string Protect(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
        }

        public static string Unprotect(string protectedText)
        {
            if (string.IsNullOrEmpty(protectedText))
                return protectedText;
            // Input that is not base64 from Protect, or that another user protected, throws here
            // instead of returning text.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedText), null, DataProtectionScope.CurrentUser));
        }
    }
}
