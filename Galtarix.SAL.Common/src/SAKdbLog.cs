using System;
using System.Configuration;
using System.Threading;

namespace Galtarix.SAL.Common
{
  /// <summary>
  /// The licensing debug log's settings, read from the application settings SAKdbLogEnabled
  /// (true/false) and SAKdbLogFile (its path). An instance holds the log for one write: it reads
  /// the settings into Enabled and FileName and keeps other writers out until disposed.
  /// </summary>
  public sealed class SAKdbLog : IDisposable
  {
    private static readonly object s_lock = new object();
    private bool m_bHeld;

    public SAKdbLog()
    {
      Monitor.Enter(s_lock, ref m_bHeld);
      bool enabled;
      Enabled = bool.TryParse(ConfigurationManager.AppSettings["SAKdbLogEnabled"], out enabled) && enabled;
      FileName = ConfigurationManager.AppSettings["SAKdbLogFile"];
    }

    public static bool Enabled { get; private set; }

    public static string FileName { get; private set; }

    public void Dispose()
    {
      if (m_bHeld)
      {
        m_bHeld = false;
        Monitor.Exit(s_lock);
      }
    }
  }
}
