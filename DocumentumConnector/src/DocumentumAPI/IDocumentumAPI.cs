/*
 * Defines the COM-visible surface of the Documentum connector and two enums its callers share.
 * Window and icon handles cross this interface as int values, and documents are named by string
 * docIds, which DocSelectFiles, DocSave and DocAddNew hand back. AttributeTypes copies the values
 * of DFC's tagDfValueTypes one for one, so an AttributeTypes value and the matching DFC value
 * convert by a plain cast.
 */
using System.Runtime.InteropServices;
using DMSConnector;

namespace DocumentumAPI
{
    /// <summary>
    /// What the host calls on the connector it creates by its ProgId: menu, documents, settings
    /// page.
    /// </summary>
    [ComVisible(true)]
    public interface IDocumentumAPI
    {
        string ConnectorName { get; }
        void Init(object application, string LangCode);
        void Shutdown();
        int ParentWindow { set; }
        void MenuGetNumberOfItems(out int num, out string menuTitle);
        /// <summary>
        /// The icon handles and cbType come back as int, whereas the connector's MenuItem holds
        /// them as IntPtr and CallbackType, so a conversion is needed on the way out.
        /// </summary>
        void MenuGetMenuItem(int num, out int menuItemId, out string text, out string tooltip, out bool isPartOfToolbar,
                             out int cbType, out int hIconBig, out int hIconSmall, out bool enabledWithoutDoc);
        bool MenuGetItemState(int menuItemId, string docId);
        void MenuAction(int menuItemId, string docId);
        void DocSelectFiles(SelectType type, int MenuIndex, out string[] docIds);
        void DocOpen(string docId, OpenMode appRequestedMode);
        string DocGetLocalFile(string docId);
        OpenMode DocGetOpenMode(string docId);
        string DocGetTitle(string docId);
        void DocModified(string docId);
        void DocPrepareSave(string docId, int menuItemId, string[] docProperties, out string targetFileName);
        void DocSave(string docId, string targetFileName, out string newDocId);
        string DocAddNew(string sourceFile, string title, string[] docProperties);
        void DocClose(string docId, CloseReason reason);
        string FileIsFromDms(string localFile);
        IPropertyPageHandler PropertyPageHandler { get; }
    }

    /// <summary>
    /// Which cabinets a listing takes.
    /// </summary>
    public enum CabType
    {
        /// <summary>
        /// These members take the default numbers 0, 1 and 2 in declaration order, so reordering
        /// them changes their values.
        /// </summary>
        CabTypeAll,
        CabTypePubAndUser,
        CabTypeUser
    }

    /// <summary>
    /// An attribute's value type, with DFC's numbers.
    /// </summary>
    public enum AttributeTypes
    {
        Boolean = Documentum.Interop.DFC.tagDfValueTypes.DF_BOOLEAN,
        Integer = Documentum.Interop.DFC.tagDfValueTypes.DF_INTEGER,
        String = Documentum.Interop.DFC.tagDfValueTypes.DF_STRING,
        ID = Documentum.Interop.DFC.tagDfValueTypes.DF_ID,
        Time = Documentum.Interop.DFC.tagDfValueTypes.DF_TIME,
        Double = Documentum.Interop.DFC.tagDfValueTypes.DF_DOUBLE,
        Undefined = Documentum.Interop.DFC.tagDfValueTypes.DF_UNDEFINED
    }
}
