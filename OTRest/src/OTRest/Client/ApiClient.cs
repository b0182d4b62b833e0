/*
 * Runs one HTTP request for an API class. It builds a RestSharp client from the configuration,
 * adds the default headers and non-null form values, and executes the request. The response goes
 * to the caller's exception factory, which may throw, and only then is the body converted to the
 * requested type.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using RestSharp;

namespace OTRest.Client
{
    /// <summary>
    /// Sends one request of an API class with the configuration's headers, hands the response to
    /// the API's exception factory, and reads the answer: bytes for byte[], JSON otherwise.
    /// </summary>
    public class ApiClient
    {
        private readonly Configuration configuration;

        public ApiClient(Configuration configuration)
        {
            this.configuration = configuration;
        }

        public ApiResponse<T> CallApi<T>(IApiAccessor api, string methodName, string path, Method method,
                                         IDictionary<string, string> formParameters = null)
        {
            // A client is created for each call. Timeout is in milliseconds, so the
            // configuration's default of 100000 means 100 seconds.
            var client = new RestClient(configuration.BasePath) { Timeout = configuration.Timeout, UserAgent = configuration.UserAgent };
            var request = new RestRequest(path, method);
            foreach (var header in configuration.DefaultHeader)
                request.AddHeader(header.Key, header.Value);
            // With GetOrPost, RestSharp puts parameters in the query string for GET and in the
            // form body for POST and PUT.
            foreach (var parameter in formParameters ?? new Dictionary<string, string>())
                if (parameter.Value != null)
                    request.AddParameter(parameter.Key, parameter.Value, ParameterType.GetOrPost);

            IRestResponse response = client.Execute(request);
            // The response is checked before any data is read, so a failing response is never
            // deserialized. A null factory skips the check entirely.
            Exception exception = api.ExceptionFactory?.Invoke(methodName, response);
            if (exception != null)
                throw exception;

            // byte[] receives the raw bytes, object receives null because the body is ignored, and
            // every other type is parsed from the body as JSON.
            object data = typeof(T) == typeof(byte[]) ? response.RawBytes
                        : typeof(T) == typeof(object) ? null
                        : JsonConvert.DeserializeObject<T>(response.Content);
            // The status enum is cast to its numeric value; for example, OK becomes 200.
            return new ApiResponse<T>((int)response.StatusCode, (T)data);
        }
    }

    public class ApiResponse<T>
    {
        public ApiResponse(int statusCode, T data)
        {
            StatusCode = statusCode;
            Data = data;
        }

        public int StatusCode { get; }
        public T Data { get; }
    }

    public class ApiException : Exception
    {
        /// <summary>
        /// ErrorContent holds either the response body or the transport error message, whichever
        /// the factory chose.
        /// </summary>
        public ApiException(int errorCode, string message, object errorContent)
            : base(message)
        {
            ErrorCode = errorCode;
            ErrorContent = errorContent;
        }

        public int ErrorCode { get; }
        public object ErrorContent { get; }
    }
}
