/*
 * Declares enumerations exposed to COM, each with a fixed GUID so COM clients see a stable type.
 * Members take implicit values from 0 in declaration order, so inserting or reordering members
 * changes the numbers COM callers send.
 */
using System;
using System.Runtime.InteropServices;

namespace DMSConnector
{
    [System.Runtime.InteropServices.ComVisible(true), Guid("679727AD-4DAC-42E0-8F96-4975B61F008B")]
    public enum CloseReason
    {               
        CLOSE_NORMAL,
        CLOSE_CANNOTOPEN,
    };

    [System.Runtime.InteropServices.ComVisible(true), Guid("9AED632E-E22C-4C60-A727-702A6B815AC0")]
    public enum OpenMode
    {
        OPEN_NONE,

        OPEN_READWRITE,
        OPEN_READONLY
    };

    [System.Runtime.InteropServices.ComVisible(true), Guid("4156538E-D4FC-4CB8-AFB4-7CF4D656675B")]
    public enum CallbackType
    {
        /// <summary>
        /// Blank lines don't affect numbering: CALLBACK_SEPARATOR is 0 and CALLBACK_ATTACHFROM is
        /// 6.
        /// </summary>
        CALLBACK_SEPARATOR,

        CALLBACK_OPEN,
        CALLBACK_SAVE,
        CALLBACK_MENUITEM,

        CALLBACK_INSERTFROM,
        CALLBACK_EXTRACTTO,
        CALLBACK_ATTACHFROM,
    };

    [System.Runtime.InteropServices.ComVisible(true), Guid("44F0ABD7-A58F-4845-A216-6F7AE88A9E98")]
    public enum SelectType
    {
        SELECT_DEFAULT,
        SELECT_SINGLE_FILE,
        SELECT_NO_CONVERT
    };

}
