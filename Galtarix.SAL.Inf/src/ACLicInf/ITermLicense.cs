using System;

namespace ACLicInf {
	//********************************************************************************
	/// <summary>
	/// A dated grant of units, as SALicTermLicense and SALicExpirableVolume carry it to clients.
	/// </summary>
	public interface ITermLicense {
		DateTime StartDate { get; }
		DateTime EndDate { get; }
		long Units { get; }
		long CurrentUsage { get; }
		int WarningDays { get; }
		int RolloverId { get; }
		long RolloverUnits { get; }
		IReserveFeature[] ReserveFeatures { get; }
		bool IsActive(DateTime utcNow);
	}

	//********************************************************************************
	/// <summary>
	/// One reservation of a station license: its expiry and the units it holds.
	/// </summary>
	public interface IReserveFeature {
		DateTime Expires { get; }
		long FeatureCountCurrent { get; }
	}
}
