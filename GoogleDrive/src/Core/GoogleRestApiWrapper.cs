/*
 * Makes two raw HTTP calls to Google's OAuth endpoints with HttpWebRequest and parses the JSON
 * answers into string dictionaries. UserInfo sends a bearer access token and returns the profile
 * claims. ExchangeAuthCodeToToken posts an authorization code, with an optional PKCE verifier, and
 * renames the token fields for its caller. Environment variables can override both endpoint URLs.
 * Exceptions inside the request blocks are caught, and the methods return an empty dictionary
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

using Google.Apis.Util;

namespace GoogleDrive.Core
{
    static class GoogleRestApiWrapper
    {
        /// <summary>The token server: the code exchange and the library's token refresh.</summary>
        public static string TokenUrl => Environment.GetEnvironmentVariable("GOOGLE_TOKEN_URL") ?? @"https://www.googleapis.com/oauth2/v4/token";

        /// <summary>
        /// Any failure of the request or the read leaves the response text empty, so the caller
        /// gets an empty dictionary and cannot tell an error from an empty profile.
        /// </summary>
        public static async Task<Dictionary<string, string>> UserInfo(string access_token)
        {
            // The environment variable, when set, replaces the public endpoint.
            string url = Environment.GetEnvironmentVariable("GOOGLE_USERINFO_URL") ?? @"https://www.googleapis.com/oauth2/v3/userinfo";
            string userinfoResponseText = string.Empty;
            var userinfoDictionary = new Dictionary<string, string>();
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
                req.ContentType = "application/x-www-form-urlencoded";
                req.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";
                var response = await req.GetResponseAsync();
                using (StreamReader userinfoResponseReader = new StreamReader(response.GetResponseStream()))
                {
                    userinfoResponseText = await userinfoResponseReader.ReadToEndAsync();
                }
            }
            catch (Exception)
            {
                // fail silently
            }
            // Only a non-empty body is parsed; otherwise the fresh empty dictionary from above is
            // returned.
            if (userinfoResponseText != "")
            {
                userinfoDictionary = JsonConvert.DeserializeObject<Dictionary<string, string>>(userinfoResponseText);
            }
            return userinfoDictionary;
        }
        /// <summary>
        /// On success the result holds exactly six keys (AccessToken, TokenType, ExpiresInSeconds,
        /// RefreshToken, Scope, IdToken). On any failure, including an HTTP error status, it is
        /// empty.
        /// </summary>
        public static async Task<Dictionary<string, string>> ExchangeAuthCodeToToken(string authCode, string code_verifier, string redirectURI)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {
                var param = new StringBuilder();
                param.Append("code=" + authCode + "&");
                // Of the form values, only the redirect URI is percent-escaped here; the others
                // are appended as given.
                param.Append("redirect_uri=" + Uri.EscapeDataString(redirectURI) + "&");
                param.Append("client_id=" + GoogleClient.ClientId + "&");
                // The verifier is sent only when one is supplied, so the same call serves flows
                // with and without PKCE.
                if (!string.IsNullOrEmpty(code_verifier))
                {
                    param.Append("code_verifier=" + code_verifier + "&");
                }
                param.Append("client_secret=" + GoogleClient.ClientTest + "&");
                param.Append("grant_type=authorization_code");
                var tokenRequest = (HttpWebRequest)WebRequest.Create(TokenUrl);
                tokenRequest.Method = "POST";
                tokenRequest.ContentType = "application/x-www-form-urlencoded";
                tokenRequest.Accept = "text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

                // ContentLength must equal the encoded byte count before the request stream is
                // opened and written.
                byte[] _byteVersionPost = Encoding.ASCII.GetBytes(param.ToString());
                tokenRequest.ContentLength = _byteVersionPost.Length;

                using Stream stream = tokenRequest.GetRequestStream();
                await stream.WriteAsync(_byteVersionPost, 0, _byteVersionPost.Length);
                stream.Close();

                try
                {
                    WebResponse tokenResponse = await tokenRequest.GetResponseAsync();
                    using (var reader = new StreamReader(tokenResponse.GetResponseStream()))
                    {
                        var responseText = await reader.ReadToEndAsync();

                        // Numeric fields such as expires_in are kept as their text, for example
                        // 3599 becomes "3599".
                        Dictionary<string, string> tokenEndpointDecoded = JsonConvert.DeserializeObject<Dictionary<string, string>>(responseText);

                        // A field the response leaves out (refresh_token on a repeated sign-in,
                        // id_token) is given as null.
                        string Field(string name) => tokenEndpointDecoded.TryGetValue(name, out string value) ? value : null;
                        // JSON field names are mapped to the caller's key names; a field missing
                        // from the response still gets its key, with a null value.
                        result.Add("AccessToken", Field("access_token"));
                        result.Add("TokenType", Field("token_type"));
                        result.Add("ExpiresInSeconds", Field("expires_in"));
                        result.Add("RefreshToken", Field("refresh_token"));
                        result.Add("Scope", Field("scope"));
                        result.Add("IdToken", Field("id_token"));
                    }
                }
                catch (WebException ex)
                {
                    // For an HTTP error status the error body is read and discarded, and the
                    // result stays empty.
                    if (ex.Status == WebExceptionStatus.ProtocolError)
                    {
                        var response = ex.Response as HttpWebResponse;
                        if (response != null)
                        {
                            using (var reader = new StreamReader(response.GetResponseStream()))
                            {
                                await reader.ReadToEndAsync();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // fail silently
            }
            // Callers should check for an empty dictionary or a null AccessToken rather than
            // expect an exception.
            return result;
        }
    }
}
