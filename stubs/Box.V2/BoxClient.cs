// Stand-in for Box's .NET SDK (Box.V2) and the Box service: the client, its configuration and its sign-in.
// Sign-in is not rebuilt: any non-empty code signs in the user named by BOX_USER (see BoxAccount.cs).

using System;
using System.Net;
using System.Threading.Tasks;
using Box.V2.Auth;
using Box.V2.Config;
using Box.V2.Exceptions;

namespace Box.V2
{
    /// <summary>A client of the account folder named by BOX_ACCOUNT_DIR when the client is created.</summary>
    public class BoxClient
    {
        public BoxClient(BoxConfig config) : this(config, null)
        {
        }

        public BoxClient(BoxConfig config, OAuthSession authSession)
        {
            Config = config;
            Auth = new AuthRepository(BoxAccount.Locate(), authSession);
            UsersManager = new BoxUsersManager(Auth);
            FoldersManager = new BoxFoldersManager(Auth);
            FilesManager = new BoxFilesManager(Auth);
        }

        public BoxConfig Config { get; }
        public AuthRepository Auth { get; }
        public BoxUsersManager UsersManager { get; }
        public BoxFoldersManager FoldersManager { get; }
        public BoxFilesManager FilesManager { get; }
    }
}

namespace Box.V2.Config
{
    public class BoxConfig
    {
        /// <summary>AuthCodeUri = BOX_AUTH_URL (default http://127.0.0.1/box/authorize) with the code request's query.</summary>
        public BoxConfig(string clientId, string clientSecret, Uri redirectUri)
        {
            string authorize = Environment.GetEnvironmentVariable("BOX_AUTH_URL");
            if (string.IsNullOrEmpty(authorize)) authorize = "http://127.0.0.1/box/authorize";
            AuthCodeUri = new Uri(authorize + (authorize.Contains("?") ? "&" : "?") + "response_type=code&client_id="
                + Uri.EscapeDataString(clientId ?? "") + "&redirect_uri=" + Uri.EscapeDataString(redirectUri?.ToString() ?? ""));
        }

        public Uri AuthCodeUri { get; }
    }
}

namespace Box.V2.Auth
{
    public class OAuthSession
    {
        public OAuthSession(string accessToken, string refreshToken, int expiresIn, string tokenType)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            ExpiresIn = expiresIn;
            TokenType = tokenType;
        }

        public string AccessToken { get; }
        public string RefreshToken { get; }
        public int ExpiresIn { get; }
        public string TokenType { get; }
    }

    public class SessionAuthenticatedEventArgs : EventArgs
    {
        public SessionAuthenticatedEventArgs(OAuthSession session)
        {
            Session = session;
        }

        public OAuthSession Session { get; }
    }

    /// <summary>Holds the client's session; every call of the managers runs with its access token.</summary>
    public class AuthRepository
    {
        readonly string root;

        internal AuthRepository(string root, OAuthSession session)
        {
            this.root = root;
            Session = session;
        }

        public OAuthSession Session { get; private set; }
        public event EventHandler<SessionAuthenticatedEventArgs> SessionAuthenticated;
        public event EventHandler SessionInvalidated;

        /// <summary>Any non-empty code signs in BOX_USER with a new token pair; an empty code is a 400.</summary>
        public Task<OAuthSession> AuthenticateAsync(string authCode)
        {
            return Task.Run(() =>
            {
                if (string.IsNullOrEmpty(authCode))
                    throw new BoxAPIException(HttpStatusCode.BadRequest, "invalid_grant: no authorization code was given.");
                OAuthSession session = BoxAccount.Run(root, null, false, account => account.SignIn());
                Session = session;
                SessionAuthenticated?.Invoke(this, new SessionAuthenticatedEventArgs(session));
                return session;
            });
        }

        /// <summary>Revokes the access token, drops the session and raises SessionInvalidated.</summary>
        public Task LogoutAsync()
        {
            OAuthSession session = Session;
            return Task.Run(() =>
            {
                if (session != null) BoxAccount.Run(root, null, false, account => account.Revoke(session.AccessToken));
                Session = null;
                SessionInvalidated?.Invoke(this, EventArgs.Empty);
            });
        }

        internal Task<T> Call<T>(Func<BoxAccount, T> body)
        {
            string token = Session?.AccessToken;
            return Task.Run(() => BoxAccount.Run(root, token, true, body));
        }
    }
}
