// Stands in for the DriveService class of Google's Drive v3 .NET client library (Google.Apis.Drive.v3), on the
// served Google.Apis types: requests go over HTTP through the service's ConfigurableHttpClient (and so through
// the credential given as HttpClientInitializer) to the Drive stand-in server. Its base URL comes from the
// environment variable GOOGLE_DRIVE_URL (default http://127.0.0.1:8490/), followed by drive/v3/.

using System;
using System.Collections.Generic;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;

namespace Google.Apis.Drive.v3
{
    /// <summary>The Drive service: its name, where it is, and its one resource, Files.</summary>
    public class DriveService : BaseClientService
    {
        /// <summary>The server root used when GOOGLE_DRIVE_URL is not set.</summary>
        public const string DefaultServerUrl = "http://127.0.0.1:8490/";

        public DriveService() : this(new Initializer())
        {
        }

        public DriveService(Initializer initializer) : base(initializer)
        {
            Files = new FilesResource(this);
        }

        /// <summary>The server root: GOOGLE_DRIVE_URL, or DefaultServerUrl, always ending in '/'.</summary>
        public static string ServerUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable("GOOGLE_DRIVE_URL");
                if (string.IsNullOrEmpty(url))
                {
                    url = DefaultServerUrl;
                }
                return url.EndsWith("/") ? url : url + "/";
            }
        }

        public virtual FilesResource Files { get; }

        public override IList<string> Features => new string[0];

        public override string Name => "drive";

        public override string BaseUri => BaseUriOverride ?? ServerUrl + BasePath;

        public override string BasePath => "drive/v3/";

        public override string BatchUri => ServerUrl + BatchPath;

        public override string BatchPath => "batch/drive/v3";

        /// <summary>The OAuth 2.0 scopes Drive knows.</summary>
        public class Scope
        {
            public static readonly string Drive = "https://www.googleapis.com/auth/drive";
            public static readonly string DriveAppdata = "https://www.googleapis.com/auth/drive.appdata";
            public static readonly string DriveFile = "https://www.googleapis.com/auth/drive.file";
            public static readonly string DriveMetadata = "https://www.googleapis.com/auth/drive.metadata";
            public static readonly string DriveMetadataReadonly = "https://www.googleapis.com/auth/drive.metadata.readonly";
            public static readonly string DriveReadonly = "https://www.googleapis.com/auth/drive.readonly";
            public static readonly string DriveScripts = "https://www.googleapis.com/auth/drive.scripts";
        }
    }

    /// <summary>
    /// The base of every Drive request: the "fields" query parameter, and the registration of the parameters
    /// that ClientServiceRequest checks each request property against.
    /// </summary>
    public abstract class DriveBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected DriveBaseServiceRequest(IClientService service) : base(service)
        {
            InitParameters();
        }

        /// <summary>The fields to return, e.g. "id, name" or "nextPageToken, files(id, name)".</summary>
        [RequestParameter("fields", RequestParameterType.Query)]
        public virtual string Fields { get; set; }

        protected override void InitParameters()
        {
            base.InitParameters();
            AddParameter("fields", "query", false);
        }

        /// <summary>Registers a parameter; type is "path" or "query".</summary>
        protected void AddParameter(string name, string type, bool required)
        {
            RequestParameters.Add(name, new Parameter { Name = name, ParameterType = type, IsRequired = required });
        }
    }
}
