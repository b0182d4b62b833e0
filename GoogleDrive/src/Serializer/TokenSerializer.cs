using System;
using System.IO;
using DmsNetCommon.Security;
using Google.Apis.Auth.OAuth2.Responses;
using Newtonsoft.Json;

namespace GoogleDrive.Serializer
{
    /// <summary>
    /// Keeps a user's token in the data store folder, in a file named by the user id, protected
    /// for the current Windows user.
    /// </summary>
    public class TokenSerializer
    {
        private readonly string file;

        public TokenSerializer(string folder, string userId)
        {
            file = Path.Combine(folder, userId);
        }

        /// <summary>
        /// A token without an issue time is taken as issued now, so that it is not seen as
        /// expired when read back.
        /// </summary>
        public void Serialize(TokenResponse token)
        {
            if (token.IssuedUtc == default(DateTime))
                token.IssuedUtc = DateTime.UtcNow;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, DataProtection.Protect(JsonConvert.SerializeObject(token)));
        }

        /// <summary>
        /// The stored token, or null when there is none.
        /// </summary>
        public TokenResponse Deserialize()
        {
            if (!File.Exists(file))
                return null;
            return JsonConvert.DeserializeObject<TokenResponse>(DataProtection.Unprotect(File.ReadAllText(file)));
        }
    }
}
