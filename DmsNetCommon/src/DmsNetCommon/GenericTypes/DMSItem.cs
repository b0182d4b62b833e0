using System;

namespace DmsNetCommon.GenericTypes
{
    /// <summary>
    /// A file or folder of a DMS, as listed in a folder or returned after an upload.
    /// </summary>
    public class DMSItem
    {
        public enum Type
        {
            FILE,
            FOLDER
        }

        public DMSItem(string id, string name, string versionId, string parentId, Type itemType, long? size,
                       DateTime modifiedAt, string modifiedBy, string lockedBy, DMSUser[] ownedBy, string toolTipText)
        {
            Id = id;
            Name = name;
            VersionId = versionId;
            ParentId = parentId;
            ItemType = itemType;
            Size = size;
            ModifiedAt = modifiedAt;
            ModifiedBy = modifiedBy;
            LockedBy = lockedBy;
            OwnedBy = ownedBy;
            ToolTipText = toolTipText;
        }

        public string Id { get; }
        public string Name { get; }
        public string VersionId { get; }
        public string ParentId { get; }
        public Type ItemType { get; }
        public long? Size { get; }
        /// <summary>
        /// In UTC.
        /// </summary>
        public DateTime ModifiedAt { get; }
        public string ModifiedBy { get; }
        public string LockedBy { get; set; }
        public DMSUser[] OwnedBy { get; }
        public string ToolTipText { get; set; }

        /// <summary>
        /// A UTC time as the user's local date and time.
        /// </summary>
        public static string GetFormattedDateTime(DateTime utcTime)
        {
            return DateTime.SpecifyKind(utcTime, DateTimeKind.Utc).ToLocalTime().ToString("g");
        }
    }
}
