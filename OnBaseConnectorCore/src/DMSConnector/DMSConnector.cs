/*
 * Declares COM interop types: an imported IUnknown property-page handler interface and three enums
 * tagged with GUIDs.
 */
using System;
using System.Runtime.InteropServices;

namespace DMSConnector
{
    /// <summary>
    /// Methods map to vtable slots in declaration order, so reordering them breaks calls.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0E5B91BB-5816-4843-9446-01B90F80837C")]
    [ComImport]
    public interface IPropertyPageHandler
    {
        int Create([In] int parenthWnd);

        void CheckData([In] int hWnd);

        void UpdateData([In] int hWnd);

        void ShowHelp([In] int hWnd);
    }

    [Guid("44F0ABD7-A58F-4845-A216-6F7AE88A9E98")]
    public enum SelectType
    {
        /// <summary>
        /// Values are implicit, 0 through 2, so inserting a member renumbers later ones.
        /// </summary>
        SELECT_DEFAULT,
        SELECT_SINGLE_FILE,
        SELECT_NO_CONVERT
    }

    [Guid("9AED632E-E22C-4C60-A727-702A6B815AC0")]
    public enum OpenMode
    {
        OPEN_NONE,
        OPEN_READWRITE,
        OPEN_READONLY
    }

    [Guid("4156538E-D4FC-4CB8-AFB4-7CF4D656675B")]
    public enum CallbackType
    {
        /// <summary>
        /// Implicit values run from 0 here to 6 for CALLBACK_ATTACHFROM.
        /// </summary>
        CALLBACK_SEPARATOR,
        CALLBACK_OPEN,
        CALLBACK_SAVE,
        CALLBACK_MENUITEM,
        CALLBACK_INSERTFROM,
        CALLBACK_EXTRACTTO,
        CALLBACK_ATTACHFROM
    }
}
