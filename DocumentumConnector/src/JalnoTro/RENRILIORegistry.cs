/*
 * Reads and writes four connection strings as named values under the key that RegistryHome
 * returns, and that key location is chosen by the ProgId of DocumentumAPIFull. Each getter falls
 * back to an empty string when its value is missing. Each setter stores an empty string when it is
 * given null.
 */
using System.Linq;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using DocumentumAPI;
using DmsNetCommon;
using DmsNetCommon.Security;
using System.Runtime.InteropServices;

namespace JalnoTro
{ 
    internal class RENRILIORegistry : RegistrySettings
    {
        public string UserName
        {
            get
            {
                return (string)RegistryHome().GetValue("UserName", "");
            }
            set
            {
                RegistryHome().SetValue("UserName", value ?? "");
            }
        }

        public string Password
        {
            get
            {
                return (string)RegistryHome().GetValue("Password", "");
            }
            set
            {
                RegistryHome().SetValue("Password", value ?? "");
            }
        }

        public string Repository
        {
            get
            {
                return (string)RegistryHome().GetValue("Repository", "");
            }
            set
            {
                RegistryHome().SetValue("Repository", value ?? "");
            }
        }

        public string Domain
        {
            get
            {
                return (string)RegistryHome().GetValue("Domain", "");
            }
            set
            {
                RegistryHome().SetValue("Domain", value ?? "");
            }
        }

        /// <summary>
        /// Passes the value of the first ProgIdAttribute found on DocumentumAPIFull, inherited ones
        /// included, to RegistrySettings. If that type carries no such attribute, First throws
        /// InvalidOperationException.
        /// </summary>
        public RENRILIORegistry()
            : base(((ProgIdAttribute)typeof(DocumentumAPIFull).GetCustomAttributes(typeof(ProgIdAttribute), true).First()).Value)
        {
        }
    }
}
