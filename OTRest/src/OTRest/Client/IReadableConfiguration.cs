/*
 * Read-only view of client settings: base path, credentials, API keys with prefixes, default
 * headers, timeout and formatting.
 */
using System.Collections.Generic;

namespace OTRest.Client
{
    public interface IReadableConfiguration
    {
        string AccessToken { get; }
        IDictionary<string, string> ApiKey { get; }
        IDictionary<string, string> ApiKeyPrefix { get; }
        string BasePath { get; }
        string DateTimeFormat { get; }
        IDictionary<string, string> DefaultHeader { get; }
        string TempFolderPath { get; }
        int Timeout { get; }
        string UserAgent { get; }
        string Username { get; }
        string Password { get; }
        /// <summary>
        /// Looks up a key together with its configured prefix for the given identifier.
        /// </summary>
        string GetApiKeyWithPrefix(string apiKeyIdentifier);
    }
}
