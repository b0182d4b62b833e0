/*
 * Wraps a REST document server through the generated API clients, sharing one Configuration built
 * from the base path. Init posts the stored username and password and adds the returned ticket to
 * that Configuration's default headers, so every API object created from Config afterwards sends
 * it. Each method builds a fresh API object per call, and client exceptions are not caught here.
 * Ping needs no ticket, while the user and node calls should follow Init.
 */
using System;
using OTRest.Api;

namespace EC
{
    public class OTREST : IECApiNONSDK
    {
        private string _user;
        private string _pw;
        private string _basePath;
        public OTRest.Client.Configuration Config { get; private set; }
        public DateTime InitTime { get; private set; }
        public OTREST(string basePath, string username, string pw)
        {
            _basePath = basePath;
            _user = username;
            _pw = pw;
            Config = new OTRest.Client.Configuration() { BasePath = _basePath };
        }

        public bool Ping()
        {
            IPingApi api = new PingApi(Config);
            // True only when the ping reply lists at least one REST API entry; a failed request
            // throws instead of returning false.
            return api.PingUsingGet().rest_api.Count > 0;

        }

        public void Init()
        {
            IAuthApi api = new AuthApi(Config);

            var authdat = new OTRest.Model.RestAuthentication(null, _user, _pw);

            var authinfo = api.AuthenticateUsingPOSTWithHttpInfo(authdat);
            this.Config.AddDefaultHeader("otcsticket", authinfo.Data.Ticket);
            // Set only after the ticket header is added, so a failed authentication leaves the
            // previous value.
            InitTime = DateTime.Now;
        }

        public User GetCurrentUser()
        {
            IAuthApi api = new AuthApi(Config);
            var cu = api.GetCurrentUserUsingGET();
            return new User() { Name = cu.name, ID = cu.id };
        }

        public void CheckIn(int nodeId)
        {
            INodesApi nodeApi = new NodesApi(Config);
            // Any reservation is cleared by reserving for user 0, whoever holds it; an unreserved
            // node (id 0) gets no PUT.
            if (nodeApi.GetNodeDataUsingGET(nodeId).reserved_user_id>0)
            {
                nodeApi.ReserveNodeUsingPUT(nodeId, 0);
            }
        }

        public bool CheckOut(int nodeId)
        {
            IAuthApi api = new AuthApi(Config);
            var cu = api.GetCurrentUserUsingGET();
            INodesApi nodeApi = new NodesApi(Config);
            // The PUT is skipped when the current user already holds the node.
            if (nodeApi.GetNodeDataUsingGET(nodeId).reserved_user_id != cu.id)
            {
                nodeApi.ReserveNodeUsingPUT(nodeId, cu.id);
            }
            // Re-reads the node to confirm. For example, if user 7 holds it and the PUT for user
            // 12 does not take effect, this returns false.
            return nodeApi.GetNodeDataUsingGET(nodeId).reserved_user_id == cu.id;
        }

        public void Download(int nodeId, string localFileName)
        {
            INodesApi nodeApi = new NodesApi(Config);
            var content = nodeApi.GetDocumentContentUsingGET(nodeId);
            // FileMode.Create overwrites an existing file, and the whole content has already been
            // read into memory.
            using (System.IO.FileStream s = new System.IO.FileStream(localFileName, System.IO.FileMode.Create))
            {
                s.Write(content, 0, content.Length);
            }

        }

        public void DownloadVersion(int nodeId, int version, string localFileName)
        {
            INodesApi nodeApi = new NodesApi(Config);
            var content = nodeApi.GetDocumentVersionContentUsingGET(nodeId, version);
            using (System.IO.FileStream s = new System.IO.FileStream(localFileName, System.IO.FileMode.Create))
            {
                s.Write(content, 0, content.Length);
            }
        }

        public string GetNodeName(int nodeId)
        {
            INodesApi nodeApi = new NodesApi(Config);
            return nodeApi.GetNodeDataUsingGET(nodeId).name;
        }

        public int GetReserver(int nodeId)
        {
            INodesApi nodeApi = new NodesApi(Config);
            return nodeApi.GetNodeDataUsingGET(nodeId).reserved_user_id;
        }
    }
}
