using System;
using System.Runtime.Serialization;
using System.Reflection;

using ACLicInf;

namespace Galtarix.SAL.Inf {
	//********************************************************************************
	/// <summary>
	/// This provides DataContract for ACSDKDistro.Galtarix.SAL.Inf.SALicTermLicense.
	/// If any member of the ACSDKDistro.Galtarix.SAL.Inf.SALicTermLicense is changed,
	/// the same definition must be updated here. To do this, we need a namespace that
	/// can be reachable from both client side and server side. If there is a problem
	/// due to missing some members from this class, then we will have to consider
	/// some other ways for the class sharing in both sides, like new assembly.
	///
	/// Note that vertion numbers in this file should be same with those files in
	/// ACSDKDistro
	/// </summary>

	//********************************************************************************
	[Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
	[DataContract(Namespace = "http://Galtarix.SAL.Server/KnownTypes/1.0")]
	public class SALicTermLicense : ITermLicense {
		[DataMember(Name = "StartDate")]
		public DateTime StartDate {
			get;
			private set;
		}
		[DataMember(Name = "EndDate")]
		public DateTime EndDate {
			get;
		}
		[DataMember(Name = "Units")]
		public long Units {
			get;
		}
		[DataMember(Name = "CurrentUsage")]
		public long CurrentUsage {
			get;
		}
		[DataMember(Name = "RolloverUnits")]
		public long RolloverUnits {
			get;
		}
		[DataMember(Name = "RolloverId")]
		public int RolloverId {
			get;
		}
		[DataMember(Name = "WarningDays")]
		public int WarningDays {
			get;
			private set;
		}
		[DataMember]
		public IReserveFeature[] ReserveFeatures {
			get;
			private set;
		}

		//********************************************************************************
		public bool IsActive(DateTime utcNow) {
			// Unlike the end check and the volume class, this compares the start day with the full
			// timestamp, so a start date of today at midnight is already active.
			if (StartDate.Date <= utcNow) {
				// The end day's midnight is compared with the full time, so after midnight on the
				// end date the license is no longer active.
				return (EndDate.Date >= utcNow);
			} else {
				return false;
			}
		}


		//********************************************************************************
		public SALicTermLicense(DateTime startDate, DateTime endDate, int units, int usages, int rolloverId, int rolloverUnits, int warningDays, IReserveFeature[] reservesFeatures) {
			// Units and usages are taken as int but stored as long, so larger counts cannot pass
			// through this constructor.
			this.StartDate = startDate;
			this.EndDate = endDate;
			this.Units = units;
			this.CurrentUsage = usages;
			this.RolloverId = rolloverId;
			this.RolloverUnits = rolloverUnits;
			this.WarningDays = warningDays;
			this.ReserveFeatures = reservesFeatures;
		}
	}
	//********************************************************************************
}
