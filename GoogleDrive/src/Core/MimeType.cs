/*
 * Maps Google Drive MIME types to simple checks and turns a file extension into a MIME type.
 * FromExtension strips leading dots, falls back to "unknown", looks the name up in a small table
 * of office formats, and otherwise builds "application/" plus the extension.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace GoogleDrive.Core
{
    [ExcludeFromCodeCoverage] // Excluded from coverage since trivial property accesses
    static class MimeType
    {
        public const string MimeFolder = "application/vnd.google-apps.folder";
        public const string MimeShortcut = "application/vnd.google-apps.shortcut";

        public static bool IsFolder(string mimetype)
        {
            return MimeFolder == mimetype;
        }

        public static bool IsShortcut(string mimetype)
        {
            return MimeShortcut == mimetype;
        }

        /// <summary>
        /// Examples: ".docx" gives "application/msword"; ".pdf" gives "application/pdf"; null, ""
        /// or "." gives "application/unknown". TrimStart removes every leading dot, so "..rtf" also
        /// gives "application/rtf".
        /// </summary>
        public static string FromExtension(string extension)
        {
            if (extension != null && extension.StartsWith("."))
            {
                extension = extension.TrimStart('.');
            }
            if (string.IsNullOrEmpty(extension))
            {
                extension = "unknown";
            }

            var office_mime = new Dictionary<string, string>() { { "docx", "application/msword" },
                                                                 { "xlsx", "application/vnd.ms-excel" },
                                                                 { "pptx", "application/vnd.ms-powerpoint" },
                                                                 { "doc", "application/msword" },
                                                                 { "xls", "application/vnd.ms-excel" },
                                                                 { "ppt", "application/vnd.ms-powerpoint" },
                                                                 { "wpd", "application/vnd.wordperfect" },
                                                                 { "rtf", "application/rtf" }};
            // The lookup is case-sensitive, so "DOCX" misses the table and yields
            // "application/DOCX".
            if (office_mime.Keys.Contains(extension))
                return office_mime[extension];
            return "application/" + extension;
        }
    }
}
