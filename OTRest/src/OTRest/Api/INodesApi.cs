/*
 * Node client for reading node data, setting the reserving user and fetching current or versioned
 * content as raw bytes.
 */
using OTRest.Client;
using OTRest.Model;

namespace OTRest.Api
{
    public interface INodesApi : IApiAccessor
    {
        RestNodeData GetNodeDataUsingGET(int id);
        ApiResponse<RestNodeDataOutput> GetNodeDataUsingGETWithHttpInfo(int id);
        /// <summary>
        /// OTREST passes 0 here to release a reservation.
        /// </summary>
        void ReserveNodeUsingPUT(int id, int reserved_user_id);
        ApiResponse<object> ReserveNodeUsingPUTWithHttpInfo(int id, int reserved_user_id);
        byte[] GetDocumentContentUsingGET(int id);
        ApiResponse<byte[]> GetDocumentContentUsingGETUsingHttp(int id);
        byte[] GetDocumentVersionContentUsingGET(int id, int version);
        ApiResponse<byte[]> GetDocumentVersionContentUsingGETUsingHttp(int id, int version);
    }
}
