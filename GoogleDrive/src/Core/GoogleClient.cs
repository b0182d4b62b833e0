/*
 * Holds the OAuth client identifier and derives the client secret from a second string. Get packs
 * both into the library's ClientSecrets object. GoogleRestApiWrapper reads the same two properties
 * for its code exchange, so both paths send the same pair.
 */
using Google.Apis.Drive.v3;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using Google.Apis.Auth.OAuth2;
using GoogleDrive;
using GoogleDrive.Core;
using System.Diagnostics.CodeAnalysis;

namespace GoogleDrive.Core
{
    [ExcludeFromCodeCoverage] // Excluded from coverage since no logic, just properties and secrets
    internal static class GoogleClient
    {
        public static readonly string ClientId = "YOUR_CLIENT_ID.apps.googleusercontent.com";
        public static string ClientTest
        {
            get 
            {
                // The secret is the 24 characters starting at index 13 of ClientTestId, so that
                // string must stay at least 37 characters long or Substring throws.
                return ClientTestId.Substring(13, 24);
            }
        }
        public static readonly string ClientTestId = "000000000000-YOUR_CLIENT_SECRET_VALUE.apps.googleusercontent.com";

        public static Google.Apis.Auth.OAuth2.ClientSecrets Get()
        {
            return new Google.Apis.Auth.OAuth2.ClientSecrets {ClientId = ClientId, ClientSecret = ClientTest };
        }
    }
}
