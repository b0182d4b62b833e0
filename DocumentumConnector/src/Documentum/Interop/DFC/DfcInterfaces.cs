/*
 * Declares the DFC COM interfaces the connector calls: a client yielding the repository map and
 * session managers, typed objects such as documents, folders, formats and ids, query collections,
 * and import, export, checkout, checkin and cancel-checkout operations. The operations share one
 * pattern. Callers configure them with setters, add each object to get a node, cast that node to
 * the operation's node interface for per-item settings, then call execute. Each interface is
 * matched to the library's type by TypeIdentifier and GUID, and members are bound by DISPID.
 * Strings cross as BSTR and object results as interface pointers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#pragma warning disable

namespace Documentum.Interop.DFC
{
    [ComImport]
    [TypeIdentifier]
    [Guid("BDA7DC9F-4EAB-11D2-B49F-00609798BDB8")]
    public interface IDfCancelCheckoutOperation : IDfOperation
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1)]
        IDfOperationNode @add([MarshalAs(UnmanagedType.IDispatch), In] object newObject);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(7)]
        bool execute();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(72)]
        void setKeepLocalFile([In] bool keepFile);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("BDA7DCA4-4EAB-11D2-B49F-00609798BDB8")]
    public interface IDfCheckinNode : IDfOperationNode
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(61)]
        IDfId getNewObjectId();
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("BDA7DCA1-4EAB-11D2-B49F-00609798BDB8")]
    public interface IDfCheckinOperation : IDfOperation
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1)]
        IDfOperationNode @add([MarshalAs(UnmanagedType.IDispatch), In] object newObject);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(7)]
        bool execute();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(72)]
        void setVersionLabels([MarshalAs(UnmanagedType.BStr), In] string newVersionLabels);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(74)]
        void setKeepLocalFile([In] bool keepFile);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(76)]
        void setRetainLock([In] bool retainLock);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(78)]
        void setCheckinVersion([In] int checkinVersion);
    }

    [TypeIdentifier]
    [ComImport]
    [Guid("BDA7DC9C-4EAB-11D2-B49F-00609798BDB8")]
    public interface IDfCheckoutOperation : IDfOperation
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1)]
        IDfOperationNode @add([MarshalAs(UnmanagedType.IDispatch), In] object newObject);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(7)]
        bool execute();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(72)]
        void setDestinationDirectory([MarshalAs(UnmanagedType.BStr), In] string dirPath);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(84)]
        void setDownloadContent([In] bool downloadContent);
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("EFAC2D63-175B-11D2-9927-006097C27C31")]
    public interface IDfClient
    {
        /// <summary>
        /// Starting point for repository access: getDocbaseMap lists the reachable repositories,
        /// and newSessionManager returns the manager that sessions are obtained from.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(8)]
        IDfDocbaseMap getDocbaseMap();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(16)]
        IDfSessionManager newSessionManager();
    }

    [TypeIdentifier]
    [ComImport]
    [Guid("BDA7DCB1-4EAB-11D2-B49F-00609798BDB8")]
    public interface IDfClientRegistry
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(22)]
        string getCheckoutDirectory();
    }

    [TypeIdentifier]
    [ComImport]
    [Guid("EFAC2D65-175B-11D2-9927-006097C27C31")]
    public interface IDfCollection : IDfTypedObject
    {
        /// <summary>
        /// Forward-only result cursor. Call next before reading each row, read attributes by name
        /// with the typed getters, and call close when done; next returning false means no rows
        /// remain.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(2)]
        IDfId getObjectId();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(10)]
        bool getBoolean([MarshalAs(UnmanagedType.BStr), In] string attrName);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(12)]
        IDfId getId([MarshalAs(UnmanagedType.BStr), In] string attrName);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(13)]
        int getInt([MarshalAs(UnmanagedType.BStr), In] string attrName);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(14)]
        string getString([MarshalAs(UnmanagedType.BStr), In] string attrName);
        /// <summary>
        /// Returns the attribute's DFC type code as an int, which lets a caller choose the matching
        /// typed getter.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(59)]
        int getAttrDataType([MarshalAs(UnmanagedType.BStr), In] string attrName);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(120)]
        bool next();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(122)]
        void close();
    }

    [Guid("EFAC2D67-175B-11D2-9927-006097C27C31")]
    [TypeIdentifier]
    [ComImport]
    public interface IDfDocbaseMap : IDfTypedObject
    {
        /// <summary>
        /// Repositories are enumerated by looping an index against getDocbaseCount and fetching
        /// each name with getDocbaseName.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(121)]
        int getDocbaseCount();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(123)]
        string getDocbaseName([In] int index);
    }

    [TypeIdentifier]
    [Guid("EFAC2D68-175B-11D2-9927-006097C27C31")]
    [ComImport]
    public interface IDfDocument : IDfSysObject
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [DispId(201)]
        string getObjectName();
        /// <summary>
        /// The returned format object's getDOSExtension supplies the file extension for the
        /// document's content.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(315)]
        IDfFormat getFormat();
    }

    [TypeIdentifier]
    [Guid("BDA7DCA0-4EAB-11D2-B49F-00609798BDB8")]
    [ComImport]
    public interface IDfExportNode : IDfOperationNode
    {
        /// <summary>
        /// Sets the output path for just this node, on the node returned by add and cast to this
        /// interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(61)]
        void setFilePath([MarshalAs(UnmanagedType.BStr), In] string newFilePath);
    }

    [TypeIdentifier]
    [Guid("BDA7DC96-4EAB-11D2-B49F-00609798BDB8")]
    [ComImport]
    public interface IDfExportOperation : IDfOperation
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1)]
        IDfOperationNode @add([MarshalAs(UnmanagedType.IDispatch), In] object newObject);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(7)]
        bool execute();
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("BDA7DCA2-4EAB-11D2-B49F-00609798BDB8")]
    public interface IDfFile
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(10)]
        bool exists();
    }

    [ComImport]
    [TypeIdentifier]
    [Guid("EFAC2D6A-175B-11D2-9927-006097C27C31")]
    public interface IDfFolder : IDfSysObject
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(12)]
        IDfId getId([MarshalAs(UnmanagedType.BStr), In] string attrName);
        /// <summary>
        /// Changes made with setObjectName or link take effect in the repository only once save is
        /// called.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(127)]
        void save();
        [DispId(202)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void setObjectName([MarshalAs(UnmanagedType.BStr), In] string objectName);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(203)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getTypeName();

        /// <summary>
        /// Returns the permit level as an int. Higher levels grant more access, so checks compare
        /// it against a threshold.
        /// </summary>
        [DispId(297)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        int getPermit();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(399)]
        void link([MarshalAs(UnmanagedType.BStr), In] string folderSpec);
    }

    [TypeIdentifier]
    [Guid("EFAC2D6B-175B-11D2-9927-006097C27C31")]
    [ComImport]
    public interface IDfFormat: IDfPersistentObject
    {
        [DispId(277)]
        [return: MarshalAs(UnmanagedType.BStr)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        string getDOSExtension();
    }

    [ComImport]
    [Guid("EFAC2D7A-175B-11D2-9927-006097C27C31")]
    [TypeIdentifier]
    public interface IDfId
    {
        /// <summary>
        /// getId and toString both yield the id as a BSTR. isNull and isObjectId let a caller
        /// reject an empty or non-object id before using it.
        /// </summary>
        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getId();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        bool isNull();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(6)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string toString();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(8)]
        bool isObjectId();
    }

    [Guid("BDA7DC97-4EAB-11D2-B49F-00609798BDB8")]
    [TypeIdentifier]
    [ComImport]
    public interface IDfImportNode : IDfOperationNode
    {
        /// <summary>
        /// Sets the name the new repository object receives for this one node.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(63)]
        void setNewObjectName([MarshalAs(UnmanagedType.BStr), In] string newObjectName);
    }

    [TypeIdentifier]
    [ComImport]
    [Guid("BDA7DC92-4EAB-11D2-B49F-00609798BDB8")]
    public interface IDfImportOperation : IDfOperation
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        [DispId(1)]
        IDfOperationNode @add([MarshalAs(UnmanagedType.IDispatch), In] object newObject);
        /// <summary>
        /// Required order: set the session, destination folder and other options, add each file,
        /// then execute. A false result is examined through getErrors, and resetErrors clears that
        /// list.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(7)]
        bool execute();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(8)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfList getErrors();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(9)]
        void resetErrors();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(16)]
        void abort();
        [DispId(72)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void setSession([MarshalAs(UnmanagedType.Interface), In] IDfSession importSession);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(74)]
        void setVersionLabels([MarshalAs(UnmanagedType.BStr), In] string newVersionLabels);

        [DispId(76)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void setKeepLocalFile([In] bool keepFile);

        /// <summary>
        /// The destination is given as an IDfId, not a path, unlike the checkout destination
        /// directory.
        /// </summary>
        [DispId(78)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void setDestinationFolderId([MarshalAs(UnmanagedType.Interface), In] IDfId destinationFolderId);

        /// <summary>
        /// Read this after execute; it lists the repository objects the import created.
        /// </summary>
        [DispId(79)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfList getNewObjects();
    }
}
#pragma warning restore
