using System;
using System.Diagnostics;

namespace Galtarix.SAL.Common
{
  /// <summary>
  /// Writes licensing messages to the Windows Application event log.
  /// </summary>
  public static class SAEventLogger
  {
    private const string Source = "Galtarix SAL";

    /// <summary>
    /// Logging never throws into licensing code: where the log cannot be written (no event log,
    /// or no right to create the source) the message is dropped.
    /// </summary>
    public static void WriteToEventLog(string message, EventLogEntryType type)
    {
      try
      {
        EventLog.WriteEntry(Source, message, type);
      }
      catch (Exception)
      {
      }
    }
  }
}
