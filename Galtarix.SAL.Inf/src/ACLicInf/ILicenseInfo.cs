using System;

namespace ACLicInf {
	//********************************************************************************
	/// <summary>
	/// A license's limits and usage as the first contract sends them; feature counts are int.
	/// </summary>
	public interface ILicenseInfo {
		int ID { get; }
		string Name { get; }
		int FeatureCountMax { get; }
		long PeriodicVolumeTime { get; }
		long PeriodicVolumeMax { get; }
		long AbsoluteVolumeMax { get; }
		DateTime Expires { get; }
		int FeatureCountCurrent { get; }
		long PeriodicVolumeCurrent { get; }
		DateTime PeriodStart { get; }
		long AbsoluteVolumeCurrent { get; }
		bool IsSystemLicense();
	}

	/// <summary>
	/// Adds the absolute volume that does not expire.
	/// </summary>
	public interface ILicenseInfoExt : ILicenseInfo {
		long NonExpirableAbsoluteVolumeMax { get; }
		long NonExpirableAbsoluteVolumeCurrent { get; }
	}

	/// <summary>
	/// Adds the reservations and the reserve license.
	/// </summary>
	public interface ILicenseInfoExtV2 : ILicenseInfoExt {
		IReserveFeature[] ReserveFeatures { get; }
		int ReserveId { get; }
	}

	/// <summary>
	/// Adds the dated terms.
	/// </summary>
	public interface ILicenseInfoExtV3 : ILicenseInfoExtV2 {
		ITermLicense[] TermLicenses { get; }
		bool TermOnly { get; }
	}

	//********************************************************************************
	/// <summary>
	/// The server's own view of a license, in long counts; a separate line from ILicenseInfo.
	/// </summary>
	public interface ILicenseInfo2 {
		int ID { get; }
		string Name { get; }
		long FeatureCountMax { get; }
		long PeriodicVolumeTime { get; }
		long PeriodicVolumeMax { get; }
		DateTime Expires { get; }
		long FeatureCountCurrent { get; }
		long PeriodicVolumeCurrent { get; }
		DateTime PeriodStart { get; }
		long NonExpirableAbsoluteVolumeMax { get; }
		long NonExpirableAbsoluteVolumeCurrent { get; }
		IReserveFeature[] ReserveFeatures { get; }
		int ReserveId { get; }
		bool IsVolumeLicense();
		bool IsFeatureLicense();
		bool IsSystemLicense();
	}

	/// <summary>
	/// Adds the dated terms and the warning period.
	/// </summary>
	public interface ILicenseInfo3 : ILicenseInfo2 {
		ITermLicense[] TermLicenses { get; }
		bool TermOnly { get; }
		int ExpireWarningDays { get; }
	}
}
