/*
 * Holds named properties: putList stores an IDfList under a property name, and getProperties hands
 * the properties back as an IDfList.
 */
using System;
using System.Runtime.InteropServices;

namespace Documentum.Interop.DFC
{
    [ComImport]
    [Guid("9AAAD030-36EA-11D2-9951-006097C27C31")]
    [TypeIdentifier]
    public interface IDfProperties
    {
        [DispId(18)]
        void putList([In, MarshalAs(UnmanagedType.BStr)] string propertyName, [In, MarshalAs(UnmanagedType.Interface)] IDfList propertyValue);
        [DispId(23)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfList getProperties();
    }
}
