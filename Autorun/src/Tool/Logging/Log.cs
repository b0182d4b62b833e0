/*
 * Appends timestamped, level-tagged lines to a log file in the temp folder named after the
 * executing assembly, and mirrors each line to Trace. Writes and Clean share one lock, so lines
 * from different threads do not interleave and the file is not deleted mid-write. File errors
 * during a write are swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Autorun.Tool.Logging
{
    internal static class Log
  {
    private static readonly object _loglocker = new object();
    /// <summary>
    /// For an assembly named Autorun this is Autorun.log inside the user's temp folder.
    /// </summary>
    private static readonly string LogFileName = Path.Combine(Path.GetTempPath(), string.Format("{0}.log", Assembly.GetExecutingAssembly().GetName().Name));

    private static string LogLevel(Log.LOGLEVEL level)
    {
      switch (level)
      {
        case Log.LOGLEVEL.INFO:
          return "-I-";
        case Log.LOGLEVEL.WARNING:
          return "-W-";
        case Log.LOGLEVEL.ERROR:
          return "-E-";
        default:
          return "-I-";
      }
    }

    public static void WriteInfo(string format, params object[] args)
    {
      Log.WriteLine(Log.LOGLEVEL.INFO, string.Format(format, args));
    }

    public static void WriteError(Exception ex)
    {
      // InnerException is formatted through its ToString, so a nested exception's full text lands
      // in the line; a null one leaves that slot empty.
      Log.WriteError("Exception source: '{0}'. Exception message: '{1}'. Inner Exception: '{2}'", ex.Source, ex.Message, ex.InnerException);
    }

    public static void WriteError(string format, params object[] args)
    {
      Log.WriteLine(Log.LOGLEVEL.ERROR, string.Format(format, args));
    }

    public static void WriteWarning(string format, params object[] args)
    {
      Log.WriteLine(Log.LOGLEVEL.WARNING, string.Format(format, args));
    }

    private static void WriteLine(Log.LOGLEVEL level, string message)
    {
      lock (Log._loglocker)
      {
        try
        {
          using (StreamWriter streamWriter = File.AppendText(Log.LogFileName))
          {
            // Layout: managed thread id padded to 10 characters, short date, time with
            // milliseconds, the -I-, -W- or -E- tag, then the message.
            string str = string.Format("{0}> {1} {2}: {3} {4}", string.Format("{0}", Thread.CurrentThread.ManagedThreadId).PadRight(10), DateTime.Now.ToShortDateString(), DateTime.Now.ToString("HH:mm:ss.fff"), Log.LogLevel(level), message);
            streamWriter.WriteLine(str);
            streamWriter.Flush();
            Trace.WriteLine(str);
          }
        }
        catch (Exception ex)
        {
        }
      }
    }

    public static void Clean()
    {
      lock (Log._loglocker)
      {
        if (!File.Exists(Log.LogFileName))
          return;
        File.Delete(Log.LogFileName);
      }
    }

    private enum LOGLEVEL
    {
      INFO,
      WARNING,
      ERROR,
    }
  }
}
