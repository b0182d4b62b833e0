// Stands in for Google's sign-in service (accounts.google.com and the OAuth 2.0 token and userinfo endpoints) as
// far as the Drive connector's browser sign-in uses it, answered by DriveServer and computed from the request:
//   GET  /o/oauth2/v2/auth   response_type=code, client_id, redirect_uri, scope, state, code_challenge(_method)
//                            -> 302 to redirect_uri with state, code and the granted scope. The user is the
//                            environment's GOOGLE_USER (default user@example.com; name GOOGLE_USER_NAME, else the
//                            part before '@'), recorded in .drive/users. The scopes granted are those asked for, as
//                            Google reports them ("profile" and "email" become the userinfo.* scope URLs, plus
//                            openid), unless GOOGLE_GRANT_SCOPES (read at each request) names others.
//   POST /token (and /oauth2/v4/token)   grant_type=authorization_code with code, redirect_uri, client_id and,
//                            when a code_challenge was sent, code_verifier (S256 or plain); or grant_type=
//                            refresh_token -> {access_token, token_type, expires_in 3599, refresh_token, scope,
//                            id_token}; else 400 {"error":"invalid_grant"}. Tokens go to .drive/tokens.
//   GET  /oauth2/v3/userinfo with the bearer token -> {sub, name, email, picture}; 401 otherwise.

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Google.Apis.Drive.v3.Stub
{
    public sealed partial class DriveServer
    {
        private const int AccessSeconds = 3599;
        private const string ScopePrefix = "https://www.googleapis.com/auth/";

        /// <summary>
        /// Unlike Google, which shows its sign-in and consent pages first, this stub redirects at
        /// once with a code for the configured user. It also accepts any client_id and any
        /// redirect_uri, where Google rejects an unknown client or an unregistered redirect_uri
        /// with an error page.
        /// </summary>
        private void Authorize(Exchange x)
        {
            NameValueCollection q = x.Query;
            foreach (string name in new[] { "client_id", "redirect_uri", "scope" })
            {
                if (string.IsNullOrWhiteSpace(q[name]))
                {
                    x.Send(400, "text/html; charset=UTF-8", Encoding.UTF8.GetBytes("<html><body>Error 400: invalid_request<br>Missing required parameter: " + name + "</body></html>"));
                    return;
                }
            }
            string challenge = q["code_challenge"] ?? "";
            string method = challenge == "" ? "" : q["code_challenge_method"] ?? "plain";
            if (method != "" && method != "S256" && method != "plain")
            {
                x.Send(400, "text/html; charset=UTF-8", Encoding.UTF8.GetBytes("<html><body>Error 400: invalid_request<br>Invalid code_challenge_method</body></html>"));
                return;
            }
            string redirect = q["redirect_uri"];
            var reply = new List<string>();
            if (q["state"] != null)
            {
                reply.Add("state=" + Uri.EscapeDataString(q["state"]));
            }
            if (q["response_type"] != "code")
            {
                reply.Add("error=unsupported_response_type");
            }
            else
            {
                string email = Environment.GetEnvironmentVariable("GOOGLE_USER");
                if (string.IsNullOrEmpty(email))
                {
                    email = "user@example.com";
                }
                string granted = Environment.GetEnvironmentVariable("GOOGLE_GRANT_SCOPES") ?? Granted(q["scope"]);
                string code = "4/0A" + DriveStore.NewId("", 60);
                lock (store.Lock)
                {
                    string userName = Environment.GetEnvironmentVariable("GOOGLE_USER_NAME");
                    Dictionary<string, string> users = store.Users.ReadMap(StringComparer.OrdinalIgnoreCase);
                    if (!users.ContainsKey(email) || !string.IsNullOrEmpty(userName) && users[email] != userName)
                    {
                        store.Users.RemoveWhere(r => Snapshot.Same(r[0], email));
                        store.Users.Append(email, string.IsNullOrEmpty(userName) ? email.Split('@')[0] : userName);
                    }
                    store.Codes.Append(code, email, q["client_id"], redirect, challenge, method, granted, Now());
                }
                reply.Add("code=" + Uri.EscapeDataString(code));
                reply.Add("scope=" + Uri.EscapeDataString(granted));
                reply.Add("authuser=0");
                reply.Add("prompt=consent");
            }
            x.Response.Headers["Location"] = redirect + (redirect.Contains("?") ? "&" : "?") + string.Join("&", reply);
            x.Send(302, "text/html; charset=UTF-8", Encoding.UTF8.GetBytes("<html><body>Moved</body></html>"));
        }

        /// <summary>The requested scopes as Google reports them granted.</summary>
        private static string Granted(string requested)
        {
            var granted = new List<string>();
            foreach (string scope in requested.Split(new[] { ' ', '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string full = scope == "profile" || scope == "email" ? ScopePrefix + "userinfo." + scope : scope;
                if (!granted.Contains(full))
                {
                    granted.Add(full);
                }
                if ((scope == "profile" || scope == "email") && !granted.Contains("openid"))
                {
                    granted.Add("openid");
                }
            }
            return string.Join(" ", granted);
        }

        /// <summary>
        /// Neither grant reads client_secret here, though Google's token endpoint requires it for
        /// web-application clients. A refresh_token is honoured whatever client_id comes with it,
        /// where Google checks that it was issued to that client.
        /// </summary>
        private void Token(Exchange x)
        {
            if (x.Method != "POST")
            {
                x.Send(405, "text/plain", Encoding.UTF8.GetBytes("Method not allowed"));
                return;
            }
            NameValueCollection form = HttpUtility.ParseQueryString(x.BodyText());
            string grant = form["grant_type"];
            lock (store.Lock)
            {
                string email, scope, refresh = null;
                if (grant == "authorization_code")
                {
                    string[] code = store.Codes.Read().FirstOrDefault(r => r.Length >= 8 && r[0] == form["code"]);
                    string problem = code == null ? "Malformed auth code."
                        : Age(code[7]) > TimeSpan.FromMinutes(10) ? "The auth code has expired."
                        : code[2] != form["client_id"] ? "The code was issued to another client."
                        : code[3] != form["redirect_uri"] ? "The redirect_uri differs from the one of the authorization request."
                        : code[4] != "" && string.IsNullOrEmpty(form["code_verifier"]) ? "Missing code verifier."
                        : code[4] != "" && (code[5] == "S256" ? S256(form["code_verifier"]) : form["code_verifier"]) != code[4] ? "Invalid code verifier."
                        : null;
                    if (problem != null)
                    {
                        x.Json(400, new JObject { ["error"] = "invalid_grant", ["error_description"] = problem });
                        return;
                    }
                    store.Codes.RemoveWhere(r => r[0] == code[0]);
                    email = code[1];
                    scope = code[6];
                    refresh = "1//0" + DriveStore.NewId("", 100);
                    store.Tokens.Append(refresh, email, Now(), "refresh", scope);
                }
                else if (grant == "refresh_token")
                {
                    string[] row = store.Tokens.Read().FirstOrDefault(r => r.Length >= 5 && r[3] == "refresh" && r[0] == form["refresh_token"]);
                    if (row == null)
                    {
                        x.Json(400, new JObject { ["error"] = "invalid_grant", ["error_description"] = "Token has been expired or revoked." });
                        return;
                    }
                    email = row[1];
                    scope = row[4];
                }
                else
                {
                    x.Json(400, new JObject { ["error"] = "unsupported_grant_type", ["error_description"] = "Invalid grant_type: " + grant });
                    return;
                }
                string access = "ya29.a0" + DriveStore.NewId("", 160);
                store.Tokens.Append(access, email, Now(), "access", scope);
                var reply = new JObject
                {
                    ["access_token"] = access,
                    ["expires_in"] = AccessSeconds,
                    ["scope"] = scope,
                    ["token_type"] = "Bearer",
                    ["id_token"] = IdToken(email, form["client_id"])
                };
                if (refresh != null)
                {
                    reply["refresh_token"] = refresh;
                }
                x.Json(200, reply);
            }
        }

        /// <summary>An unsigned JWT naming the user, as the id_token.</summary>
        private string IdToken(string email, string clientId)
        {
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            var payload = new JObject
            {
                ["iss"] = "https://accounts.google.com",
                ["aud"] = clientId ?? "",
                ["sub"] = DriveStore.Digits(email),
                ["email"] = email,
                ["email_verified"] = true,
                ["name"] = store.UserName(email),
                ["iat"] = now,
                ["exp"] = now + AccessSeconds
            };
            // The header says alg none and the signature part is left empty, whereas Google's
            // id_tokens are signed with RS256 and carry a key id.
            return Base64Url(Encoding.UTF8.GetBytes("{\"alg\":\"none\",\"typ\":\"JWT\"}")) + "."
                + Base64Url(Encoding.UTF8.GetBytes(payload.ToString(Newtonsoft.Json.Formatting.None))) + ".";
        }

        private void UserInfo(Exchange x)
        {
            string email = Authenticate(x, out string scope);
            if (email == null)
            {
                return;
            }
            var info = new JObject { ["sub"] = DriveStore.Digits(email) };
            if (scope.Contains("profile"))
            {
                info["name"] = store.UserName(email);
                // The picture is an empty string here, where Google returns the URL of the user's
                // profile photo.
                info["picture"] = "";
            }
            if (scope.Contains("email"))
            {
                info["email"] = email;
            }
            x.Json(200, info);
        }

        /// <summary>The email of the bearer token's user (and the token's scopes), or null after a 401.</summary>
        private string Authenticate(Exchange x, out string scope)
        {
            scope = null;
            string header = x.Request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                x.Error(401, "required", "Request is missing required authentication credential. Expected OAuth 2 access token, login cookie or other valid authentication credential.", "Authorization", "header");
                return null;
            }
            string token = header.Substring(7).Trim();
            string[] row;
            lock (store.Lock)
            {
                row = store.Tokens.Read().FirstOrDefault(r => r.Length >= 5 && r[3] == "access" && r[0] == token);
            }
            if (row == null || Age(row[2]) > TimeSpan.FromSeconds(AccessSeconds))
            {
                x.Error(401, "authError", "Request had invalid authentication credentials. Expected OAuth 2 access token, login cookie or other valid authentication credential.", "Authorization", "header");
                return null;
            }
            scope = row[4];
            return row[1];
        }

        /// <summary>Whether the token's scopes allow the call; a 403 when not.</summary>
        private static bool Allowed(Exchange x, string scope, bool write, bool content)
        {
            var scopes = scope.Split(' ');
            // drive.file counts as full Drive access in this stub, whereas Google limits
            // drive.file to files the app created or the user opened with it.
            bool full = scopes.Contains(ScopePrefix + "drive") || scopes.Contains(ScopePrefix + "drive.file");
            bool readContent = full || scopes.Contains(ScopePrefix + "drive.readonly");
            bool writeMetadata = full || scopes.Contains(ScopePrefix + "drive.metadata");
            bool readMetadata = readContent || writeMetadata || scopes.Contains(ScopePrefix + "drive.metadata.readonly");
            if (content ? readContent : write ? writeMetadata : readMetadata)
            {
                return true;
            }
            x.Error(403, "insufficientPermissions", "Request had insufficient authentication scopes.");
            return false;
        }

        private static string S256(string verifier)
        {
            using (var sha = SHA256.Create())
            {
                return Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier ?? "")));
            }
        }

        private static string Base64Url(byte[] bytes)
        {
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }

        private static TimeSpan Age(string issued)
        {
            return DateTime.TryParse(issued, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime time)
                ? DateTime.UtcNow - time : TimeSpan.MaxValue;
        }
    }
}
