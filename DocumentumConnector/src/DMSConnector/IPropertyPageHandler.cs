/*
 * Declares a COM property-page interface reached through IUnknown. It takes window handles as
 * 32-bit integers to create a page, check and update its data, and show help.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DMSConnector
{
    [ComImport]
    [TypeIdentifier]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0E5B91BB-5816-4843-9446-01B90F80837C")]
    public interface IPropertyPageHandler
    {
        /// <summary>
        /// Because the interface is IUnknown-based, declaration order fixes the vtable slots, and
        /// reordering these members breaks every call.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        int Create([In] int parenthWnd);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void CheckData([In] int hWnd);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void UpdateData([In] int hWnd);
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ShowHelp([In] int hWnd);
    }
}
