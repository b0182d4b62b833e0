/*
 * Runs DQL: setDQL supplies the statement text, and execute runs it on the given session and
 * returns the result as an IDfCollection.
 */
using System;
using System.Runtime.InteropServices;

namespace Documentum.Interop.DFC
{
    [ComImport]
    [Guid("EFAC2D6E-175B-11D2-9927-006097C27C31")]
    [TypeIdentifier]
    public interface IDfQuery
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfCollection execute([In, MarshalAs(UnmanagedType.Interface)] IDfSession session, [In] int queryType);
        [DispId(2)]
        void setDQL([In, MarshalAs(UnmanagedType.BStr)] string dqlStatement);
    }
}
