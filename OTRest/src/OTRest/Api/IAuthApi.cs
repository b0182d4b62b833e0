/*
 * Authentication client: trade credentials for a ticket by POST and fetch the current user by GET,
 * each also returning the full ApiResponse.
 */
using OTRest.Client;
using OTRest.Model;

namespace OTRest.Api
{
    public interface IAuthApi : IApiAccessor
    {
        RestAuthenticationInfoOutput AuthenticateUsingPOST(RestAuthentication authentication);
        ApiResponse<RestAuthenticationInfoOutput> AuthenticateUsingPOSTWithHttpInfo(RestAuthentication authentication);
        RestUserInfo2 GetCurrentUserUsingGET();
        ApiResponse<RestUserInfoOutput> GetCurrentUserUsingGETWithHttpInfo();
    }
}
