using System.Diagnostics;
using DmsNetCommon;

namespace Quavilin.Connectors
{
    /// <summary>
    /// The connector's shared trace source.
    /// </summary>
    public static class Base
    {
        public static readonly TraceSourceDecorated Log = new TraceSourceDecorated("GoogleDrive", SourceLevels.Warning, 1);
    }
}
