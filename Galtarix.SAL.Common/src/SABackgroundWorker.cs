using System;
using System.Threading;

namespace Galtarix.SAL.Common
{
  /// <summary>
  /// Runs DoWork on a background thread once per polling interval until Stop; an exception from
  /// a pass goes to HandleException and the next pass still runs.
  /// </summary>
  public abstract class SABackgroundWorker
  {
    protected readonly TimeSpan m_oPollingInterval;
    private readonly ManualResetEvent m_oStop = new ManualResetEvent(false);
    private Thread m_oThread;

    protected SABackgroundWorker(TimeSpan oPollingInterval)
    {
      m_oPollingInterval = oPollingInterval;
    }

    public void Start()
    {
      m_oStop.Reset();
      m_oThread = new Thread(Run) { IsBackground = true, Name = GetBackgroundThreadName() };
      m_oThread.Start();
    }

    /// <summary>
    /// Asks the thread to stop and waits for the pass it is in to end.
    /// </summary>
    public void Stop()
    {
      m_oStop.Set();
      if (m_oThread != null)
      {
        m_oThread.Join();
        m_oThread = null;
      }
    }

    protected bool GetIsStopping()
    {
      return m_oStop.WaitOne(0);
    }

    /// <summary>
    /// One pass; returns whether it left work behind.
    /// </summary>
    protected abstract bool DoWork();

    protected abstract void HandleException(Exception exception);

    protected abstract string GetBackgroundThreadName();

    private void Run()
    {
      do
      {
        try
        {
          DoWork();
        }
        catch (Exception exception)
        {
          HandleException(exception);
        }
      }
      while (!m_oStop.WaitOne(m_oPollingInterval));
    }
  }
}
