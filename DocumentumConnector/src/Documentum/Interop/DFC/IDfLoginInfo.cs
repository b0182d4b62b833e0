/*
 * Holds login credentials: the setters fill in user, password and domain, and getUser reads the
 * user back.
 */
using System;
using System.Runtime.InteropServices;

namespace Documentum.Interop.DFC
{
    /// <summary>
    /// TypeIdentifier and the Guid make this interface type-equivalent to other embedded interfaces
    /// that carry the same GUID.
    /// </summary>
    [ComImport]
    [Guid("EFAC2D7C-175B-11D2-9927-006097C27C31")]
    [TypeIdentifier]
    public interface IDfLoginInfo
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getUser();
        [DispId(4)]
        void setUser([In, MarshalAs(UnmanagedType.BStr)] string u);
        [DispId(5)]
        void setPassword([In, MarshalAs(UnmanagedType.BStr)] string p);
        [DispId(6)]
        void setDomain([In, MarshalAs(UnmanagedType.BStr)] string d);
    }
}
