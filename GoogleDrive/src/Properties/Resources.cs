/*
 * Typed accessors over the embedded resource table. Each property looks up one string by its key,
 * using Culture to choose the language.
 */
using System.Globalization;
using System.Resources;

namespace GoogleDrive.Properties
{
    /// <summary>
    /// The connector's texts (Resources.resx).
    /// </summary>
    internal class Resources
    {
        /// <summary>
        /// The base name must match the full name of the embedded .resources file. Otherwise each
        /// lookup throws MissingManifestResourceException.
        /// </summary>
        internal static ResourceManager ResourceManager { get; } = new ResourceManager("GoogleDrive.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// While Culture is null, ResourceManager uses the current UI culture. Set it before
        /// reading the strings to force a language.
        /// </summary>
        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// The hl parameter of Google's sign-in page.
        /// </summary>
        internal static string GoogleLinkParam_Language => ResourceManager.GetString("GoogleLinkParam_Language", Culture);
        internal static string GoogleApiWrapper_MyDrive => ResourceManager.GetString("GoogleApiWrapper_MyDrive", Culture);
        internal static string GoogleApiWrapper_VirtualRoot => ResourceManager.GetString("GoogleApiWrapper_VirtualRoot", Culture);
        internal static string GoogleApiWrapper_Shared => ResourceManager.GetString("GoogleApiWrapper_Shared", Culture);
        internal static string GoogleApiWrapper_Starred => ResourceManager.GetString("GoogleApiWrapper_Starred", Culture);
    }
}
