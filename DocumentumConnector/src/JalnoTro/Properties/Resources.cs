/*
 * Reads the connector's bitmaps by name from the JalnoTro.Properties.Resources resource set
 * through one shared ResourceManager. Culture stays null until it is set, and with a null culture
 * the lookup uses the current UI culture.
 */
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace JalnoTro.Properties
{
    /// <summary>
    /// The connector's bitmaps (Resources.resx): the menu icons and the file dialog's buttons.
    /// </summary>
    internal class Resources
    {
        internal static ResourceManager ResourceManager { get; } = new ResourceManager("JalnoTro.Properties.Resources", typeof(Resources).Assembly);

        internal static CultureInfo Culture { get; set; }

        internal static Bitmap MoveUp
        {
            get { return (Bitmap)ResourceManager.GetObject("MoveUp", Culture); }
        }

        internal static Bitmap NewFolder16
        {
            get { return (Bitmap)ResourceManager.GetObject("NewFolder16", Culture); }
        }
    }
}
