/*
 * Thin REST wrappers for the server API. Most operations come in pairs: the plain method returns
 * the response's Data, or its data envelope, and the WithHttpInfo method returns the whole
 * ApiResponse. Every call goes through ApiBase.Call into Configuration.ApiClient.CallApi with a
 * path relative to BasePath. Failed responses become exceptions through the instance's
 * ExceptionFactory before any data is read.
 */
using System.Collections.Generic;
using OTRest.Client;
using OTRest.Model;
using RestSharp;

namespace OTRest.Api
{
    /// <summary>
    /// What every API class shares: its configuration and the factory that turns failed
    /// responses into exceptions.
    /// </summary>
    public abstract class ApiBase : IApiAccessor
    {
        /// <summary>
        /// The exception factory starts as the static default. CallApi reads it from this instance
        /// on each call, so assigning ExceptionFactory later changes how errors surface for this
        /// API object only.
        /// </summary>
        protected ApiBase(Configuration configuration)
        {
            Configuration = configuration;
            ExceptionFactory = Configuration.DefaultExceptionFactory;
        }

        public Configuration Configuration { get; set; }
        public ExceptionFactory ExceptionFactory { get; set; }

        public string GetBasePath()
        {
            return Configuration.BasePath;
        }

        /// <summary>
        /// methodName is used only in error messages built by the exception factory. A null form
        /// sends no parameters.
        /// </summary>
        protected ApiResponse<T> Call<T>(string methodName, string path, Method method, IDictionary<string, string> form = null)
        {
            // Configuration.ApiClient builds a new ApiClient on each access, so every call gets a
            // fresh client that reads the current settings.
            return Configuration.ApiClient.CallApi<T>(this, methodName, path, method, form);
        }
    }

    public class PingApi : ApiBase, IPingApi
    {
        public PingApi(Configuration configuration) : base(configuration)
        {
        }

        public RestPingOutput PingUsingGet()
        {
            return PingUsingGetWithHttpInfo().Data;
        }

        public ApiResponse<RestPingOutput> PingUsingGetWithHttpInfo()
        {
            return Call<RestPingOutput>("PingUsingGet", "ping", Method.GET);
        }
    }

    public class AuthApi : ApiBase, IAuthApi
    {
        public AuthApi(Configuration configuration) : base(configuration)
        {
        }

        public RestAuthenticationInfoOutput AuthenticateUsingPOST(RestAuthentication authentication)
        {
            return AuthenticateUsingPOSTWithHttpInfo(authentication).Data;
        }

        public ApiResponse<RestAuthenticationInfoOutput> AuthenticateUsingPOSTWithHttpInfo(RestAuthentication authentication)
        {
            // The credentials go as form parameters. CallApi skips any entry whose value is null
            // instead of sending it empty.
            return Call<RestAuthenticationInfoOutput>("AuthenticateUsingPOST", "auth", Method.POST, new Dictionary<string, string>
            {
                { "username", authentication.username },
                { "password", authentication.password },
                { "domain", authentication.domain }
            });
        }

        public RestUserInfo2 GetCurrentUserUsingGET()
        {
            // The user is wrapped in a data envelope in the response, and this method unwraps it.
            return GetCurrentUserUsingGETWithHttpInfo().Data.data;
        }

        public ApiResponse<RestUserInfoOutput> GetCurrentUserUsingGETWithHttpInfo()
        {
            // This uses the same auth path as the POST sign-in; only the HTTP method selects the
            // operation.
            return Call<RestUserInfoOutput>("GetCurrentUserUsingGET", "auth", Method.GET);
        }
    }

    public class NodesApi : ApiBase, INodesApi
    {
        public NodesApi(Configuration configuration) : base(configuration)
        {
        }

        public RestNodeData GetNodeDataUsingGET(int id)
        {
            return GetNodeDataUsingGETWithHttpInfo(id).Data.data;
        }

        public ApiResponse<RestNodeDataOutput> GetNodeDataUsingGETWithHttpInfo(int id)
        {
            // The node id is put directly into the path; for example, id 42 gives nodes/42.
            return Call<RestNodeDataOutput>("GetNodeDataUsingGET", "nodes/" + id, Method.GET);
        }

        public void ReserveNodeUsingPUT(int id, int reserved_user_id)
        {
            // The response is discarded, so a failure shows up only as the exception thrown by the
            // factory.
            ReserveNodeUsingPUTWithHttpInfo(id, reserved_user_id);
        }

        public ApiResponse<object> ReserveNodeUsingPUTWithHttpInfo(int id, int reserved_user_id)
        {
            // The type argument is object because CallApi returns null data for object, so the
            // body of the PUT response is never parsed.
            return Call<object>("ReserveNodeUsingPUT", "nodes/" + id, Method.PUT,
                                new Dictionary<string, string> { { "reserved_user_id", reserved_user_id.ToString() } });
        }

        public byte[] GetDocumentContentUsingGET(int id)
        {
            return GetDocumentContentUsingGETUsingHttp(id).Data;
        }

        public ApiResponse<byte[]> GetDocumentContentUsingGETUsingHttp(int id)
        {
            // For byte[], CallApi returns the raw response bytes without any JSON parsing.
            return Call<byte[]>("GetDocumentContentUsingGET", "nodes/" + id + "/content", Method.GET);
        }

        public byte[] GetDocumentVersionContentUsingGET(int id, int version)
        {
            return GetDocumentVersionContentUsingGETUsingHttp(id, version).Data;
        }

        public ApiResponse<byte[]> GetDocumentVersionContentUsingGETUsingHttp(int id, int version)
        {
            // For example, id 42 and version 3 give nodes/42/versions/3/content.
            return Call<byte[]>("GetDocumentVersionContentUsingGET", "nodes/" + id + "/versions/" + version + "/content", Method.GET);
        }
    }
}
