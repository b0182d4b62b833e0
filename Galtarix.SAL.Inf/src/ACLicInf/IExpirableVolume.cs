using System;

namespace ACLicInf {
	//********************************************************************************
	/// <summary>
	/// A volume that lapses on Expires, in the int counts of the first contract.
	/// </summary>
	public interface IExpirableVolume {
		int VolumeMax { get; }
		DateTime Expires { get; }
		int VolumeCurrent { get; }
	}

	//********************************************************************************
	/// <summary>
	/// The same volume in long counts; not derived from IExpirableVolume, whose members share the
	/// names.
	/// </summary>
	public interface IExpirableVolume2 {
		long VolumeMax { get; }
		DateTime Expires { get; }
		long VolumeCurrent { get; }
	}
}
