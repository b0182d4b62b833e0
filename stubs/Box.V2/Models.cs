// Stand-in for Box's .NET SDK (Box.V2) and the Box service: the models, requests, exceptions and progress
// type that the Box connector reads and passes.

using System;
using System.Collections.Generic;
using System.Net;

namespace Box.V2.Models
{
    public class BoxEntity
    {
        public string Id { get; set; }
        public string Type { get; set; }
    }

    /// <summary>A file or folder; fields not asked for stay null.</summary>
    public class BoxItem : BoxEntity
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string ItemStatus { get; set; }
        public long? Size { get; set; }
        public DateTimeOffset? ModifiedAt { get; set; }
        public DateTimeOffset? ContentCreatedAt { get; set; }
        public DateTimeOffset? ContentModifiedAt { get; set; }
        public BoxUser ModifiedBy { get; set; }
        public BoxUser OwnedBy { get; set; }
        public BoxFolder Parent { get; set; }
        public BoxCollection<BoxFolder> PathCollection { get; set; }
        public BoxItemPermission Permissions { get; set; }
    }

    public class BoxFile : BoxItem
    {
        public BoxFileVersion FileVersion { get; set; }
        public string VersionNumber { get; set; }
        public BoxFileLock Lock { get; set; }
        public string UploaderDisplayName { get; set; }
    }

    public class BoxFolder : BoxItem
    {
    }

    public class BoxItemPermission
    {
        public bool CanDownload { get; set; }
        public bool CanUpload { get; set; }
    }

    public class BoxUser : BoxEntity
    {
        public string Name { get; set; }
        public string Login { get; set; }
        public BoxEnterprise Enterprise { get; set; }
    }

    public class BoxEnterprise
    {
        public string Name { get; set; }
    }

    public class BoxFileVersion : BoxEntity
    {
    }

    public class BoxFileLock
    {
        public BoxUser CreatedBy { get; set; }
        public bool IsDownloadPrevented { get; set; }
    }

    public class BoxCollaboration
    {
        public BoxUser AccessibleBy { get; set; }
        public string Role { get; set; }
        public string Status { get; set; }
    }

    public class BoxCollection<T>
    {
        public List<T> Entries { get; set; }
        public int TotalCount { get; set; }
    }

    public class BoxCollectionMarkerBasedV2<T>
    {
        public List<T> Entries { get; set; }
    }

    public class BoxPreflightCheck
    {
        public bool Success { get; set; }
    }

    public class BoxRequestEntity
    {
        public string Id { get; set; }
    }

    public class BoxFileRequest
    {
        public string Name { get; set; }
        public BoxRequestEntity Parent { get; set; }
    }

    public class BoxPreflightCheckRequest
    {
        public string Name { get; set; }
        public BoxRequestEntity Parent { get; set; }
        public long? Size { get; set; }
    }

    public class BoxFileLockRequest
    {
        public BoxFileLock Lock { get; set; }
    }
}

namespace Box.V2.Exceptions
{
    public class BoxException : Exception
    {
        public BoxException(string message) : base(message)
        {
        }
    }

    /// <summary>An error answer of the service, with its HTTP status.</summary>
    public class BoxAPIException : BoxException
    {
        public BoxAPIException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }

    /// <summary>409: the parent folder already holds an item of the name.</summary>
    public class BoxPreflightCheckConflictException<T> : BoxAPIException
    {
        public BoxPreflightCheckConflictException(string message) : base(HttpStatusCode.Conflict, message)
        {
        }
    }
}

namespace Box.V2.Utility
{
    /// <summary>Upload progress in percent (0-100).</summary>
    public class BoxProgress
    {
        public int progress { get; set; }
    }
}
