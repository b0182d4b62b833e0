using System;
using System.Diagnostics;
using System.Threading;

namespace Galtarix.SAL.Common
{
  /// <summary>
  /// Watches how the background worker keeps up with shared volume usage: the watch starts
  /// (RestoreCache) when the process first books shared volume, and WriteLog records each pass
  /// that ran past its polling interval.
  /// </summary>
  public static class VolumeUsageMonitor
  {
    private static DateTime? s_started;
    private static int s_slowPasses;

    public static bool IsInitialized()
    {
      return s_started.HasValue;
    }

    public static void RestoreCache()
    {
      s_started = DateUtility.UtcNow();
      Interlocked.Exchange(ref s_slowPasses, 0);
    }

    /// <summary>
    /// Traces a warning with the number of slow passes since the watch started.
    /// </summary>
    public static void WriteLog()
    {
      int count = Interlocked.Increment(ref s_slowPasses);
      Trace.TraceWarning("Volume usage: a pass ran past its polling interval ({0} since {1:u}).", count, s_started);
    }
  }
}
