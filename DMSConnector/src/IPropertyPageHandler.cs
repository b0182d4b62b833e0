/*
 * Declares a COM interface implemented outside .NET and called through IUnknown-based vtable
 * dispatch, so the order of its four methods fixes their slots and must match the native
 * definition.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace DMSConnector
{
    #region Operator Stuffs
    [ComImportAttribute()]
    [GuidAttribute("0E5B91BB-5816-4843-9446-01B90F80837C")]
    [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPropertyPageHandler
    {
        /// <summary>
        /// Window handles cross the boundary as 32-bit ints.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        int Create([In()] int parenthWnd);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        void CheckData([In()] int hWnd);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        void UpdateData([In()] int hWnd);

        [MethodImplAttribute(MethodImplOptions.InternalCall)]
        void ShowHelp([In()] int hWnd);
    }

    #endregion
}
