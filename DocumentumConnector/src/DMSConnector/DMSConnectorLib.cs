/*
 * Declares four COM-visible enumerations for callback kinds, close reasons, open modes and
 * selection types. Each one carries a TypeIdentifier (a scope paired with its qualified name) plus
 * its own GUID, so the runtime treats it as the same type as any identically identified enum
 * elsewhere. Only the integer values cross the COM boundary.
 */
using System.Runtime.InteropServices;

namespace DMSConnector {
    [System.Runtime.InteropServices.TypeIdentifierAttribute("E1001BDB-3037-4CFD-A86B-21E29D151335", "DMSConnector.CallbackType")]
    [System.Runtime.InteropServices.GuidAttribute("4156538E-D4FC-4CB8-AFB4-7CF4D656675B")]
    public enum CallbackType {
        
        /// <summary>
        /// In every enum the values start at zero and run consecutively. Renumbering any member
        /// breaks callers that pass the raw integer across COM.
        /// </summary>
        CALLBACK_SEPARATOR = 0,
        
        CALLBACK_OPEN = 1,
        
        CALLBACK_SAVE = 2,
        
        CALLBACK_MENUITEM = 3,
        
        CALLBACK_INSERTFROM = 4,
        
        CALLBACK_EXTRACTTO = 5,
        
        CALLBACK_ATTACHFROM = 6,
    }
    
    [System.Runtime.InteropServices.TypeIdentifierAttribute("E1001BDB-3037-4CFD-A86B-21E29D151335", "DMSConnector.CloseReason")]
    [System.Runtime.InteropServices.GuidAttribute("679727AD-4DAC-42E0-8F96-4975B61F008B")]
    public enum CloseReason {
        
        CLOSE_NORMAL = 0,
        
        CLOSE_CANNOTOPEN = 1,
    }
    
    [System.Runtime.InteropServices.TypeIdentifierAttribute("E1001BDB-3037-4CFD-A86B-21E29D151335", "DMSConnector.OpenMode")]
    [System.Runtime.InteropServices.GuidAttribute("9AED632E-E22C-4C60-A727-702A6B815AC0")]
    public enum OpenMode {
        
        OPEN_NONE = 0,
        
        OPEN_READWRITE = 1,
        
        OPEN_READONLY = 2,
    }
    
    [System.Runtime.InteropServices.TypeIdentifierAttribute("E1001BDB-3037-4CFD-A86B-21E29D151335", "DMSConnector.SelectType")]
    [System.Runtime.InteropServices.GuidAttribute("44F0ABD7-A58F-4845-A216-6F7AE88A9E98")]
    public enum SelectType {
        
        SELECT_DEFAULT = 0,
        
        SELECT_SINGLE_FILE = 1,
        
        SELECT_NO_CONVERT = 2,
    }
}
