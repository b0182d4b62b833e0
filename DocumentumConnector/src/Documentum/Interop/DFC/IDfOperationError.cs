/*
 * Exposes the error of one failed operation, read as text through getMessage and returned as a
 * BSTR.
 */
using System;
using System.Runtime.InteropServices;

namespace Documentum.Interop.DFC
{
    [ComImport]
    [Guid("BDA7DC99-4EAB-11D2-B49F-00609798BDB8")]
    [TypeIdentifier]
    public interface IDfOperationError
    {
        [DispId(4)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getMessage();
    }
}
