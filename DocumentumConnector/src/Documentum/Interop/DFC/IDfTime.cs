/*
 * Wraps a repository time value: isNullDate reports an unset time, and asString formats the time
 * with a pattern the caller supplies.
 */
using System;
using System.Runtime.InteropServices;

namespace Documentum.Interop.DFC
{
    [ComImport]
    [Guid("EFAC2D7E-175B-11D2-9927-006097C27C31")]
    [TypeIdentifier]
    public interface IDfTime
    {
        [DispId(8)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string asString([In, MarshalAs(UnmanagedType.BStr)] string pattern);
        [DispId(11)]
        bool isNullDate();
    }
}
