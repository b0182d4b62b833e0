using System.IO;

namespace DmsNetCommon
{
    public static class LogHelper
    {
        /// <summary>
        /// The log file of a connector: &lt;name&gt;.log in the user's temporary folder.
        /// </summary>
        public static string LogFile(string name)
        {
            return Path.Combine(Path.GetTempPath(), name + ".log");
        }
    }
}
