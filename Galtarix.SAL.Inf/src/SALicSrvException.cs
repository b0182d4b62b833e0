using System;
using System.Runtime.Serialization;

namespace Galtarix.SAL.Inf {
	//********************************************************************************
	/// <summary>
	/// An error of the license server, sent to clients as a known type.
	/// </summary>
	[Serializable]
	[System.Reflection.Obfuscation(Exclude = true)]
	public class SALicSrvException : Exception {
		//********************************************************************************
		protected SALicSrvException(SerializationInfo info, StreamingContext context)
			: base(info, context) {
		}
	}

	//********************************************************************************
	/// <summary>
	/// The fault a WCF operation hands back by reference or as its fault contract.
	/// </summary>
	[Serializable]
	[System.Reflection.Obfuscation(Exclude = true)]
	[DataContract(Namespace = "http://Galtarix.SAL.Server/KnownTypes/1.0")]
	public class SALicSrvExceptionWcf {
	}
}
