using System;
using System.Runtime.Serialization;

namespace Galtarix.Licensing.SharedData
{
    /// <summary>
    /// One tenant's activation as the database holds it, with the database-wide values read beside it.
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
            LatestSystemActivationCode = latestSystemActivationCode;
            DatabaseSystemName = databaseSystemName;
            Expiration = expiration;
            DatabaseEngineEdition = databaseEngineEdition;
            DatabaseProductVersion = databaseProductVersion;
            DatabaseSystemId = databaseSystemId;
            SystemActivationDateTime = systemActivationDateTime;
            SystemActivationNumber = systemActivationNumber;
            SystemActivationCode = systemActivationCode;
            SystemActivationId = systemActivationId;
            NamesCode = namesCode;
        }

        [DataMember] public Guid ActivationId { get; private set; }
        [DataMember] public string TenantCode { get; private set; }
        [DataMember] public string DeploymentType { get; private set; }
        [DataMember] public string SerialNumber { get; set; }
        [DataMember] public string LatestSystemActivationCode { get; private set; }
        [DataMember] public string DatabaseSystemName { get; private set; }
        [DataMember] public DateTime Expiration { get; private set; }
        [DataMember] public DbEngineEditionEnum DatabaseEngineEdition { get; private set; }
        [DataMember] public DbProductVersionEnum DatabaseProductVersion { get; private set; }
        [DataMember] public string DatabaseSystemId { get; private set; }
        [DataMember] public DateTime SystemActivationDateTime { get; private set; }
        [DataMember] public int SystemActivationNumber { get; private set; }
        [DataMember] public string SystemActivationCode { get; private set; }

        /// <summary>
        /// The system activation's sequence id, which keys its usage lines.
        /// </summary>
        [DataMember] public Guid SystemActivationId { get; private set; }
        [DataMember] public string NamesCode { get; private set; }
    }
}
