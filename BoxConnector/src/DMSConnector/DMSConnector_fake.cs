/*
 * Integer enums for COM interop, each with a fixed Guid: the reasons for closing, and callback
 * kinds such as open, save, menu item, insert, extract, attach and separator.
 */
using System.Runtime.InteropServices;

namespace DMSConnector
{
    [Guid("679727AD-4DAC-42E0-8F96-4975B61F008B")]
    public enum CloseReason: int
    {
        CLOSE_NORMAL = 0,
        CLOSE_CANNOTOPEN = 1
    }
    [Guid("4156538E-D4FC-4CB8-AFB4-7CF4D656675B")]
    public enum CallbackType : int
    {
        CALLBACK_SEPARATOR = 0, 
        CALLBACK_OPEN = 1,
        CALLBACK_SAVE = 2, 
        CALLBACK_MENUITEM = 3, 
        CALLBACK_INSERTFROM = 4,
        CALLBACK_EXTRACTTO = 5, 
        CALLBACK_ATTACHFROM = 6
    }

}
