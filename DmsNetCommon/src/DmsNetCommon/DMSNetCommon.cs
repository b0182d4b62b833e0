/*
 * Shared contracts for connector add-ins: numeric ids for menu entries and log levels, plus
 * interfaces whose settings are generic over an account type looked up by id.
 */
using DMSConnector;
using System.Collections.Generic;

namespace DmsNetCommon
{
    public delegate void fun_type();

    //Id of add-in root-menu items
    public enum ItemId
    {
        DEFAULT = 0,
        /// <summary>
        /// Shares 0 with DEFAULT, so a value of 0 cannot tell them apart.
        /// </summary>
        SEPARATOR = 0,
        OPEN = 1,
        SAVE = 2,
        SAVEAS = 3,
        /// <summary>
        /// INSERT, EXTRACT and ATTACH equal CallbackType's INSERTFROM, EXTRACTTO and ATTACHFROM
        /// values 4, 5 and 6.
        /// </summary>
        INSERT = 4,
        EXTRACT = 5,
        ATTACH = 6,
        DOCPROPS = 7,
        SAVEAS_EMBEDDED = 8,
        CONNECT = 9
    }

    /// <summary>
    /// Menu indexes the host passes for its own entries; they differ from every ItemId.
    /// </summary>
    public enum HostMenuIndex
    {
        EBCB_OPEN_NO_LOCK_MENU_ITEM = 101,
        EBCB_OPEN_NO_LOCK_TOOLBAR = 102
    }

    public enum DNCLogLevel
    {
        /// <summary>
        /// Levels rise with severity, from Verbose 0 to Error 3.
        /// </summary>
        LL_Verbose = 0,
        LL_Trace = 1,
        LL_Warning = 2,
        LL_Error = 3
    }
    public interface IConnectorSettings<A>
    {
        bool SyncSave { get; set; }
        string DefaultAccount { get; set; }
        List<A> Accounts { get; set; }
        A GetAccount(string id);
    }

    public interface IConnectorAccount
    {
        string ID { get; set; }        
    }

    public interface IResourceLoader
    {
        string GetString(string resName);
        System.Drawing.Bitmap GetBitmap(string resName);
    }
}
