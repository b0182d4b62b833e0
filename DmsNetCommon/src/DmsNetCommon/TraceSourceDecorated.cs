using System.Diagnostics;

namespace DmsNetCommon
{
    /// <summary>
    /// The connectors' trace source. Messages traced without an id take the source's default id.
    /// </summary>
    public class TraceSourceDecorated : TraceSource
    {
        private readonly int defaultId;

        public TraceSourceDecorated(string name, SourceLevels levels, int defaultId)
            : base(name, levels)
        {
            this.defaultId = defaultId;
        }

        public void TraceData(TraceEventType eventType, string message)
        {
            TraceData(eventType, defaultId, message);
        }
    }
}
