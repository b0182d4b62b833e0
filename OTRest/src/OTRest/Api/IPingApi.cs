/*
 * Ping client returning the server's list of REST APIs.
 */
using OTRest.Client;
using OTRest.Model;

namespace OTRest.Api
{
    public interface IPingApi : IApiAccessor
    {
        RestPingOutput PingUsingGet();
        ApiResponse<RestPingOutput> PingUsingGetWithHttpInfo();
    }
}
