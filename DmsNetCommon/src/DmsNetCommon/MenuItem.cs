using System;
using System.Collections.Generic;
using System.Drawing;
using DMSConnector;

namespace DmsNetCommon
{
    /// <summary>
    /// How a connector's menu entry is built: its id, the resource names of its texts and of its
    /// bitmaps (32 and 16 pixels, each at 100, 150 and 200 percent), and its flags.
    /// </summary>
    public class MenuItemDefinition
    {
        public MenuItemDefinition(ItemId id, string textRes, string tooltipRes, bool isPartOfToolbar, CallbackType cbType,
                                  string big100Res, string big150Res, string big200Res,
                                  string small100Res, string small150Res, string small200Res, bool enabledWithoutDoc)
        {
            Id = id;
            TextRes = textRes;
            TooltipRes = tooltipRes;
            IsPartOfToolbar = isPartOfToolbar;
            CbType = cbType;
            BigRes = new[] { big100Res, big150Res, big200Res };
            SmallRes = new[] { small100Res, small150Res, small200Res };
            EnabledWithoutDoc = enabledWithoutDoc;
        }

        public ItemId Id { get; }
        public string TextRes { get; }
        public string TooltipRes { get; }
        public bool IsPartOfToolbar { get; }
        public CallbackType CbType { get; }
        public string[] BigRes { get; }
        public string[] SmallRes { get; }
        public bool EnabledWithoutDoc { get; }
    }

    /// <summary>
    /// A menu entry as the host reads it.
    /// </summary>
    public class MenuItem
    {
        public int menuItemId;
        public string text;
        public string tooltip;
        public bool isPartOfToolbar;
        public CallbackType cbType;
        public IntPtr hIconBig;
        public IntPtr hIconSmall;
        public bool enabledWithoutDoc;
    }

    public class MenuItemList : List<MenuItem>
    {
        /// <summary>
        /// The menu entries with their texts and tooltips from the loader, and icons from its
        /// bitmaps for the screen's scale (100, 150 or 200 percent).
        /// </summary>
        public static MenuItemList Create(MenuItemDefinition[] definitions, IResourceLoader loader)
        {
            float dpi;
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                dpi = g.DpiX;
            int scale = dpi >= 192 ? 2 : dpi >= 144 ? 1 : 0;

            var list = new MenuItemList();
            foreach (MenuItemDefinition definition in definitions)
            {
                list.Add(new MenuItem
                {
                    menuItemId = (int)definition.Id,
                    text = loader.GetString(definition.TextRes),
                    tooltip = loader.GetString(definition.TooltipRes),
                    isPartOfToolbar = definition.IsPartOfToolbar,
                    cbType = definition.CbType,
                    hIconBig = Icon(loader.GetBitmap(definition.BigRes[scale])),
                    hIconSmall = Icon(loader.GetBitmap(definition.SmallRes[scale])),
                    enabledWithoutDoc = definition.EnabledWithoutDoc
                });
            }
            return list;
        }

        private static IntPtr Icon(Bitmap bitmap)
        {
            return bitmap == null ? IntPtr.Zero : bitmap.GetHicon();
        }
    }
}
