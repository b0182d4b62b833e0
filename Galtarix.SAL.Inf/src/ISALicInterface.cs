/*
 * Declares the WCF service contracts of the license server. A caller gets a server key and a boot
 * Guid from GetLicSrvKeyWithException, whose ref parameters are filled in, and passes that pair as
 * plain inputs to ExecuteWithException and GetLicenseInfo. Those three report failure through a
 * ref SALicSrvExceptionWcf parameter. Execute2 instead takes the host, name, key and Guid in one
 * call and declares a SOAP fault. The ServiceKnownType list lets the named types travel inside the
 * object and object[] parameters. ISALicMetaInterface exposes the server version and debug info as
 * JSON over HTTP GET.
 */
using System;
using System.ServiceModel;
using System.Collections.Generic;

using System.Reflection;

namespace Galtarix.SAL.Inf
{
	//********************************************************************************
	[System.Reflection.Obfuscation(Exclude = true)]
	public enum SALicClientErrResponseEnum
	{
		/// <summary>
		/// No member has an explicit value, so they are numbered 0 to 4 in declaration order.
		/// Inserting or reordering members changes the number every stored or transmitted value
		/// maps to.
		/// </summary>
		Retry,
		Reconnect,
		RetryNextServer,
		ThrowIfNoAvailableServers,
		Throw
	}

	//********************************************************************************
	[ServiceContract(Namespace = "http://Server.SAL.Galtarix.com")]
	[ServiceKnownType(typeof(string[]))]
	[ServiceKnownType(typeof(int[]))]
	[ServiceKnownType(typeof(byte[]))]
	[ServiceKnownType(typeof(byte[][]))]
	[ServiceKnownType(typeof(Dictionary<int, string>))]
	[ServiceKnownType(typeof(ServerData))]
	[ServiceKnownType(typeof(SALicSrvException))]
	[ServiceKnownType(typeof(Exception))]
	[System.Reflection.Obfuscation(Exclude = true)]
	public interface ISALicInterface
	{

		//********************************************************************************
		[OperationContract]
		Guid Ping();

		//********************************************************************************
		[OperationContract]
		void GetLicSrvKeyWithException(
			 string strHost,
			 string strName,
			 ref long lLicServerKey,
			 ref Guid oBootGuid,
			 ref SALicSrvExceptionWcf ex);


		//********************************************************************************
		[OperationContract]
		void ExecuteWithException(
			long lLicServerKey,
			Guid oBootGuid,
			int eOperation,
			object[] oArgArray,
			ref object oReturn,
			ref object[] oRefArgArray,
			ref SALicSrvExceptionWcf ex);

		//********************************************************************************
		[OperationContract]
		void GetLicenseInfo(
			long lLicServerKey,
			Guid oBootGuid,
			int eOperation,
			object[] oArgArray,
			ref object oReturn,
			ref object[] oRefArgArray,
			ref SALicenseInfo licInfo,
			ref SALicSrvExceptionWcf ex);

		//********************************************************************************
		[OperationContract]
		[FaultContract(typeof(SALicSrvExceptionWcf))]
		object Execute2(
				string strHost,
				string strName,
				ref long lLicServerKey,
				ref Guid oBootGuid,
				DateTime clientDate,
				ACLicInf.LicOperationEnum eOperation,
				bool bDisposeConnection,
				object[] oArgArray,
				ref object[] oRefArgArray);
	}

	//********************************************************************************
	[ServiceContract(Namespace = "http://Server.SAL.Galtarix.com")]
	[System.Reflection.Obfuscation(Exclude = true)]
	public interface ISALicMetaInterface
	{
		//********************************************************************************
		[OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
		string GetServerVersion();

		//********************************************************************************
		[OperationContract]
        [System.ServiceModel.Web.WebGet(ResponseFormat = System.ServiceModel.Web.WebMessageFormat.Json)]
		DebugInfo GetConnectedStationsDebugInfo();
	}

	//********************************************************************************

}
