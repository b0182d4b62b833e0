using System;
using System.Security.Cryptography;
using System.Text;

namespace DmsNetCommon.Security
{
    /// <summary>
    /// Proof keys for code exchange (RFC 7636) and the state of an authorization request.
    /// </summary>
    public static class PKCE
    {
        /// <summary>
        /// A random verifier, its S256 challenge (base64url of the verifier's SHA-256) and "S256".
        /// </summary>
        public static void GetValuesForPKCE(ref string codeVerifier, ref string codeChallenge, ref string codeChallengeMethod)
        {
            codeVerifier = RandomValue(32);
            using (SHA256 sha = SHA256.Create())
                codeChallenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier)));
            codeChallengeMethod = "S256";
        }

        public static void GetValueForAuthState(ref string state)
        {
            state = RandomValue(16);
        }

        private static string RandomValue(int length)
        {
            var bytes = new byte[length];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return Base64Url(bytes);
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
