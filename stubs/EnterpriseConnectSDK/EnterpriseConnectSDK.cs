// Stand-in for the Enterprise Connect desktop SDK: only the types that EC.IECApi's signatures name.
// The SDK is a Windows desktop component that is not to be had here; nothing in this repository
// implements IECApi, so these types carry no members.
using System;

namespace EnterpriseConnectSDK
{
    /// <summary>
    /// The SDK's id of a document.
    /// </summary>
    public class DocId
    {
    }

    /// <summary>
    /// What the SDK's save dialog chose, handed on to ExecuteSave.
    /// </summary>
    public interface ISaveContext
    {
    }

    public class NeedCredentialsEventArgs : EventArgs
    {
    }

    public class PluginInitFailedEventArgs : EventArgs
    {
    }
}
