using System;
using System.Runtime.Serialization;

using ACLicInf;

namespace Galtarix.SAL.Inf {
	//********************************************************************************
	/// <summary>
	/// One reservation slot sent to clients; an unused slot has DateUtility's uninitialized date
	/// and a count of 0.
	/// </summary>
	[Serializable]
	[System.Reflection.Obfuscation(Exclude = true)]
	[DataContract(Namespace = "http://Galtarix.SAL.Server/KnownTypes/1.0")]
	public class SALicReserveFeature : IReserveFeature {
		[DataMember(Name = "Expires")]
		public DateTime Expires {
			get;
			private set;
		}

		/// <summary>
		/// Taken as int and read as long, like the counts of the other contract types.
		/// </summary>
		[DataMember(Name = "FeatureCountCurrent")]
		public long FeatureCountCurrent {
			get;
			private set;
		}

		//********************************************************************************
		public SALicReserveFeature(DateTime expires, int featureCountCurrent) {
			this.Expires = expires;
			this.FeatureCountCurrent = featureCountCurrent;
		}
	}
}
