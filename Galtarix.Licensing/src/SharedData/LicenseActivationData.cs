using System;
using System.Runtime.Serialization;

namespace Galtarix.Licensing.SharedData
{
    /// <summary>
    /// One tenant's activation as the database holds it; of the values read with it, the runtime keeps what it uses.
    /// </summary>
    [DataContract]
    internal class LicenseActivationData
    {
        /// <summary>
        /// SQL Server engine edition, as SERVERPROPERTY('EngineEdition') numbers it.
        /// </summary>
        public enum DbEngineEditionEnum
        {
            Unknown = 0,
            Personal = 1,
            Standard = 2,
            Enterprise = 3,
            Express = 4,
            SqlDatabase = 5
        }

        public enum DbProductVersionEnum
        {
            Unknown,
            SqlServer2008,
            SqlServer2012
        }

        public LicenseActivationData(Guid activationId, string tenantCode, string deploymentType, string latestSystemActivationCode, string databaseSystemName,
                                     DateTime expiration, DbEngineEditionEnum databaseEngineEdition, DbProductVersionEnum databaseProductVersion, string databaseSystemId,
                                     DateTime systemActivationDateTime, int systemActivationNumber, string systemActivationCode, Guid systemActivationId, string namesCode)
        {
            ActivationId = activationId;
            TenantCode = tenantCode;
            DeploymentType = deploymentType;
            SystemActivationCode = systemActivationCode;
            SystemActivationId = systemActivationId;
        }

        [DataMember] public Guid ActivationId { get; private set; }
        [DataMember] public string TenantCode { get; private set; }
        [DataMember] public string DeploymentType { get; private set; }
        [DataMember] public string SerialNumber { get; set; }
        [DataMember] public string SystemActivationCode { get; private set; }

        /// <summary>
        /// The system activation's sequence id, which keys its usage lines.
        /// </summary>
        [DataMember] public Guid SystemActivationId { get; private set; }
    }
}
