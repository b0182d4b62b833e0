/*
 * Extends the typed-object interface so an attribute can be read as a string by name, or have its
 * index looked up by name.
 */
using System;
using System.Runtime.InteropServices;

namespace Documentum.Interop.DFC
{
    [ComImport]
    [Guid("EFAC2D6D-175B-11D2-9927-006097C27C31")]
    [TypeIdentifier]
    public interface IDfPersistentObject : IDfTypedObject
    {
        [DispId(14)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getString([In, MarshalAs(UnmanagedType.BStr)] string attrName);
        [DispId(56)]
        int findAttrIndex([In, MarshalAs(UnmanagedType.BStr)] string attrName);
    }
}
