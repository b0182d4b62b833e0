/*
 * Wraps a COM list: values go in through the append methods and come back by index, bounded by
 * getCount.
 */
using System;
using System.Runtime.InteropServices;

namespace Documentum.Interop.DFC
{
    [ComImport]
    [Guid("EFAC2D7B-175B-11D2-9927-006097C27C31")]
    [TypeIdentifier]
    public interface IDfList
    {
        [DispId(2)]
        int appendString([In, MarshalAs(UnmanagedType.BStr)] string value);
        [DispId(3)]
        int appendInt([In] int value);
        /// <summary>
        /// Returned through IDispatch, so callers get a late-bound object that they must cast or
        /// query.
        /// </summary>
        [DispId(19)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object @get([In] int index);
        [DispId(20)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getString([In] int index);
        [DispId(49)]
        int getCount();
    }
}
