/*
 * Three serializable license snapshots form a chain, each adding fields to the one it derives
 * from. Each constructor passes the shared arguments up to its base class and then stores its own.
 * Every property has a private setter, so values are fixed by the constructor or filled in by the
 * data contract serializer through the DataMember attributes. The KnownType attributes let the
 * serializer accept the derived classes, and the concrete types of the interface-typed arrays,
 * wherever the base type or interface is declared.
 */
using System;
using System.Runtime.Serialization;

using ACLicInf;

namespace Galtarix.SAL.Inf {
	//********************************************************************************
	/// <summary>
	/// A license's limits and usage as GetLicenseInfo sends them. Feature counts are int in this
	/// contract; volumes are long.
	/// </summary>
	[Serializable]
	[System.Reflection.Obfuscation(Exclude = true)]
	[DataContract(Namespace = "http://Galtarix.SAL.Server/KnownTypes/1.0")]
	[KnownType(typeof(SALicenseInfoExt))]
	[KnownType(typeof(SALicenseInfoExtV2))]
	public class SALicenseInfo : ILicenseInfo {
		/// <summary>
		/// Each DataMember gives an explicit wire name, so renaming a property does not change the
		/// serialized contract as long as the Name string stays the same.
		/// </summary>
		[DataMember(Name = "ID")]
		public int ID { get; private set; }
		[DataMember(Name = "Name")]
		public string Name { get; private set; }
		/// <summary>
		/// This contract uses int for the feature counts, while ILicenseInfo2 declares them as
		/// long.
		/// </summary>
		[DataMember(Name = "FeatureCountMax")]
		public int FeatureCountMax { get; private set; }
		[DataMember(Name = "PeriodicVolumeTime")]
		public long PeriodicVolumeTime { get; private set; }
		[DataMember(Name = "PeriodicVolumeMax")]
		public long PeriodicVolumeMax { get; private set; }
		[DataMember(Name = "AbsoluteVolumeMax")]
		public long AbsoluteVolumeMax { get; private set; }
		[DataMember(Name = "Expires")]
		public DateTime Expires { get; private set; }
		[DataMember(Name = "FeatureCountCurrent")]
		public int FeatureCountCurrent { get; private set; }
		[DataMember(Name = "PeriodicVolumeCurrent")]
		public long PeriodicVolumeCurrent { get; private set; }
		[DataMember(Name = "PeriodStart")]
		public DateTime PeriodStart { get; private set; }
		[DataMember(Name = "AbsoluteVolumeCurrent")]
		public long AbsoluteVolumeCurrent { get; private set; }
		/// <summary>
		/// The system flag is a private serialized field sent under the name IsSystem. It is read
		/// only through IsSystemLicense, because the interface declares a method for it rather than
		/// a property.
		/// </summary>
		[DataMember(Name = "IsSystem")]
		private bool m_bIsSystem;

		//********************************************************************************
		public SALicenseInfo(int id, string name, int featureCountMax, long periodicVolumeTime, long periodicVolumeMax, long absoluteVolumeMax,
			DateTime expires, int featureCountCurrent, long periodicVolumeCurrent, DateTime periodStart, long absoluteVolumeCurrent, bool isSystem) {
			// Every argument is stored as given with no range or null checks, so a null name or a
			// negative count reaches the client unchanged.
			this.ID = id;
			this.Name = name;
			this.FeatureCountMax = featureCountMax;
			this.PeriodicVolumeTime = periodicVolumeTime;
			this.PeriodicVolumeMax = periodicVolumeMax;
			this.AbsoluteVolumeMax = absoluteVolumeMax;
			this.Expires = expires;
			this.FeatureCountCurrent = featureCountCurrent;
			this.PeriodicVolumeCurrent = periodicVolumeCurrent;
			this.PeriodStart = periodStart;
			this.AbsoluteVolumeCurrent = absoluteVolumeCurrent;
			this.m_bIsSystem = isSystem;
		}

		public bool IsSystemLicense() {
			return m_bIsSystem;
		}
	}

	//********************************************************************************
	/// <summary>
	/// Adds the absolute volume that does not expire and the expirable volumes.
	/// </summary>
	[Serializable]
	[System.Reflection.Obfuscation(Exclude = true)]
	[DataContract(Namespace = "http://Galtarix.SAL.Server/KnownTypes/1.0")]
	[KnownType(typeof(SALicExpirableVolume))]
	public class SALicenseInfoExt : SALicenseInfo, ILicenseInfoExt {
		[DataMember(Name = "NonExpirableAbsoluteVolumeMax")]
		public long NonExpirableAbsoluteVolumeMax { get; private set; }
		[DataMember(Name = "NonExpirableAbsoluteVolumeCurrent")]
		public long NonExpirableAbsoluteVolumeCurrent { get; private set; }
		/// <summary>
		/// This array is typed by an interface, so the serializer can only handle elements of types
		/// listed as known, such as SALicExpirableVolume above. The array reference is stored as
		/// passed and may be null.
		/// </summary>
		[DataMember(Name = "ExpirableVolumes")]
		public IExpirableVolume[] ExpirableVolumes { get; private set; }

		//********************************************************************************
		public SALicenseInfoExt(int id, string name, int featureCountMax, long periodicVolumeTime, long periodicVolumeMax, long absoluteVolumeMax,
			DateTime expires, int featureCountCurrent, long periodicVolumeCurrent, DateTime periodStart, long absoluteVolumeCurrent, bool isSystem,
			long nonExpirableAbsoluteVolumeMax, long nonExpirableAbsoluteVolumeCurrent, IExpirableVolume[] expirableVolumes)
			: base(id, name, featureCountMax, periodicVolumeTime, periodicVolumeMax, absoluteVolumeMax, expires, featureCountCurrent,
				periodicVolumeCurrent, periodStart, absoluteVolumeCurrent, isSystem) {
			// The members of ILicenseInfoExt are implemented here. The members of ILicenseInfo
			// that it inherits are satisfied by the base class.
			this.NonExpirableAbsoluteVolumeMax = nonExpirableAbsoluteVolumeMax;
			this.NonExpirableAbsoluteVolumeCurrent = nonExpirableAbsoluteVolumeCurrent;
			this.ExpirableVolumes = expirableVolumes;
		}
	}

	//********************************************************************************
	/// <summary>
	/// Adds the reservation slots and the reserve license, for callers below version 3.
	/// </summary>
	[Serializable]
	[System.Reflection.Obfuscation(Exclude = true)]
	[DataContract(Namespace = "http://Galtarix.SAL.Server/KnownTypes/1.0")]
	[KnownType(typeof(SALicReserveFeature))]
	public class SALicenseInfoExtV2 : SALicenseInfoExt, ILicenseInfoExtV2 {
		/// <summary>
		/// The elements are typed as IReserveFeature, so the KnownType of SALicReserveFeature on
		/// this class is what lets them serialize.
		/// </summary>
		[DataMember(Name = "ReserveFeatures")]
		public IReserveFeature[] ReserveFeatures { get; private set; }
		[DataMember(Name = "ReserveId")]
		public int ReserveId { get; private set; }

		//********************************************************************************
		public SALicenseInfoExtV2(int id, string name, int featureCountMax, long periodicVolumeTime, long periodicVolumeMax, long absoluteVolumeMax,
			DateTime expires, int featureCountCurrent, long periodicVolumeCurrent, DateTime periodStart, long absoluteVolumeCurrent, bool isSystem,
			long nonExpirableAbsoluteVolumeMax, long nonExpirableAbsoluteVolumeCurrent, IExpirableVolume[] expirableVolumes,
			IReserveFeature[] reserveFeatures, int reserveId)
			: base(id, name, featureCountMax, periodicVolumeTime, periodicVolumeMax, absoluteVolumeMax, expires, featureCountCurrent,
				periodicVolumeCurrent, periodStart, absoluteVolumeCurrent, isSystem, nonExpirableAbsoluteVolumeMax, nonExpirableAbsoluteVolumeCurrent,
				expirableVolumes) {
			// SALicenseInfoExtV2 satisfies ILicenseInfoExtV2 partly through the non-expirable
			// volume properties inherited from SALicenseInfoExt. This constructor sets only the
			// two reserve members.
			this.ReserveFeatures = reserveFeatures;
			this.ReserveId = reserveId;
		}
	}
}
