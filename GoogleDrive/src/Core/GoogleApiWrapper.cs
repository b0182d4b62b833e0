using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrowserAuth;
using DmsNetCommon.Security;
using Google.Apis.Auth;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Download;
using Google.Apis.Drive.v3;
using Google.Apis.Drive.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using GoogleDrive.Properties;
using GoogleDrive.Serializer;
using Connector = Quavilin.Connectors.Base;

namespace GoogleDrive.Core
{
    /// <summary>
    ///  Calls Google API to retrieve specified data.
    /// </summary>
    public class GoogleApiWrapper : IDisposable
    {
        /// <summary>
        ///  The scope required to execute needed GoogleApiWrapper methods
        /// </summary>
        public class Scopes
        {
            /// <summary>
            ///  An array with all the scopes needed to execute all the API calls.
            /// </summary>
            public static readonly string[] ScopeRequiredArray = new string[] { DriveService.Scope.Drive };
            /// <summary>
            ///  Gets the ScopeTypesRequired strings in one string.
            /// </summary>
            public static string ScopeRequiredStr
            {
                get
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (string s in GoogleApiWrapper.Scopes.ScopeRequiredArray)
                    {
                        // The separator is a single space, which URL encoding at sign-in turns
                        // into '+'.
                        string sep = sb.Length > 0 ? " " : "";

                        // Only the Drive scope constants listed here are written out. Any other
                        // entry in ScopeRequiredArray is skipped and never requested in the
                        // browser URL.
                        if (s == DriveService.Scope.Drive)
                            sb.Append(sep + "https://www.googleapis.com/auth/drive");
                        else if (s == DriveService.Scope.DriveAppdata)
                            sb.Append(sep + "https://www.googleapis.com/auth/drive.appdata");
                        else if (s == DriveService.Scope.DriveFile)
                            sb.Append(sep + "https://www.googleapis.com/auth/drive.file");
                        else if (s == DriveService.Scope.DriveMetadata)
                            sb.Append(sep + "https://www.googleapis.com/auth/drive.metadata");
                        else if (s == DriveService.Scope.DriveMetadataReadonly)
                            sb.Append(sep + "https://www.googleapis.com/auth/drive.metadata.readonly");
                        else if (s == DriveService.Scope.DriveReadonly)
                            sb.Append(sep + "https://www.googleapis.com/auth/drive.readonly");
                        else if (s == DriveService.Scope.DriveScripts)
                            sb.Append(sep + "https://www.googleapis.com/auth/drive.scripts");
                    }

                    sb.Append(" profile email");

                    return sb.ToString();
                }
            }
        }
        /// <summary>
        ///  Mode to specify the method of deletion.
        /// </summary>
        public enum DeleteMode
        {
            /// <summary>
            ///  Moves the file to the trash.
            /// </summary>
            MoveToTrash,
            /// <summary>
            ///  Deletes the file permanently.
            /// </summary>
            Permanently
        }
        /// <summary>
        ///  Mode to specify the method of upload.
        /// </summary>
        public enum UploadMode
        {
            /// <summary>
            ///  Update the existing file.
            /// </summary>
            Update,
            /// <summary>
            ///  Create a new file.
            /// </summary>
            Create
        }
        /// <summary>
        ///  Name of the local application data store for the connector.
        ///  Here we store the stored user tokens.
        /// </summary>
        private const string DataStoreName = "GoogleDrive";
        /// <summary>
        ///  The sign-in page's address, also the authorization server of the token flows.
        /// </summary>
        private static string AuthUrl => Environment.GetEnvironmentVariable("GOOGLE_AUTH_URL") ?? "https://accounts.google.com/o/oauth2/v2/auth";
        /// <summary>
        ///  Path of the local application data store for the connector.
        /// </summary>
        public static string DataStoreFolder { get => Path.Combine(Galtarix.PowerPDF.globals.globals.appdata_folder, DataStoreName); }
        /// <summary>
        ///  Holds the name of the application.
        /// </summary>
        readonly string ApplicationName = "Galtarix Power PDF";
        /// <summary>
        ///  Service used to access to Drive.
        /// </summary>
        DriveService service = null;
        /// <summary>
        ///  To protect this class from multiple dispose calls.
        /// </summary>
        private bool disposed = false;
        /// <summary>
        /// This is set only by the constructor and is used to build the browser sign-in window.
        /// </summary>
        private System.Globalization.CultureInfo cultureInfo;
        /// <summary>
        ///  Holds the callback delegate to update the download progress.
        /// </summary>
        private Action<int> UpdateProgress = null;
        /// <summary>
        ///  Holds the size of the downloaded file in byte.
        /// </summary>
        private long DownloadSizeInByte { get; set; }

        /// <summary>
        /// The culture is passed to the browser sign-in window.
        /// </summary>
        public GoogleApiWrapper(System.Globalization.CultureInfo Culture)
        {
            cultureInfo = Culture;
        }
        /// <summary>
        ///  To synch waiting for the authentication.
        /// </summary>
        public void AuthAndWait(string user)
        {
            try
            {
                // This blocks the caller until the stored-token check finishes. Task.Run runs it
                // on the thread pool so the UI thread's context is not captured.
                bool result = Task.Run(() => AuthWithStoredToken(user)).Result;
                if (!result)
                {
                    // This exception is caught just below and rethrown as an Authentication
                    // exception, like any other failure.
                    throw new GoogleDriveCoreException();
                }
            }
            catch (Exception exp)
            {
                // Clearing the service makes every later Drive call throw NoService until sign-in
                // succeeds again.
                service = null;
                throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.Authentication, exp.Message, exp);
            }
        }
        /// <summary>
        ///  It shows the browser and asks the user to authenticate.
        /// </summary>
        /// <returns>The user info if authentication succeeded,
        /// or null if authentication is cancelled.</returns>
        public async Task<UserInfo> AskUserToAuthenticate(IWin32Window parent)
        {
            Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). Start.");
            UserInfo uinfo = null;
            NameValueCollection response_query = new NameValueCollection();

            //----- generate proof keys -------
            Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). Generate proof keys.");

            var codeVerifier = string.Empty;
            var codeChallenge = string.Empty;
            var codeChallengeMethod = string.Empty;
            // The PKCE helper may leave the values empty. PKCE is used only when all three are
            // non-empty. Otherwise no challenge is sent and a null verifier goes to the token
            // exchange.
            PKCE.GetValuesForPKCE(ref codeVerifier, ref codeChallenge, ref codeChallengeMethod);
            bool useProofKeyForPublicClients = !string.IsNullOrEmpty(codeChallenge) && !string.IsNullOrEmpty(codeChallengeMethod) && !string.IsNullOrEmpty(codeVerifier);
            if (!useProofKeyForPublicClients)
            {
                Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). No proof keys were generated.");
            }

            //----- get an authentication request state code -----
            string sAuthState = string.Empty;
            PKCE.GetValueForAuthState(ref sAuthState);
            // An empty state means no state parameter is sent and the reply is not checked against
            // one.
            bool check_state = !string.IsNullOrEmpty(sAuthState);
            if (!check_state)
            {
                Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). No state value was generated.");
            }

            //----- Create the authentication url -----
            Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). Make auth url.");

            StringBuilder sbAuthUrl = new StringBuilder(AuthUrl + "?");
            StringBuilder sbUrlParams = new StringBuilder();
            sbUrlParams.Append("response_type=code&");                                      // which keys do we require back
            sbUrlParams.Append("client_id=" + GoogleClient.ClientId + "&");
            if (check_state)
                sbUrlParams.Append("state=" + sAuthState + "&");
            if (useProofKeyForPublicClients)
            {
                sbUrlParams.Append("code_challenge=" + codeChallenge + "&");
                sbUrlParams.Append("code_challenge_method=" + codeChallengeMethod + "&");
            }
            // The scope list holds spaces, so it is URL-encoded. The language parameter comes last
            // without a trailing '&'. When it is absent, the URL ends in '&'.
            sbUrlParams.Append("scope=" + System.Web.HttpUtility.UrlEncode(Scopes.ScopeRequiredStr) + "&");
            if (!string.IsNullOrEmpty(Resources.GoogleLinkParam_Language))
                sbUrlParams.Append("hl=" + Resources.GoogleLinkParam_Language);
            
            sbAuthUrl.Append(sbUrlParams.ToString());

            //------- show the browser on the internet and ask the user to authenticate ------
            Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). Create DefaultBrowserAuthentication object.");

            var auth = new DefaultBrowserAuthentication(parent, cultureInfo);
            
            Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). Call DefaultBrowserAuthentication.Authentication().");
            
            // This awaits the browser round trip. A null or code-less reply is treated as a
            // cancel, and the method then returns null instead of throwing.
            response_query = await auth.Authentication(sbAuthUrl.ToString());

            Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). Back from DefaultBrowserAuthentication.Authentication().");

            // do we have an access code? if not, leave
            if (response_query != null && response_query.AllKeys.Length > 0 && response_query.AllKeys.Contains("code") && !string.IsNullOrWhiteSpace(response_query["code"]))
            {
                Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). Has auth result.");

                // combine the redirect query sets
                // visit the redirect uri
                Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). Call VerifyRedirectQuery().");

                // Passing an empty string makes VerifyRedirectQuery skip the state check, matching
                // the URL that was sent.
                AuthResults auth_result = VerifyRedirectQuery(response_query, check_state ? sAuthState : "");
                if (auth_result == AuthResults.Ok)
                {
                    Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). Has valid auth result.");

                    // The redirect URI must be the one the browser flow used, because the token
                    // endpoint compares it with the authorization request. Task.Run keeps the
                    // blocking .Result off the UI synchronization context.
                    Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). Call AuthWithCode().");
                    // process the new access and refresh tokens
                    uinfo = Task.Run(() => AuthWithCode(response_query["code"], useProofKeyForPublicClients ? codeVerifier : null, auth.RedirectUri)).Result;
                    // AuthWithCode returns null for every failure except a JWT error, so null is
                    // turned into an exception here. The method returns null only when the user
                    // cancels.
                    if (uinfo == null)
                    {
                        Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). No user info arrived.");
                        throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.Authentication, "AuthWithCode");
                    }
                }
                else if (auth_result == AuthResults.NoGrantedAccess)
                {
                    Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). No granded access.");
                    throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.NoGrantedAccess);
                }
                else if (auth_result == AuthResults.Failed)
                {
                    Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). Auth result is empty.");
                    throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.Authentication, "Auth result is empty.");
                }
            }
            else
            {
                // The user may cancelled the authentication process.
                Connector.Log.TraceData(TraceEventType.Verbose, "Core.AskUserToAuthenticate(). The user may cancelled the authentication process.");
            }

            return uinfo;
        }
        /// <summary>
        ///  It ets the access and refresh token with the authentication code.
        /// </summary>
        /// <param name="authCode">The token used to exchange for an access and refresh token.</param>
        /// <returns>The user info if authentication succeeded, otherwise null.</returns>
        public async Task<UserInfo> AuthWithCode(string authCode, string auth_code_verifier, string redirectUri)
        {
            // LocalUserId from this one instance keys both the token file and the credential.
            // Reading it from another instance would store and load under different ids.
            UserInfo uinfo = new UserInfo();

            try
            {
                Connector.Log.TraceData(TraceEventType.Verbose, $"Core.AuthWithCode() ExchangeAuthCodeToToken launch.");
                var token = await GoogleRestApiWrapper.ExchangeAuthCodeToToken(authCode, auth_code_verifier, redirectUri);
                Connector.Log.TraceData(TraceEventType.Verbose, $"Core.AuthWithCode() ExchangeAuthCodeToToken returned.");

                TokenResponse t = new TokenResponse();
                t.AccessToken = token["AccessToken"];
                t.TokenType = token["TokenType"];
                // The expiry arrives as text. Convert.ToInt64 gives 0 for null and throws for
                // non-numeric text, which the general catch turns into a null result.
                t.ExpiresInSeconds = Convert.ToInt64(token["ExpiresInSeconds"]);
                t.RefreshToken = token["RefreshToken"];
                t.Scope = token["Scope"];
                t.IdToken = token["IdToken"];

                Connector.Log.TraceData(TraceEventType.Verbose, "Core.AuthWithCode() access token received: " + !string.IsNullOrEmpty(t.AccessToken));
                Connector.Log.TraceData(TraceEventType.Verbose, "Core.AuthWithCode() " + t.TokenType);
                Connector.Log.TraceData(TraceEventType.Verbose, $"Core.AuthWithCode() {t.ExpiresInSeconds}");
                Connector.Log.TraceData(TraceEventType.Verbose, "Core.AuthWithCode() refresh token received: " + !string.IsNullOrEmpty(t.RefreshToken));
                Connector.Log.TraceData(TraceEventType.Verbose, "Core.AuthWithCode() " + t.Scope);
                Connector.Log.TraceData(TraceEventType.Verbose, "Core.AuthWithCode() id token received: " + !string.IsNullOrEmpty(t.IdToken));

                // The time and zone are logged only for diagnosis. They let a token expiry be
                // compared with the local clock.
                TimeZone tz = TimeZone.CurrentTimeZone;
                DateTime localUserTime = DateTime.Now;
                DateTime utcUserTime = tz.ToUniversalTime(localUserTime);
                TimeSpan utcOffsetForLocalTime = tz.GetUtcOffset(localUserTime);
                Connector.Log.TraceData(TraceEventType.Verbose, "Core.AuthWithCode() Time zone name: " + tz.DaylightName);
                Connector.Log.TraceData(TraceEventType.Verbose, $"Core.AuthWithCode() UTC time: {utcUserTime}");
                Connector.Log.TraceData(TraceEventType.Verbose, $"Core.AuthWithCode() UTC offset: {utcOffsetForLocalTime}");
                Connector.Log.TraceData(TraceEventType.Verbose, $"Core.AuthWithCode() local time: {localUserTime}");

                // The token is written before the user info is fetched, so it stays on disk even
                // if the lookup below fails.
                TokenSerializer ts = new TokenSerializer(DataStoreFolder, uinfo.LocalUserId);
                ts.Serialize(t);

                Connector.Log.TraceData(TraceEventType.Verbose, $"Core.AuthWithCode() token serialized.");

                Connector.Log.TraceData(TraceEventType.Verbose, $"Core.AuthWithCode() get user info.");
                var uinfojson = Task.Run(() => GoogleRestApiWrapper.UserInfo(t.AccessToken)).Result;
                // Both name and email are required. If either is missing, the exception below is
                // caught by the general handler and the method returns null.
                if (uinfojson != null && uinfojson.Keys.Contains("name") && uinfojson.Keys.Contains("email"))
                {
                    uinfo.OwnerName = uinfojson["name"];
                    uinfo.Email = uinfojson["email"];

                    Connector.Log.TraceData(TraceEventType.Verbose, "Core.AuthWithCode() " + uinfo.OwnerName);
                    Connector.Log.TraceData(TraceEventType.Verbose, "Core.AuthWithCode() " + uinfo.Email);
                }
                else
                {
                    throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.Authentication, $"No user info");
                }

                Connector.Log.TraceData(TraceEventType.Verbose, $"Core.AuthWithCode() launch the sevice");

                // Create Drive API service.
                AuthorizationCodeFlow.Initializer gacfinit = new AuthorizationCodeFlow.Initializer(AuthUrl, GoogleRestApiWrapper.TokenUrl);
                gacfinit.ClientSecrets = GoogleClient.Get();
                gacfinit.Scopes = Scopes.ScopeRequiredArray;
                AuthorizationCodeFlow gacf = new AuthorizationCodeFlow(gacfinit);

                Connector.Log.TraceData(TraceEventType.Verbose, $"Core.AuthWithCode() UserCredential");
                // The credential holds the refresh token, so the library can renew the access
                // token when it expires without asking the user again.
                UserCredential uc = new UserCredential(gacf, uinfo.LocalUserId, t);
                service = new DriveService(new BaseClientService.Initializer()
                {
                    HttpClientInitializer = uc,
                    ApplicationName = ApplicationName,
                });

            }
            catch (Google.Apis.Auth.InvalidJwtException j)
            {
                // Only JWT validation errors leave this method as exceptions. Everything else is
                // logged and ends in a null result.
                Connector.Log.TraceData(TraceEventType.Verbose, "Core.AuthWithCode(). msg=" + j.Message);
                if (j.InnerException != null)
                {
                    Connector.Log.TraceData(TraceEventType.Verbose, "Core.AuthWithCode(). " + j.InnerException.Message);
                }
                uinfo = null;
                throw j;
            }
            catch (Exception exp)
            {
                Connector.Log.TraceData(TraceEventType.Verbose, "Core.AuthWithCode(). msg=" + exp.Message);
                if (exp.InnerException != null)
                {
                    Connector.Log.TraceData(TraceEventType.Verbose, "Core.AuthWithCode(). " + exp.InnerException.Message);
                }
                uinfo = null;
            }
            return uinfo;
        }
        /// <summary>
        ///  It does the authentication with the stored tokens.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> AuthWithStoredToken(string userId)
        {
            // True means only that a stored token was loaded and a service was built. The server
            // is not contacted, so the token may still be rejected on first use.
            bool bResult = false;

            try
            {
                AuthorizationCodeFlow.Initializer gacfinit = new AuthorizationCodeFlow.Initializer(AuthUrl, GoogleRestApiWrapper.TokenUrl);
                gacfinit.ClientSecrets = GoogleClient.Get();
                gacfinit.Scopes = Scopes.ScopeRequiredArray;
                AuthorizationCodeFlow gacf = new AuthorizationCodeFlow(gacfinit);

                TokenSerializer ts = new TokenSerializer(DataStoreFolder, userId);
                // A missing token file, an unreadable token file or any other error makes the
                // result false.
                TokenResponse t = ts.Deserialize();
                if (t != null)
                {
                    UserCredential uc = new UserCredential(gacf, userId, t);
                    service = new DriveService(new BaseClientService.Initializer()
                    {
                        HttpClientInitializer = uc,
                        ApplicationName = ApplicationName
                    });
                    bResult = true;
                }
            }
            catch (Exception)
            {
            }

            return bResult;
        }
        /// <summary>
        ///  The standard authentication method. I don't use it.
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        private async Task AuthStandard(string user)
        {
            // Authenticate
            UserCredential credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                GoogleClient.Get(),
                Scopes.ScopeRequiredArray,
                user,
                CancellationToken.None,
                null);

            // Create Drive API service.
            service = new DriveService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credential,
                ApplicationName = ApplicationName,
            });
        }
        /// <summary>
        ///  Exchanges an oAuth2 authorization code for refresh and access token.
        /// </summary>
        /// <param name="authCode">Authorization Code to exchange for tokens. </param>
        /// <param name="redirectURI">The Uri to redirect to upon completion.</param>
        /// <returns></returns>
        private async Task<TokenResponse> ExchangeAuthCodeToToken(string authCode, string redirectURI, string code_verifier)
        {
            UserInfo uinfo = new UserInfo();

            // Create the authorization code flow.
            GoogleAuthorizationCodeFlow.Initializer gacfinit = new GoogleAuthorizationCodeFlow.Initializer();
            gacfinit.ClientSecrets = GoogleClient.Get();
            gacfinit.Scopes = Scopes.ScopeRequiredArray;
            gacfinit.UserDefinedQueryParams = new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("code_verifier", code_verifier) };
            GoogleAuthorizationCodeFlow gacf = new GoogleAuthorizationCodeFlow(gacfinit);

            // Authenticate
            TokenResponse tr = await gacf.ExchangeCodeForTokenAsync(uinfo.LocalUserId, authCode, redirectURI, CancellationToken.None);

            if (tr != null)
            {
                return tr;
            }
            else
            {
                Connector.Log.TraceData(TraceEventType.Verbose, "Core.AuthWithCode(). Token exchange error.");
                throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.Authentication, "ExchangeCodeForTokenAsync");
            }
        }
        /// <summary>
        ///  Gets the list of the files matching the query, page by page.
        /// </summary>
        /// <param name="fields">The fields of the files to retrieve, comma separated.
        /// When empty, a default set of fields is requested.</param>
        /// <param name="queryString">The search query.</param>
        /// <returns>The found files; empty if there is no service or the request failed.</returns>
        public List<Google.Apis.Drive.v3.Data.File> GetItems(string fields="", string queryString = "")
        {
            List<Google.Apis.Drive.v3.Data.File> itemsList = new List<Google.Apis.Drive.v3.Data.File>();
            
            if (service == null)
            {
                return itemsList;
            }
            
            if (fields == "") fields = "id, " +
                                          "name, " +
                                          "parents, " +
                                          "permissions, " +
                                          "trashed, " +
                                          "shared, " +
                                          "mimeType, " +
                                          "shortcutDetails, " +
                                          "modifiedTime, " +
                                          "lastModifyingUser, " +
                                          "size, " +
                                          "version";

            try
            {
                FileList fileList = null;
                // This caps the loop at 1000 pages of up to 1000 files each, so at most 1,000,000
                // items. It stops early once a page comes back without a NextPageToken.
                int iRunMaxCount = 1000; // stop after 1000 turns in any case
                while (iRunMaxCount-- > 0)
                {
                    // stop after the last page
                    if (fileList != null && string.IsNullOrWhiteSpace(fileList.NextPageToken))
                        break;

                    FilesResource.ListRequest FileListRequest = this.service.Files.List();
                    FileListRequest.PageSize = 1000;
                    // A null query becomes an empty one, which applies no filter.
                    FileListRequest.Q = queryString ?? "";
                    // The field list must be wrapped in files(...). nextPageToken is requested so
                    // the paging loop can continue.
                    FileListRequest.Fields = "nextPageToken, files(" + fields + ")";
                    // request next page if it exists
                    if (fileList != null)
                        FileListRequest.PageToken = fileList.NextPageToken;
                    fileList = FileListRequest.Execute();

                    // Add the new items to the current list of items, visible to the user
                    if (fileList != null && fileList.Files != null)
                    {
                        // If a later page fails, the catch below returns the pages already
                        // collected, not an empty list.
                        itemsList.AddRange(fileList.Files);
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return itemsList;
        }
        /// <summary>
        ///  Returns with the content of a given folder.
        /// </summary>
        /// <param name="parentID">The id of the parent folder.</param>
        /// <param name="fields">To control what fields are present in the response.</param>
        /// <param name="queryString">https://developers.google.com/drive/api/v3/search-parameters </param>
        /// <returns></returns>
        public List<Google.Apis.Drive.v3.Data.File> GetChildItems(string parentID, string fields= "", string queryString = "")
        {
            if (queryString == "")
            {
                // Example with parentID "abc" and query "trashed = false": "(trashed = false) and
                // 'abc' in parents". The parentheses keep an "or" in the caller's query from
                // binding to the parent clause.
                queryString = "'" + parentID + "' in parents";
            }
            else
            {
                queryString = "(" + queryString + ") and '" + parentID + "' in parents";
            }

            return GetItems(fields, queryString);
        }
        /// <summary>
        ///  Downloads a specific file.
        /// </summary>
        /// <param name="fileID">The id of the file to be downloaded.</param>
        /// <param name="destination">The local file to be created.</param>
        public void DownloadFile(string fileID, string destination)
        {
            if (service == null)
            {
                throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.NoService);
            }

            try
            {
                // Shortcuts are resolved first, so the target's content is downloaded. If the
                // lookup fails, the id stays unchanged.
                fileID = GetTargetId(fileID);

                // Folders cannot be downloaded.
                if (IsFolder(fileID))
                    throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.NotSupportedFileType);

                // A folder check that fails is thrown inside the try, so callers receive it as a
                // Download exception with the NotSupportedFileType one as its inner exception.
                FilesResource.GetRequest FileDownloadRequest = service.Files.Get(fileID);

                // create a local file stream and use it to download the file.
                using (FileStream fstream = new FileStream(destination, FileMode.Create, FileAccess.Write))
                {
                    // subscribe to the progress change event
                    FileDownloadRequest.MediaDownloader.ProgressChanged += DownloadProgressChanged;
                    // The progress handler is attached before Download starts, so every chunk
                    // reports through it.
                    FileDownloadRequest.MediaDownloader.ChunkSize = 256 * 1024; // shall divide by 256

                    var fileInfo = GetFileInfo(fileID, "size");
                    // The total size drives the percentage. When the file has no size, it stays 0,
                    // and only the 100% on completion and the 0% on failure are reported.
                    DownloadSizeInByte = fileInfo?.Size ?? 0;

                    // download the file; a failed download is thrown as a Download exception
                    IDownloadProgress downloadProgress = FileDownloadRequest.DownloadWithStatus(fstream);
                    if (downloadProgress.Status == DownloadStatus.Failed)
                        throw downloadProgress.Exception;
                }
            }
            catch (Exception exp)
            {
                throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.Download, exp.Message, exp);
            }
        }
        /// <summary>
        ///  Downloads a specific file showing the progress.
        ///  e.Argument must be a DownloadProgressData holding the file ID,
        ///  the destination and the progress callback.
        /// </summary>
        /// <param name="sender">The caller.</param>
        /// <param name="e">The work arguments.</param>
        public void DownloadFileProgress(object sender, DoWorkEventArgs e)
        {
            if (e.Argument is DownloadProgressData)
            {
                DownloadProgressData mydata = e.Argument as DownloadProgressData;

                // store the update progress method
                this.UpdateProgress = mydata.UpdateProgress;

                // launch the download process
                DownloadFile(mydata.FileId, mydata.Destination);
            }
        }
        /// <summary>
        ///  It updates the download progress by the callback method.
        /// </summary>
        /// <param name="progress">Progress info</param>
        public void DownloadProgressChanged(IDownloadProgress progress)
        {
            // test the download satatus
            if (progress.Status == DownloadStatus.Completed)
            {
                // call the method with the 100% progress value if exists
                if (this.UpdateProgress != null)
                {
                    this.UpdateProgress.Invoke(100);
                }

                // It is a delay so that you can see the red 100% for a while.
                System.Threading.Thread.Sleep(600);

                // The callback is dropped on completion or failure so late events report nothing.
                // The Sleep blocks the thread that raises the event for 0.6 s.
                this.UpdateProgress = null;
            }
            else if (progress.Status == DownloadStatus.Downloading)
            {
                // call the method with the percentage progress value if exists
                if (this.UpdateProgress != null && DownloadSizeInByte != 0)
                {
                    // The multiplication is done in long before the division. Example: 524288
                    // bytes of 2097152 gives 524288 * 100 / 2097152 = 25.
                    this.UpdateProgress.Invoke(Convert.ToInt32(progress.BytesDownloaded * 100 / DownloadSizeInByte));
                }
            }
            else if (progress.Status == DownloadStatus.Failed)
            {
                // call the method with the 0% progress value if exists
                if (this.UpdateProgress != null)
                {
                    this.UpdateProgress.Invoke(0);
                }

                this.UpdateProgress = null;
            }
        }
        /// <summary>
        /// Upload a file with progress.
        /// </summary>
        /// <param name="source">The file to be uploaded.</param>
        /// <param name="target">File name is the target.</param>
        /// <param name="parents">Parents directories.</param>
        /// <param name="mode">Whether to update the existing file or create a new one.</param>
        /// <param name="fileID">Empty when a new file is created. Otherwise the ID of the existing file.</param>
        public string UploadFile(string source, string target, List<string> parents, UploadMode mode, string fileID = null)
        {
            if (service == null)
            {
                throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.NoService);
            }

            string IdAfterUpdate = string.Empty;

            try
            {
                // create the target file object
                Google.Apis.Drive.v3.Data.File body = new Google.Apis.Drive.v3.Data.File();
                body.Name = target;
                body.Parents = parents;

                // create the source file stream
                using (System.IO.FileStream fs = new System.IO.FileStream(source, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    // The upload reuses DownloadSizeInByte as its total, which
                    // UploadProgressChanged divides by.
                    DownloadSizeInByte = fs.Length;

                    // update the target with the content
                    if (mode == UploadMode.Update && fileID != null)
                    {
                        // Update is used only when a fileID is given. With a null fileID, Update
                        // mode falls through to Create and makes a new file.
                        FilesResource.UpdateMediaUpload fileUpdateRequest = this.service.Files.Update(body, fileID, fs, "");
                        // Only the id is requested, so ResponseBody carries nothing else.
                        fileUpdateRequest.Fields = "id";  // shall be separated by ',' if multiple
                        fileUpdateRequest.ProgressChanged += UploadProgressChanged;
                        fileUpdateRequest.Upload();

                        // A null ResponseBody means no file came back. Throwing here reports it as
                        // an Upload exception.
                        if (fileUpdateRequest.ResponseBody == null)
                        {
                            throw new NullReferenceException("No response");
                        }
                        IdAfterUpdate = fileUpdateRequest.ResponseBody.Id;
                    }
                    else
                    {
                        FilesResource.CreateMediaUpload fileCreateRequest = this.service.Files.Create(body, fs, "");
                        fileCreateRequest.Fields = "id";    // shall be separated by ',' if multiple
                        fileCreateRequest.ProgressChanged += UploadProgressChanged;
                        fileCreateRequest.Upload();
                        if (fileCreateRequest.ResponseBody == null)
                        {
                            throw new NullReferenceException("No response");
                        }
                        IdAfterUpdate = fileCreateRequest.ResponseBody.Id;
                    }
                }
            }
            catch (Exception exp)
            {
                throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.Upload, exp.Message, exp);
            }

            return IdAfterUpdate;
        }
        /// <summary>
        /// Uploads a file and supports progress bar.
        /// </summary>
        /// <param name="sender">The caller.</param>
        /// <param name="e">
        /// e.Argument must be an UploadProgressData with the following properties set:
        /// SourceFile: The file to be uploaded.
        /// DestinationFile: File name is the target.
        /// Parents: Parents directories.
        /// UpdateProgress: callback method to update the upload progress bar.
        /// </param>
        public void UploadFileProgress(object sender, DoWorkEventArgs e)
        {
            if (e.Argument is UploadProgressData)
            {
                UploadProgressData myData = e.Argument as UploadProgressData;

                // store the update progress method
                this.UpdateProgress = myData.UpdateProgress;

                // The new or updated file id is handed to the worker's completion handler.
                e.Result = UploadFile(myData.SourceFile,
                                    myData.DestinationFile,
                                    myData.Parents,
                                    myData.UploadModeCreate ? UploadMode.Create : UploadMode.Update, myData.FileID);
            }
        }
        /// <summary>
        ///  It updates the upload progress bar with the progress property.
        /// </summary>
        /// <param name="progress">Progress info.</param>
        private void UploadProgressChanged(Google.Apis.Upload.IUploadProgress progress)
        {
            // test the upload status
            if (progress.Status == Google.Apis.Upload.UploadStatus.Completed)
            {
                // call the method with the 100% progress value if exists
                if (this.UpdateProgress != null)
                {
                    this.UpdateProgress.Invoke(100);
                }

                // It is a delay so that you can see the red 100% for a while.
                System.Threading.Thread.Sleep(600);

                this.UpdateProgress = null;
            }
            else if (progress.Status == Google.Apis.Upload.UploadStatus.Uploading)
            {
                // call the method with the percentage progress value if exists
                if (this.UpdateProgress != null && DownloadSizeInByte != 0)
                {
                    // Same arithmetic as the download progress: bytes sent * 100 / source length.
                    this.UpdateProgress.Invoke(Convert.ToInt32(progress.BytesSent * 100 / DownloadSizeInByte));
                }
            }
            else if (progress.Status == Google.Apis.Upload.UploadStatus.Failed)
            {
                // call the method with the 0% progress value if exists
                if (this.UpdateProgress != null)
                {
                    this.UpdateProgress.Invoke(0);
                }

                this.UpdateProgress = null;
            }
        }
        /// <summary>
        ///  Return the Target file information if this is a shortcut.
        /// </summary>
        /// <param name="fileId"></param>
        /// <returns></returns>
        public Google.Apis.Drive.v3.Data.File GetTargetFile(string fileId)
        {
            Google.Apis.Drive.v3.Data.File result;
            try
            {
                // Only one level of shortcut is followed. Any failure, including a missing
                // service, yields null.
                result = GetFileInfo(fileId);
                if (result != null && result.ShortcutDetails != null && result.ShortcutDetails.TargetId != null && result.ShortcutDetails.TargetId != string.Empty)
                {
                    result = GetFileInfo(result.ShortcutDetails.TargetId);
                }
            }
            catch
            {
                result = null;
            }

            return result;
        }
        /// <summary>
        ///  Get the Target id if this is a shortcut.
        /// </summary>
        /// <param name="fileId"></param>
        /// <returns></returns>
        public string GetTargetId(string fileId)
        {
            try
            {
                // get the target id
                Google.Apis.Drive.v3.Data.File result = GetFileInfo(fileId, "shortcutDetails");
                if (result != null && result.ShortcutDetails != null && result.ShortcutDetails.TargetId != null && result.ShortcutDetails.TargetId != string.Empty)
                {
                    // it is a shortcut, we need to replace the fileId to the the target id
                    fileId = result.ShortcutDetails.TargetId;
                }
            }
            catch
            {
                // do nothing
            }
            
            // The input id is returned unchanged when it is not a shortcut or when the lookup
            // fails.
            return fileId;
        }
        /// <summary>
        /// Return the target id list. if item is a shortcut,
        /// that item is replaced with the target id.
        /// </summary>
        /// <param name="fileIds"></param>
        /// <returns></returns>
        public List<string> GetTargetIdList(List<string>fileIds)
        {
            List<string> result = new List<string>();

            if (fileIds != null)
            {
                foreach (var item in fileIds)
                {
                    // GetTargetId returns an empty value only for an empty input, so the output
                    // always keeps the input's count and order.
                    var id = GetTargetId(item);
                    if (!string.IsNullOrEmpty(id))
                    {
                        result.Add(id);
                    }
                    else
                    {
                        result.Add(item);
                    }
                }
            }
            return result;
        }
        /// <summary>
        ///  Returns true if the given file ID is a shortcut, otherwise returns false.
        /// </summary>
        /// <param name="fileId">File or folder id.</param>
        public bool IsShortcut(string fileId)
        {
            // This is not wrapped in a try, so a missing service or a failed request reaches the
            // caller.
            return IsShortcut(GetFileInfo(fileId, "mimeType, shortcutDetails"));
        }
        /// <summary>
        ///  Checks if it is a shortcut.
        /// </summary>
        /// <param name="fileinfo"></param>
        /// <returns></returns>
        public bool IsShortcut(Google.Apis.Drive.v3.Data.File fileinfo)
        {
            // Both the shortcut MIME type and a non-empty target id are required.
            return fileinfo != null &&
                            MimeType.IsShortcut(fileinfo.MimeType) &&
                            fileinfo.ShortcutDetails != null &&
                            fileinfo.ShortcutDetails.TargetId != null && fileinfo.ShortcutDetails.TargetId != "";
        }
        /// <summary>
        ///  return whether item is a folder or not
        /// </summary>
        /// <param name="fileId"></param>
        /// <returns></returns>
        public bool IsFolder(string fileId, bool acceptIfTrashed = true )
        {
            // Errors from the lookup are not caught here.
            Google.Apis.Drive.v3.Data.File result = GetFileInfo(fileId, "mimeType, trashed");
            bool IsFolder = result != null ? MimeType.IsFolder(result.MimeType) : false;

            if (!acceptIfTrashed)
            {
                // With acceptIfTrashed false, a trashed folder reports false. A null Trashed
                // counts as not trashed.
                return IsFolder ? result.Trashed != true : false;
            }

            return IsFolder;
        }
        /// <summary>
        ///  Copies a file or folder.
        /// </summary>
        /// <param name="fileid">The ID of the source file.</param>
        /// <param name="newname">New name</param>
        /// <param name="newparentid">New parents list</param>
        /// <returns>The ID of the copy.</returns>
        public string Copy(string fileid, string newname, List<string> newparentid)
        {
            if (service == null)
            {
                throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.NoService);
            }

            try
            {
                Google.Apis.Drive.v3.Data.File body = new Google.Apis.Drive.v3.Data.File();
                body.Name = newname;
                body.Parents = newparentid;

                // The copy gets the given name and parents. Only the new id is returned.
                return service.Files.Copy(body, fileid).Execute().Id;
            }
            catch (Exception exp)
            {
                throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.Copy, exp.Message, exp);
            }
        }
        /// <summary>
        ///  Deletes a file or folder.
        /// </summary>
        /// <param name="fileid">The ID of the file or folder to be deleted.</param>
        /// <param name="mode">Mode of deletion.</param>
        public void Delete(string fileid, DeleteMode mode)
        {
            if (service == null)
            {
                throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.NoService);
            }

            if (mode == DeleteMode.Permanently)
            {
                // This skips the trash. Library exceptions reach the caller as they are, unlike
                // the trash path, whose errors come back as MetaData exceptions.
                service.Files.Delete(fileid).Execute();
            }
            else
            {
                Google.Apis.Drive.v3.Data.File newbody = new Google.Apis.Drive.v3.Data.File();
                // Trashing is a metadata change that sets only the Trashed flag.
                newbody.Trashed = true;
                this.UpdateMetadata(fileid, newbody);
            }
        }
        /// <summary>
        ///  Gets all info if file id is specified.
        /// </summary>
        /// <param name="fileid">File or folder id.</param>
        /// <param name="fields">Fields to request.</param>
        /// <returns></returns>
        public Google.Apis.Drive.v3.Data.File GetFileInfo(string fileid, string fields="")
        {
            if (service == null)
            {
                throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.NoService);
            }

            if (fields == "")
                fields = "id, " +
                         "name, " +
                         "description, " +
                         "parents, " +
                         "quotaBytesUsed, " +
                         "lastModifyingUser, " +
                         "owners, " +
                         "size, " +
                         "mimeType, " +
                         "shortcutDetails, " +
                         "modifiedTime, " +
                         "createdTime, " +
                         "shared, " +
                         "sharingUser";

            FilesResource.GetRequest fileInfoRequest = service.Files.Get(fileid);
            // The caller's field list replaces the default entirely. The id is not added
            // automatically.
            fileInfoRequest.Fields = fields;
            // Request errors propagate unwrapped.
            return fileInfoRequest.Execute();
        }
        /// <summary>
        /// Returns the ID of the root directory.
        /// </summary>
        /// <returns></returns>
        public string GetRootFolderId()
        {
            // "root" is the API alias for My Drive. This turns it into the real folder id.
            return GetFileInfo("root", "id").Id;
        }
        /// <summary>
        ///  Check whether the file content is downloadable.
        /// </summary>
        public bool CanDownload(string fileid, out System.Collections.Generic.IList<User> owners)
        {
            owners = null;
            try
            {
                Google.Apis.Drive.v3.Data.File info = GetFileInfo(fileid, "capabilities, owners");
                if (info != null)
                {
                    // The owners are set whenever the lookup succeeds, even when no capabilities
                    // come back.
                    owners = info.Owners;
                }

                if (info != null && info.Capabilities != null)
                {
                    // A null CanDownload counts as false here. Any failure, or missing
                    // capabilities, counts as downloadable.
                    return info.Capabilities.CanDownload == true;
                }
            }
            catch
            {
                // Do nothing. If the following part fails, the file can by default be downloaded.
            }
            return true;
        }
        /// <summary>
        ///  Check weather the file content can be modified.
        /// </summary>
        public bool CanModifyContent(string fileid, out Google.Apis.Drive.v3.Data.File file)
        {
            file = null;
            try
            {
                file = GetFileInfo(fileid, "capabilities, owners, contentRestrictions, shared");
                if (file != null && file.Capabilities != null)
                {
                    // A null CanModifyContent counts as false. After a failure, the method returns
                    // true and the file stays null.
                    return file.Capabilities.CanModifyContent == true;
                }
            }
            catch
            {
                // Do nothing. If the following part fails, the file can by default be modified.
            }
            return true;
        }
        /// <summary>
        ///  Returns with the file names according to the IdList.
        /// </summary>
        /// <returns></returns>
        public List<string> GetFileName(System.Collections.Generic.IList<string> ids)
        {
            List<string> names = new List<string>();
            try
            {
                // The first failure ends the loop. A null list yields an empty result.
                foreach (var id in ids)
                {
                    Google.Apis.Drive.v3.Data.File fileinfo = GetFileInfo(id, "name");
                    if (fileinfo != null && fileinfo.Name != null && fileinfo.Name != "")
                    {
                        // Files without a name are skipped, so the result can be shorter than ids,
                        // and positions may not line up.
                        names.Add(fileinfo.Name);
                    }
                }
            }
            catch
            {
                // Do nothing. Return the names collected so far.
            }
            return names;
        }
        /// <summary>
        ///  Updates the metadata of the file with the given body.
        /// </summary>
        public void UpdateMetadata(string fileid, Google.Apis.Drive.v3.Data.File newbody)
        {
            if (service == null)
            {
                throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.NoService);
            }

            try
            {
                // Only the fields set in newbody are sent to the server.
                service.Files.Update(newbody, fileid).Execute();
            }
            catch (Exception exp)
            {
                throw new GoogleDriveCoreException(GoogleDriveCoreException.Types.MetaData, exp.Message, exp);
            }
        }
        /// <summary>
        ///  Checks the authentication redirect query processing.
        /// </summary>
        /// <returns></returns>
        private AuthResults VerifyRedirectQuery(NameValueCollection response_query, string auth_state_code)
        {
            string sCode = "";
            string sScopes = "";
            AuthResults res = AuthResults.Ok;
            // A null query leaves the result at Ok. The only caller reaches this method after
            // confirming that a non-blank code is present.
            if (response_query != null)
            {
                // does it have the code in the query string?
                if (response_query.AllKeys.Contains("code"))
                {
                    sCode = response_query["code"];
                }

                // does it have the scope in the query string?
                if (response_query.AllKeys.Contains("scope"))
                {
                    sScopes = response_query["scope"];
                }

                // check response for a error key
                if (response_query.AllKeys.Contains("error") || string.IsNullOrEmpty(sCode))
                {
                    // An "error" key or a blank code fails the whole reply before the state or
                    // scopes are looked at.
                    res = AuthResults.Failed;
                }
                else
                {
                    if (!string.IsNullOrEmpty(auth_state_code))
                    {
                        // check the state
                        if (!response_query.AllKeys.Contains("state") || auth_state_code != response_query["state"])
                        {
                            // When a state was sent, the reply must echo exactly the same value.
                            // Returning at once keeps the later scope test from changing a Failed
                            // result.
                            res = AuthResults.Failed;
                            return res;
                        }
                    }

                    // test the scope right
                    foreach (string required in Scopes.ScopeRequiredStr.Split(' '))
                    {
                        // Whole scopes are compared; Google reports profile and email granted
                        // as .../auth/userinfo.profile and .../auth/userinfo.email.
                        if (sScopes == null || !sScopes.Split(' ').Any(granted => granted == required || granted.EndsWith("/userinfo." + required)))
                        {
                            res = AuthResults.NoGrantedAccess;
                            break;
                        }
                    }
                }
            }
            return res;
        }
        /// <summary>
        ///  It returns the first token file in the data store folder matching the parameter,
        ///  or an empty string if there is none.
        /// </summary>
        /// <param name="accountId"></param>
        /// <returns></returns>
        public static string GetTokenFileName(string accountId)
        {
            try
            {
                // accountId is used as a search pattern, so wildcards in it are honored. An empty
                // string is returned when nothing matches or the folder is missing.
                return Directory.EnumerateFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), DataStoreFolder), accountId ?? "").First();
            }
            catch { }
            return string.Empty;
        }

        #region IDisposable Support
        protected virtual void Dispose(bool disposing) 
        {  
            // The first call disposes the service and its HTTP client.
            if (!this.disposed)  
            {  
                if (disposing)
                    service?.Dispose();
                this.disposed = true;  
            }  
        }  
    
        public void Dispose()  
        {  
            this.Dispose(true);  
            GC.SuppressFinalize(this);  
        }  
        #endregion

        /// <summary>
        /// The special folders
        /// </summary>
        public class SpecialFolder
        {
            /// <summary>
            /// My Drive is the Root folder.
            /// </summary>
            public static SpecialFolder MyDrive = new SpecialFolder() { Name = Resources.GoogleApiWrapper_MyDrive, ID = "root" };
            /// <summary>
            /// These ids are compared as plain strings by IsSpecialFolder.
            /// </summary>
            public static SpecialFolder VirtualRoot = new SpecialFolder() { Name = Resources.GoogleApiWrapper_VirtualRoot, ID = "0" };
            public static SpecialFolder SharedWithMe = new SpecialFolder() { Name = Resources.GoogleApiWrapper_Shared, ID = "shared" };
            public static SpecialFolder Starred = new SpecialFolder() { Name = Resources.GoogleApiWrapper_Starred, ID = "starred" };
            /// <summary>
            /// The ID of the folder
            /// </summary>
            public string ID { get; set; }
            /// <summary>
            /// The name of the folder
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// Checks if the ID belongs to a special folder.
            /// </summary>
            /// <param name="id"></param>
            /// <returns></returns>
            public static bool IsSpecialFolder(string id)
            {
                // Any id equal to one of these four strings is treated as special.
                return id == MyDrive.ID || id == VirtualRoot.ID || id == SharedWithMe.ID || id == Starred.ID;
            }
        }
        private enum AuthResults
        {
            Ok,
            /// <summary>
            /// Returned when the granted scopes lack any of the required entries.
            /// </summary>
            NoGrantedAccess, //user selected the not all checkbox
            Failed
        }
    }
}
