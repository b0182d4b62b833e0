/*
 * Enumerates callback kinds, exposed to COM under a fixed GUID.
 */
using System;
using System.Runtime.InteropServices;

namespace DMSConnector
{
    [Guid("4156538E-D4FC-4CB8-AFB4-7CF4D656675B")]
    public enum CallbackType
    {
        CALLBACK_SEPARATOR = 0,
        CALLBACK_OPEN = 1,
        CALLBACK_SAVE = 2,
        /// <summary>
        /// Implicit values continue from 2: MENUITEM 3, INSERTFROM 4, EXTRACTTO 5, ATTACHFROM 6.
        /// </summary>
        CALLBACK_MENUITEM,
        CALLBACK_INSERTFROM,
        CALLBACK_EXTRACTTO,
        CALLBACK_ATTACHFROM,
    }
}
