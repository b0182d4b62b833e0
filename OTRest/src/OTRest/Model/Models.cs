/*
 * Data classes for the JSON bodies and form values of the REST calls. The Output classes wrap
 * their payload in a data member, which the API methods unwrap.
 */
using System.Collections.Generic;

namespace OTRest.Model
{
    /// <summary>
    /// The credentials of POST auth.
    /// </summary>
    public class RestAuthentication
    {
        /// <summary>
        /// Note that domain comes first in this constructor. AuthApi copies the three fields into
        /// the username, password and domain form parameters.
        /// </summary>
        public RestAuthentication(string domain, string username, string password)
        {
            this.domain = domain;
            this.username = username;
            this.password = password;
        }

        public string domain { get; set; }
        public string username { get; set; }
        public string password { get; set; }
    }

    public class RestAuthenticationInfoOutput
    {
        public string Ticket { get; set; }
    }

    /// <summary>
    /// The answer of GET ping: one entry per REST API version the server offers.
    /// </summary>
    public class RestPingOutput
    {
        /// <summary>
        /// The list starts empty, so it is not null when the JSON has no rest_api key.
        /// </summary>
        public List<object> rest_api { get; set; } = new List<object>();
    }

    public class RestUserInfo2
    {
        public string name { get; set; }
        public int id { get; set; }
    }

    public class RestUserInfoOutput
    {
        /// <summary>
        /// AuthApi.GetCurrentUserUsingGET returns this inner object rather than the wrapper.
        /// </summary>
        public RestUserInfo2 data { get; set; }
    }

    public class RestNodeData
    {
        public string name { get; set; }
        /// <summary>
        /// NodesApi.ReserveNodeUsingPUT sends this same field name as its form parameter.
        /// </summary>
        public int reserved_user_id { get; set; }
    }

    public class RestNodeDataOutput
    {
        public RestNodeData data { get; set; }
    }
}
