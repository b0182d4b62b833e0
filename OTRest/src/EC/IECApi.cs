/*
 * Declares the interfaces behind document operations. IECApi covers start-up, credential and
 * init-failure events, user and node queries, download, check-in and check-out, and file dialogs,
 * all keyed by DocId. IECApiSDK holds the link, path and dialog subset, plus a plugin lookup by
 * item ID. IECApiNONSDK repeats the node operations with plain integer node IDs, adding a ping and
 * an init time; OTREST implements it over REST.
 */
using System;
using System.Diagnostics;
using EnterpriseConnectSDK;

namespace EC
{
	public interface IECApi
	{
		bool IsInitialized { get; set; }
		int LastSuccessAuthId { get; set; }
		event EventHandler<NeedCredentialsEventArgs> OnNeedCredentials;
		event EventHandler<PluginInitFailedEventArgs> OnPluginInitFailed;
		void Init(IntPtr parentWindow);
		void SetLog(TextWriterTraceListener tw, string v);
		void ShutDown();

		User GetCurrentUser(DocId docId);
		User GetCurrentUser(string pluginId);
		string GetNodeName(DocId docId);
		int GetReserver(DocId docId);

		void Download(DocId docId, string localFileName);
		void CheckIn(DocId docId);
		bool CheckOut(DocId docId);

		DocId DocIdFromLink(string link);
		DocId DocIdFromPath(string localFile);
		DocId[] OpenDlg(bool v, string[] filters);
		/// <summary>
		/// The ISaveContext returned here is what ExecuteSave takes, so a save runs as SaveDlg
		/// followed by ExecuteSave.
		/// </summary>
		ISaveContext SaveDlg(string oTNodeName, string[] filters, DocId oTDoc);
		ISaveContext SaveDlg(string oTNodeName, string[] filters);
		DocId ExecuteSave(ISaveContext sc, string contentFilePath);
	}


	public interface IECApiSDK
	{
		DocId DocIdFromLink(string link);
		DocId DocIdFromPath(string localFile);
		DocId[] OpenDlg(bool v, string[] filters);
		ISaveContext SaveDlg(string oTNodeName, string[] filters, DocId oTDoc);
		ISaveContext SaveDlg(string oTNodeName, string[] filters);
		DocId ExecuteSave(ISaveContext sc, string contentFilePath);
		string GetPluginIDByItemID(string itemId);
	}
	
	public interface ILogger
	{
		void LogLine(string line);
	}

	/// <summary>
	/// OTREST implements this interface with node IDs sent straight to the REST API.
	/// </summary>
	public interface IECApiNONSDK
	{
		DateTime InitTime { get; }
		User GetCurrentUser();
		string GetNodeName(int nodeId);
		int GetReserver(int nodeId);

		void CheckIn(int nodeId);
		bool CheckOut(int nodeId);
		void Download(int nodeId, string localFileName);
		void DownloadVersion(int nodeId, int versionId, string localFileName);
		bool Ping();
	}
}
