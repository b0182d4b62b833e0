/*
 * Keeps the user-scoped location and size of the properties dialog, stored and read by name
 * through the ApplicationSettingsBase indexer.
 */
using System.Configuration;
using System.Drawing;

namespace BoxConnector.Properties
{
    /// <summary>
    /// The user's placement of the properties dialog.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single shared instance so that more than one thread can read and
        /// write the settings.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The default "0, 0" converts to a zero point or size, so a placement that was never saved
        /// reads as zero.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0, 0")]
        public Point DocProperties_Location
        {
            get { return (Point)this[nameof(DocProperties_Location)]; }
            set { this[nameof(DocProperties_Location)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0, 0")]
        public Size DocProperties_Size
        {
            get { return (Size)this[nameof(DocProperties_Size)]; }
            set { this[nameof(DocProperties_Size)] = value; }
        }
    }
}
