/*
 * An exception that records which kind of Google Drive job failed, as a Types value, alongside the
 * usual message and inner exception.
 */
using System;

namespace GoogleDrive.Core
{
    /// <summary>
    /// A failure of a GoogleApiWrapper job, with the kind of job that failed.
    /// </summary>
    public class GoogleDriveCoreException : Exception
    {
        public enum Types
        {
            Authentication,
            NoGrantedAccess,
            NoService,
            NotSupportedFileType,
            Download,
            Upload,
            Copy,
            MetaData
        }

        /// <summary>
        /// This constructor leaves Type at the enum's default, Authentication, because that is its
        /// first member.
        /// </summary>
        public GoogleDriveCoreException()
        {
        }

        /// <summary>
        /// When only a type is given, the message is the enum name; for example, Types.Upload gives
        /// the message "Upload".
        /// </summary>
        public GoogleDriveCoreException(Types type)
            : this(type, type.ToString())
        {
        }

        public GoogleDriveCoreException(Types type, string message)
            : this(type, message, null)
        {
        }

        public GoogleDriveCoreException(Types type, string message, Exception innerException)
            : base(message, innerException)
        {
            Type = type;
        }

        public Types Type { get; }
    }
}
