/*
 * Supplies the strings and bitmaps for the connector's menu items by looking names up in two
 * resource managers, and holds the fixed menu definitions that use those names. GetString returns
 * an empty string for a null or empty name; otherwise it returns the resource text, which may be
 * null or empty when nothing is found.
 */
using DmsNetCommon;
using System.Drawing;
using JalnoTro.Resources;
using DMSConnector;
using JalnoTro.Properties;

namespace DocumentumAPI
{
    public class RENRILIOResourceLoader : IResourceLoader
    {
        /// <summary>
        /// Two entries, open and save, each with string resource names, a callback type and six
        /// bitmap resource names.
        /// </summary>
        internal static MenuItemDefinition[] menuDefinitions =
        {
            new MenuItemDefinition( ItemId.OPEN, 
                "strBtnOpen", 
                "strOpenFrom",
                true,
                CallbackType.CALLBACK_OPEN,
                "renrilio_open_32_100", 
                "renrilio_open_32_150", 
                "renrilio_open_32_200", 
                "renrilio_open_16_100", 
                "renrilio_open_16_150",
                "renrilio_open_16_200",
                true
                ),
            new MenuItemDefinition(ItemId.SAVE, 
                "strBtnSave", 
                "strSaveTo",
                true, 
                CallbackType.CALLBACK_SAVE,
                "renrilio_save_32_100", 
                "renrilio_save_32_150", 
                "renrilio_save_32_200", 
                "renrilio_save_16_100", 
                "renrilio_save_16_150",
                "renrilio_save_16_200",
                false
                ),
        };

        public string GetString(string resName)
        {
            if (!string.IsNullOrEmpty(resName))
            {
                string resValue = StringResources.ResourceManager.GetString(resName);
                if (!string.IsNullOrEmpty(resValue))
                {
                    // Case is ignored, so any casing of these three names gets its placeholder
                    // filled with the connector name; other names return the text as stored.
                    if((string.Compare(resName, "strInsertPagesFrom", ignoreCase: true) == 0 ||
                        string.Compare(resName, "strExtractPagesTo", ignoreCase: true) == 0 ||
                        string.Compare(resName, "strAttachPagesFrom", ignoreCase: true) == 0))
                        return string.Format(resValue, DocumentumAPIFull.m_ConnectorName);
                }
                return resValue;
            }
            
            return string.Empty;
        }

        public Bitmap GetBitmap(string resName)
        {
            if(string.IsNullOrEmpty(resName))
                return null;

            // The as cast yields null, not an exception, when the object is not a Bitmap.
            return Resources.ResourceManager.GetObject(resName) as Bitmap;
        }
    }
}
