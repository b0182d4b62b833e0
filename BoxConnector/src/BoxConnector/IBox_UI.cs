/*
 * Contract for getting an authorization code through a window from a given URI, and for setting
 * the display culture.
 */
using System.Globalization;
using DmsNetCommon.GenericTypes;
using System.Windows.Forms;

namespace BoxConnector
{
    public interface IBox_UI
    {
        string GetAuthorizationCode(string auth_code_uri, System.Windows.Forms.IWin32Window owner);
        CultureInfo culture_info { set;  }
    }
}
