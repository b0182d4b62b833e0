/*
 * Two enums number the same three save-as choices 0, 1 and 2, and a flags enum records document
 * state.
 */
using System;

namespace BoxConnector
{
    public enum SaveasMode : int
    {
        NEWVERSION = 0x0000,
        NEWDOCUMENT = 0x0001,
        REPLACEORIGINAL = 0x0002,
    }

    public enum SAVEASOPTION : int
    {
        SA_NEWVERSION = 0,
        SA_NEWDOCUMENT,
        SA_REPLACEORIGINAL,
    }


    [Flags]
    public enum DOCSTATE: int
    {
        DEFAULT = 0,
        SELECTED = 1,
        OPENED = 1 << 1,
        /// <summary>
        /// Value 3: a state holding both the SELECTED and OPENED bits compares equal to MODIFIED.
        /// </summary>
        MODIFIED = SELECTED | OPENED
    }
}
