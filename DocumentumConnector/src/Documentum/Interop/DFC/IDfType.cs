/*
 * Describes the attributes of a repository type. getTypeAttrCount and getTypeAttrNameAt enumerate
 * the attribute names, and the name-keyed getters return each attribute's data type, repeating
 * flag, length and description.
 */
using System;
using System.Runtime.InteropServices;

namespace Documentum.Interop.DFC
{
    [ComImport]
    [Guid("EFAC2D72-175B-11D2-9927-006097C27C31")]
    [TypeIdentifier]
    public interface IDfType : IDfPersistentObject
    {
        [DispId(204)]
        int getTypeAttrCount();
        /// <summary>
        /// Keep the index within the range given by getTypeAttrCount; the name this returns is the
        /// key for the attribute getters below.
        /// </summary>
        [DispId(205)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getTypeAttrNameAt([In] int index);
        /// <summary>
        /// The data type comes back as an int code that the COM server defines, not as an enum.
        /// </summary>
        [DispId(207)]
        int getTypeAttrDataType([In, MarshalAs(UnmanagedType.BStr)] string attrName);
        [DispId(209)]
        bool isTypeAttrRepeating([In, MarshalAs(UnmanagedType.BStr)] string attrName);
        [DispId(211)]
        int getTypeAttrLength([In, MarshalAs(UnmanagedType.BStr)] string attrName);
        [DispId(215)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getTypeAttrDescription([In, MarshalAs(UnmanagedType.BStr)] string attrName);
        [DispId(223)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfValidator getTypeValidator([In, MarshalAs(UnmanagedType.Interface)] IDfId policyId, [In, MarshalAs(UnmanagedType.BStr)] string state);
    }
}
