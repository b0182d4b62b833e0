/*
 * Holds the Box JSON field names and values that the connector compares against, plus its root
 * folder and path separator. Three functions read the OAuth2 client settings from environment
 * variables each time they are called, so changing a variable takes effect on the next read.
 */
using System;

namespace BoxConnector
{
    /// <summary>
    /// Box's field names and values, the root folder, and the OAuth client from the environment
    /// (BOX_CLIENT_ID, BOX_CLIENT_SECRET, BOX_REDIRECT_URI).
    /// </summary>
    internal static class box_globals
    {
        public const string ITEM_ID = "id";
        public const string ITEM_NAME = "name";
        /// <summary>
        /// Both ITEM_NAME and ITEM_DOCNAME read the same Box field.
        /// </summary>
        public const string ITEM_DOCNAME = "name";
        public const string ITEM_PARENT = "parent";
        public const string ITEM_TYPE = "type";
        public const string ITEM_ITEM_STATUS = "item_status";
        public const string ITEM_SIZE = "size";
        public const string ITEM_MODIFIED_AT = "modified_at";
        public const string ITEM_MODIFIED_BY = "modified_by";
        public const string ITEM_OWNED_BY = "owned_by";
        public const string ITEM_LOCK = "lock";
        public const string ITEM_PATH_COLLECTION = "path_collection";
        public const string ITEM_DESCRIPTION = "description";
        public const string ITEM_PERMISSIONS = "permissions";
        public const string ITEM_FILE_VERSION = "file_version";
        public const string ITEM_CONTENT_CREATED_AT = "content_created_at";
        public const string ITEM_CONTENT_MODIFIED_AT = "content_modified_at";
        public const string ITEM_UPLOADER_DISPLAYNAME = "uploader_display_name";

        public const string ITEM_TYPE_FILE = "file";
        public const string ITEM_TYPE_FOLDER = "folder";
        public const string ITEM_STATUS_ACTIVE = "active";
        public const string ITEM_STATUS_ACCEPTED = "accepted";
        public const string ITEM_ROLE_OWNER = "owner";
        public const string ITEM_ROLE_COOWNER = "co-owner";
        public const string ITEM_ROLE_EDITOR = "editor";
        /// <summary>
        /// Role values are compared as whole strings, so this one includes the space.
        /// </summary>
        public const string ITEM_ROLE_UPLOADER = "viewer uploader";

        public const string ROOTFOLDER_ID = "0";
        /// <summary>
        /// This is a static readonly field rather than a constant because it comes from the
        /// resources. It is read once when the class is first used, in the UI culture active at
        /// that moment.
        /// </summary>
        public static readonly string ROOTFOLDER_NAME = Properties.Resources.RootFolderName;
        public const string PATH_SEPARATOR = "/";

        public static string get_oauth2_clientid()
        {
            // An unset variable gives an empty string rather than null, and the same holds for the
            // secret.
            return Environment.GetEnvironmentVariable("BOX_CLIENT_ID") ?? "";
        }

        public static string get_oauth2_secret()
        {
            return Environment.GetEnvironmentVariable("BOX_CLIENT_SECRET") ?? "";
        }

        public static Uri get_oauth2_redirect_uri()
        {
            // Without the variable, a fixed loopback address is used. An invalid value makes the
            // Uri constructor throw.
            return new Uri(Environment.GetEnvironmentVariable("BOX_REDIRECT_URI") ?? "http://127.0.0.1/box/callback");
        }
    }
}
