using System;
using System.Runtime.Serialization;

namespace Galtarix.SAL.Inf {
	//********************************************************************************
	/// <summary>
	/// What GetConnectedStationsDebugInfo answers, as JSON.
	/// </summary>
	[Serializable]
	[System.Reflection.Obfuscation(Exclude = true)]
	[DataContract(Namespace = "http://Galtarix.SAL.Server/KnownTypes/1.0")]
	public class DebugInfo {
	}
}
