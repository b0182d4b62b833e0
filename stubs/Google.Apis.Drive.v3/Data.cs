// Stands in for the data classes of Google's Drive v3 .NET client library (Google.Apis.Drive.v3.Data): File and
// its nested parts, FileList, User, Permission and ContentRestriction, with the JSON names Drive's REST API uses.
// Times are kept as the raw RFC 3339 text and read as DateTime / DateTimeOffset through the served helpers.

using System;
using System.Collections.Generic;
using Google.Apis.Requests;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v3.Data
{
    /// <summary>A file, folder or shortcut. Only the fields asked for with "fields" are set.</summary>
    public class File : IDirectResponseSchema
    {
        /// <summary>
        /// This stub's File declares only some of the library's File fields. Fields such as
        /// webViewLink, md5Checksum or fileExtension have no property here, so their values cannot
        /// be read from a response even when they are named in "fields".
        /// </summary>
        [JsonProperty("kind")]
        public virtual string Kind { get; set; }

        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("name")]
        public virtual string Name { get; set; }

        [JsonProperty("mimeType")]
        public virtual string MimeType { get; set; }

        [JsonProperty("description")]
        public virtual string Description { get; set; }

        [JsonProperty("parents")]
        public virtual IList<string> Parents { get; set; }

        [JsonProperty("trashed")]
        public virtual bool? Trashed { get; set; }

        [JsonProperty("explicitlyTrashed")]
        public virtual bool? ExplicitlyTrashed { get; set; }

        [JsonProperty("starred")]
        public virtual bool? Starred { get; set; }

        [JsonProperty("shared")]
        public virtual bool? Shared { get; set; }

        [JsonProperty("ownedByMe")]
        public virtual bool? OwnedByMe { get; set; }

        [JsonProperty("copyRequiresWriterPermission")]
        public virtual bool? CopyRequiresWriterPermission { get; set; }

        /// <summary>The content size in bytes (a string in the JSON); not set for folders and shortcuts.</summary>
        [JsonProperty("size")]
        public virtual long? Size { get; set; }

        [JsonProperty("quotaBytesUsed")]
        public virtual long? QuotaBytesUsed { get; set; }

        [JsonProperty("version")]
        public virtual long? Version { get; set; }

        [JsonProperty("createdTime")]
        public virtual string CreatedTimeRaw { get; set; }

        [JsonIgnore]
        public virtual DateTime? CreatedTime
        {
            get => Utilities.GetDateTimeFromString(CreatedTimeRaw);
            set => CreatedTimeRaw = Utilities.GetStringFromDateTime(value);
        }

        [JsonIgnore]
        public virtual DateTimeOffset? CreatedTimeDateTimeOffset
        {
            get => DiscoveryFormat.ParseGoogleDateTimeToDateTimeOffset(CreatedTimeRaw);
            set => CreatedTimeRaw = DiscoveryFormat.FormatDateTimeOffsetToGoogleDateTime(value);
        }

        [JsonProperty("modifiedTime")]
        public virtual string ModifiedTimeRaw { get; set; }

        [JsonIgnore]
        public virtual DateTime? ModifiedTime
        {
            get => Utilities.GetDateTimeFromString(ModifiedTimeRaw);
            set => ModifiedTimeRaw = Utilities.GetStringFromDateTime(value);
        }

        [JsonIgnore]
        public virtual DateTimeOffset? ModifiedTimeDateTimeOffset
        {
            get => DiscoveryFormat.ParseGoogleDateTimeToDateTimeOffset(ModifiedTimeRaw);
            set => ModifiedTimeRaw = DiscoveryFormat.FormatDateTimeOffsetToGoogleDateTime(value);
        }

        [JsonProperty("owners")]
        public virtual IList<User> Owners { get; set; }

        [JsonProperty("lastModifyingUser")]
        public virtual User LastModifyingUser { get; set; }

        [JsonProperty("sharingUser")]
        public virtual User SharingUser { get; set; }

        [JsonProperty("permissions")]
        public virtual IList<Permission> Permissions { get; set; }

        [JsonProperty("capabilities")]
        public virtual CapabilitiesData Capabilities { get; set; }

        [JsonProperty("shortcutDetails")]
        public virtual ShortcutDetailsData ShortcutDetails { get; set; }

        [JsonProperty("contentRestrictions")]
        public virtual IList<ContentRestriction> ContentRestrictions { get; set; }

        public virtual string ETag { get; set; }

        /// <summary>What the signed-in user may do with the file.</summary>
        public class CapabilitiesData
        {
            /// <summary>
            /// Only some capabilities are declared in this stub. The library's CapabilitiesData has
            /// many more, such as canAcceptOwnership and canChangeCopyRequiresWriterPermission, and
            /// this class has no property to receive any of them.
            /// </summary>
            [JsonProperty("canAddChildren")]
            public virtual bool? CanAddChildren { get; set; }

            [JsonProperty("canComment")]
            public virtual bool? CanComment { get; set; }

            [JsonProperty("canCopy")]
            public virtual bool? CanCopy { get; set; }

            [JsonProperty("canDelete")]
            public virtual bool? CanDelete { get; set; }

            [JsonProperty("canDownload")]
            public virtual bool? CanDownload { get; set; }

            [JsonProperty("canEdit")]
            public virtual bool? CanEdit { get; set; }

            [JsonProperty("canListChildren")]
            public virtual bool? CanListChildren { get; set; }

            [JsonProperty("canModifyContent")]
            public virtual bool? CanModifyContent { get; set; }

            [JsonProperty("canModifyContentRestriction")]
            public virtual bool? CanModifyContentRestriction { get; set; }

            [JsonProperty("canMoveItemWithinDrive")]
            public virtual bool? CanMoveItemWithinDrive { get; set; }

            [JsonProperty("canReadRevisions")]
            public virtual bool? CanReadRevisions { get; set; }

            [JsonProperty("canRemoveChildren")]
            public virtual bool? CanRemoveChildren { get; set; }

            [JsonProperty("canRename")]
            public virtual bool? CanRename { get; set; }

            [JsonProperty("canShare")]
            public virtual bool? CanShare { get; set; }

            [JsonProperty("canTrash")]
            public virtual bool? CanTrash { get; set; }

            [JsonProperty("canUntrash")]
            public virtual bool? CanUntrash { get; set; }
        }

        /// <summary>Set for shortcuts only: what the shortcut points at.</summary>
        public class ShortcutDetailsData
        {
            [JsonProperty("targetId")]
            public virtual string TargetId { get; set; }

            [JsonProperty("targetMimeType")]
            public virtual string TargetMimeType { get; set; }
        }
    }

    /// <summary>One page of files.</summary>
    public class FileList : IDirectResponseSchema
    {
        [JsonProperty("kind")]
        public virtual string Kind { get; set; }

        [JsonProperty("incompleteSearch")]
        public virtual bool? IncompleteSearch { get; set; }

        [JsonProperty("files")]
        public virtual IList<File> Files { get; set; }

        /// <summary>Set when more pages remain: pass it as PageToken for the next one.</summary>
        [JsonProperty("nextPageToken")]
        public virtual string NextPageToken { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>A Google account as Drive shows it (owner, last modifying user, sharing user).</summary>
    public class User : IDirectResponseSchema
    {
        [JsonProperty("kind")]
        public virtual string Kind { get; set; }

        [JsonProperty("displayName")]
        public virtual string DisplayName { get; set; }

        [JsonProperty("emailAddress")]
        public virtual string EmailAddress { get; set; }

        /// <summary>True for the signed-in user.</summary>
        [JsonProperty("me")]
        public virtual bool? Me { get; set; }

        [JsonProperty("permissionId")]
        public virtual string PermissionId { get; set; }

        [JsonProperty("photoLink")]
        public virtual string PhotoLink { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>One user's access to a file: role owner, writer, commenter or reader.</summary>
    public class Permission : IDirectResponseSchema
    {
        [JsonProperty("kind")]
        public virtual string Kind { get; set; }

        [JsonProperty("id")]
        public virtual string Id { get; set; }

        [JsonProperty("type")]
        public virtual string Type { get; set; }

        [JsonProperty("role")]
        public virtual string Role { get; set; }

        [JsonProperty("emailAddress")]
        public virtual string EmailAddress { get; set; }

        [JsonProperty("displayName")]
        public virtual string DisplayName { get; set; }

        public virtual string ETag { get; set; }
    }

    /// <summary>A restriction on changing the file's content (read-only when ReadOnly is true).</summary>
    public class ContentRestriction
    {
        [JsonProperty("readOnly")]
        public virtual bool? ReadOnly { get; set; }

        [JsonProperty("reason")]
        public virtual string Reason { get; set; }

        [JsonProperty("type")]
        public virtual string Type { get; set; }

        [JsonProperty("restrictingUser")]
        public virtual User RestrictingUser { get; set; }

        /// <summary>
        /// This stub keeps the restriction time only as raw RFC 3339 text. The library's
        /// ContentRestriction also offers the time as DateTime and DateTimeOffset accessors, the
        /// way File does for its created and modified times above, so code that needs a parsed
        /// value has to parse this string itself here.
        /// </summary>
        [JsonProperty("restrictionTime")]
        public virtual string RestrictionTimeRaw { get; set; }
    }
}
