/*
 * Declares the document-level operations on a repository object. These cover reading and writing
 * single attributes, appending values, and reading metadata such as dates, owners, lock state and
 * version labels. It also holds the checkout, checkin and cancel-checkout calls, and setFile and
 * getFile to move content between the object and local files.
 */
using System;
using System.Runtime.InteropServices;

namespace Documentum.Interop.DFC
{
    /// <summary>
    /// Early-bound calls go through vtable slots in declaration order, so members must not be
    /// reordered or inserted; the DispId values matter only to late-bound IDispatch callers.
    /// </summary>
    [ComImport]
    [Guid("EFAC2D71-175B-11D2-9927-006097C27C31")]
    [TypeIdentifier]
    public interface IDfSysObject : IDfPersistentObject
    {
        [DispId(2)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfId getObjectId();
        [DispId(6)]
        void appendInt([In, MarshalAs(UnmanagedType.BStr)] string attrName, [In] int value);
        [DispId(7)]
        void appendString([In, MarshalAs(UnmanagedType.BStr)] string attrName, [In, MarshalAs(UnmanagedType.BStr)] string value);
        [DispId(42)]
        void setInt([In, MarshalAs(UnmanagedType.BStr)] string attrName, [In] int value);
        [DispId(43)]
        void setString([In, MarshalAs(UnmanagedType.BStr)] string attrName, [In, MarshalAs(UnmanagedType.BStr)] string value);
        [DispId(127)]
        void save();
        [DispId(204)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getTitle();
        [DispId(206)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getSubject();
        /// <summary>
        /// Indexed getters pair with a count method: getAuthors with getAuthorsCount, getKeywords
        /// with getKeywordsCount, and getVersionLabel with getVersionLabelCount. Read the count
        /// first to bound the index.
        /// </summary>
        [DispId(208)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getAuthors([In] int index);
        [DispId(209)]
        int getAuthorsCount();
        [DispId(211)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getKeywords([In] int index);
        [DispId(212)]
        int getKeywordsCount();
        /// <summary>
        /// Dates come back as IDfTime, so check isNullDate before formatting one with asString.
        /// </summary>
        [DispId(218)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfTime getCreationDate();
        [DispId(219)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfTime getModifyDate();
        [DispId(220)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getModifier();
        [DispId(221)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfTime getAccessDate();
        [DispId(224)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfTime getRetentionDate();
        [DispId(243)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getContentType();
        /// <summary>
        /// Content size is returned as a double, not an integer, so callers convert it themselves.
        /// </summary>
        [DispId(246)]
        double getContentSize();
        [DispId(249)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getStorageType();
        [DispId(252)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getOwnerName();
        [DispId(265)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getLockOwner();
        [DispId(266)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfTime getLockDate();
        [DispId(270)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getVersionLabel([In] int index);
        [DispId(272)]
        int getVersionLabelCount();
        [DispId(285)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getCreatorName();
        [DispId(292)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getCurrentStateName();
        /// <summary>
        /// getPermit returns a plain int, and the COM server defines its levels.
        /// </summary>
        [DispId(297)]
        int getPermit();
        [DispId(316)]
        void checkout();
        [DispId(318)]
        void cancelCheckout();
        /// <summary>
        /// checkin returns an IDfId, whereas checkout and cancelCheckout return nothing.
        /// </summary>
        [DispId(320)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfId checkin([In] bool fRetainLock, [In, MarshalAs(UnmanagedType.BStr)] string versionLabels);
        /// <summary>
        /// The bool return marshals as a COM VARIANT_BOOL by default.
        /// </summary>
        [DispId(323)]
        bool isCheckedOut();
        [DispId(328)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IDfVersionPolicy getVersionPolicy();
        [DispId(332)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string getFile([In, MarshalAs(UnmanagedType.BStr)] string fileName);
        [DispId(335)]
        void setFile([In, MarshalAs(UnmanagedType.BStr)] string fileName);
    }
}
