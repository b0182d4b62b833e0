using System;

namespace Galtarix.Licensing
{
	/// <summary>
	/// The log of the hosting platform. No TotalAgility host is here, so Logger writes to trace and the event log.
	/// </summary>
	internal static class LogSinkProvider
	{
		private static readonly AgilityLogSink Sink = new AgilityLogSink();

		internal static AgilityLogSink GetLog()
		{
			return Sink;
		}
	}

	internal class AgilityLogSink
	{
		internal bool IsTotalAgility
		{
			get { return false; }
		}

		internal void Log(Logger.LogType logType, Exception exception, string message)
		{
			System.Diagnostics.Trace.WriteLine(logType + ": " + message + exception);
		}
	}
}
