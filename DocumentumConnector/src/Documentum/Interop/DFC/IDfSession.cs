/*
 * Represents one repository session. It fetches objects by ID, by qualification or by path,
 * creates new objects by type name, and looks up types, formats, type descriptions and the login
 * user name. Results come back as further COM interfaces, so the other wrappers are reached from a
 * session.
 */
using System;
using System.Runtime.InteropServices;

namespace Documentum.Interop.DFC
{
    [ComImport]
    [Guid("EFAC2D70-175B-11D2-9927-006097C27C31")]
    [TypeIdentifier]
    public interface IDfSession
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfClient getClient();
        [DispId(18)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfPersistentObject getObject([In, MarshalAs(UnmanagedType.Interface)] IDfId objectId);
        /// <summary>
        /// Returns only an ID, so pass it to getObject to load the object itself.
        /// </summary>
        [DispId(22)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfId getIdByQualification([In, MarshalAs(UnmanagedType.BStr)] string qualification);
        [DispId(24)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfTypedObject getTypeDescription([In, MarshalAs(UnmanagedType.BStr)] string typeName, [In, MarshalAs(UnmanagedType.BStr)] string attribute, [In, MarshalAs(UnmanagedType.Interface)] IDfId businessPolicyId, [In, MarshalAs(UnmanagedType.BStr)] string state);
        [DispId(25)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfPersistentObject newObject([In, MarshalAs(UnmanagedType.BStr)] string typeName);
        [DispId(37)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfFormat getFormat([In, MarshalAs(UnmanagedType.BStr)] string formatName);
        /// <summary>
        /// Looks an object up by a repository path string, so it does in one call what the
        /// getIdByQualification and getObject pair does in two.
        /// </summary>
        [DispId(39)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfPersistentObject getObjectByPath([In, MarshalAs(UnmanagedType.BStr)] string objectPath);
        [DispId(40)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfType getType([In, MarshalAs(UnmanagedType.BStr)] string typeName);
        [DispId(48)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getLoginUserName();
    }
}
