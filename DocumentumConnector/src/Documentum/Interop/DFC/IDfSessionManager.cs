using System;
using System.Runtime.InteropServices;

namespace Documentum.Interop.DFC
{
    /// <summary>
    /// Holds identities per repository name and hands out sessions built from them.
    /// </summary>
    [ComImport]
    [Guid("D31B95F5-9A12-46B8-AF97-BC28ECB109EC")]
    [TypeIdentifier]
    public interface IDfSessionManager
    {
        /// <summary>
        /// docbase is the repository name; the identity set here is the one later used by getSession
        /// for that name.
        /// </summary>
        [DispId(3)]
        void setIdentity([In, MarshalAs(UnmanagedType.BStr)] string docbase, [In, MarshalAs(UnmanagedType.Interface)] IDfLoginInfo loginInfo);
        [DispId(6)]
        void clearIdentity([In, MarshalAs(UnmanagedType.BStr)] string docbase);
        [DispId(7)]
        void clearIdentities();
        /// <summary>
        /// Every session obtained here should be passed back to release once the caller is done
        /// with it.
        /// </summary>
        [DispId(9)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfSession getSession([In, MarshalAs(UnmanagedType.BStr)] string docbase);
        [DispId(11)]
        void release([In, MarshalAs(UnmanagedType.Interface)] IDfSession session);
    }
}
