using System;
using System.Runtime.Serialization;
using System.Reflection;

using ACLicInf;

namespace Galtarix.SAL.Inf
{
	//********************************************************************************

	/// <summary>
	/// This provides DataContract for ACSDKDistro.Galtarix.SAL.Inf.SALicExpirableVolume.
	/// If any member of the ACSDKDistro.Galtarix.SAL.Inf.SALicExpirableVolume is changed,
	/// the same definition must be updated here. To do this, we need a namespace that
	/// can be reachable from both client side and server side. If there is a problem
	/// due to missing some members from this class, then we will have to consider
	/// some other ways for the class sharing in both sides, like new assembly.
	///
	/// Note that vertion numbers in this file should be same with those files in
	/// ACSDKDistro
	/// </summary>
	[Serializable]
	[DataContract(Namespace = "http://Galtarix.SAL.Server/KnownTypes/1.0")]
	[System.Reflection.Obfuscation(Exclude = true)]
	public class SALicExpirableVolume : IExpirableVolume, ITermLicense
	{
		
		//********************************************************************************
		[DataMember(Name="VolumeMax")]
		private int m_nVolumeMax;

		/// <summary>
		/// Only the DataMember Name values go on the wire, so renaming these fields is harmless but
		/// changing a Name breaks peers still using the old contract.
		/// </summary>
		[DataMember(Name="Expires")]
		private DateTime m_dtmExpires;

		[DataMember(Name="VolumeCurrent")]
		private int m_nVolumeCurrent;

		//********************************************************************************
		public SALicExpirableVolume(int nVolumeMax, DateTime dtExpires, int nVolumeCurrent)
		{
			// Values are stored as given, with no range checks; a current volume above the maximum
			// is kept as is.
			m_nVolumeMax = nVolumeMax;
			m_dtmExpires = dtExpires;
			m_nVolumeCurrent = nVolumeCurrent;
			return;
		}

		//********************************************************************************

		#region ExpirableVolume Members

		public int VolumeMax {
			get {
				return m_nVolumeMax;
			}
		}
		public DateTime Expires {
			get {
				return m_dtmExpires;
			}
		}

		public int VolumeCurrent {
			get {
				return m_nVolumeCurrent;
			}
		}
		#endregion

		#region ITermLicense Members

		public DateTime StartDate {
			get {
				// A volume license has no start, so MinValue makes any date satisfy a start-date
				// check.
				return DateTime.MinValue;
			}
		}

		public DateTime EndDate {
			get {
				// The end date is the expiry, so term and volume views agree on when the license
				// lapses.
				return Expires;
			}
		}

		public long Units {
			get {
				return VolumeMax;
			}
		}

		public long CurrentUsage {
			get {
				return VolumeCurrent;
			}
		}

		/// <summary>
		/// Fixed warning window; unlike SALicTermLicense, it cannot be set per license.
		/// </summary>
		public int WarningDays {
			get {
				return 7;
			}
		}

		/// <summary>
		/// Minus one for both rollover values stands for "no rollover" here.
		/// </summary>
		public int RolloverId {
			get {
				return -1;
			}
		}

		public long RolloverUnits {
			get {
				return -1;
			}
		}
		/// <summary>
		/// A new empty array on each call, never null, so callers can loop without a null check.
		/// </summary>
		public IReserveFeature[] ReserveFeatures {
			get {
				return new IReserveFeature[0];
			}
		}

		/// <summary>
		/// Only dates are compared, so the license stays active through the whole expiry day
		/// whatever the time of day.
		/// </summary>
		public bool IsActive(DateTime utcNow) {
			return (EndDate.Date >= utcNow.Date);
		}
		#endregion
	}
	//********************************************************************************
}
