using System;
using System.Collections.Generic;

namespace OTRest.Client
{
    /// <summary>
    /// The client settings: the server's REST base path (e.g. http://host/otcs/cs.exe/api/v1) and
    /// the headers sent with every request.
    /// </summary>
    public class Configuration : IReadableConfiguration
    {
        /// <summary>
        /// Throws ApiException for a response that never arrived (status 0) or failed (status
        /// 400 or above).
        /// </summary>
        public static readonly ExceptionFactory DefaultExceptionFactory = (methodName, response) =>
        {
            int status = (int)response.StatusCode;
            if (status >= 400)
                return new ApiException(status, string.Format("Error calling {0}: {1}", methodName, response.Content), response.Content);
            if (status == 0)
                return new ApiException(status, string.Format("Error calling {0}: {1}", methodName, response.ErrorMessage), response.ErrorMessage);
            return null;
        };

        public string BasePath { get; set; } = "http://localhost/otcs/cs.exe/api/v1";
        public string AccessToken { get; set; }
        public IDictionary<string, string> ApiKey { get; } = new Dictionary<string, string>();
        public IDictionary<string, string> ApiKeyPrefix { get; } = new Dictionary<string, string>();
        public string DateTimeFormat { get; set; } = "o";
        public IDictionary<string, string> DefaultHeader { get; } = new Dictionary<string, string>();
        public string TempFolderPath { get; set; } = System.IO.Path.GetTempPath();
        public int Timeout { get; set; } = 100000;
        public string UserAgent { get; set; } = "OTRest/csharp";
        public string Username { get; set; }
        public string Password { get; set; }

        public ApiClient ApiClient
        {
            get { return new ApiClient(this); }
        }

        /// <summary>
        /// Adds a header to every later request, replacing one of the same name.
        /// </summary>
        public void AddDefaultHeader(string key, string value)
        {
            DefaultHeader[key] = value;
        }

        public string GetApiKeyWithPrefix(string apiKeyIdentifier)
        {
            ApiKey.TryGetValue(apiKeyIdentifier, out string key);
            return ApiKeyPrefix.TryGetValue(apiKeyIdentifier, out string prefix) ? prefix + " " + key : key;
        }
    }
}
