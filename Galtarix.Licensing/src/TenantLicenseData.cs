/*
 * Declares tenant license containers: activation data paired with usage details, and a move
 * payload of data bytes with a checksum. Only the DataMember properties of the DataContract types
 * take part in data-contract serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Galtarix.Licensing.SharedData;

namespace Galtarix.Licensing {
    internal class TenantLicenseHistoryData : TenantLicenseData {
        /// <summary>
        /// Each pair holds an int and a long. This list has no DataMember attribute.
        /// </summary>
        private List<KeyValuePair<int, long>> _usageHistory;

        public List<KeyValuePair<int, long>> UsageHistory {
            get {
                return this._usageHistory;
            }
            set {
                this._usageHistory = value;
            }
        }
    }
}

namespace Galtarix.Licensing.SharedData {
    [DataContract]
    internal class TenantLicenseData
	{
		[DataMember]
		public LicenseActivationData ActivationData { get; set; }

		[DataMember]
		public LicenseUsageDetailCollection UsageData { get; set; }
	}

    [DataContract]
    internal class TenantLicenseMoveData
	{
		/// <summary>
		/// Nothing in this type checks that CheckSum matches Data.
		/// </summary>
		[DataMember]
		public byte[] CheckSum { get; set; }

		[DataMember]
		public byte[] Data { get; set; }
	}
}
