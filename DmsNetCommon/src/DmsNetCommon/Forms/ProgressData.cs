using System;

namespace DmsNetCommon.Forms
{
    /// <summary>
    /// The argument of a long process: the work reports its progress (0-100) through
    /// UpdateProgress, which the progress window sets.
    /// </summary>
    public class ProgressData
    {
        public Action<int> UpdateProgress { get; set; }
    }
}
