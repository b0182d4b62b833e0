/*
 * Routes licensing diagnostics to the sink from LogSinkProvider.GetLog when that sink reports
 * IsTotalAgility. Otherwise messages go to System.Diagnostics.Trace and to the event log through
 * SAEventLogger at the matching level. A separate file path, active only when SAKdbLog is enabled,
 * appends timestamped lines to a text file in the same folder as SAKdbLog's file.
 */
using System;
using System.Diagnostics;
using Galtarix.SAL.Common;
using System.IO;

namespace Galtarix.Licensing
{
    /// <summary>
    /// A collection of useful functions for the best and worse of programmers
    /// </summary>
    internal class Logger
    {
        public static void Log(Exception ex)
        {
            Log(LogType.Error, ex, ex.Message);
        }

        public static void Log(LogType logType, string message)
        {
            Log(logType, null, message);
        }

        public static void Log(LogType logType, Exception exception, string message)
        {
            AgilityLogSink oLogger = LogSinkProvider.GetLog();
            if (oLogger.IsTotalAgility)
            {
                oLogger.Log(logType, exception, message);
                return;
            }

            // The concatenation appends the exception's ToString text. A null exception adds
            // nothing, so the message stays unchanged.
            message = message + exception;

            switch (logType)
            {
                case LogType.Info:
                    {
                        Trace.TraceInformation(message);
                        SAEventLogger.WriteToEventLog(message, EventLogEntryType.Information);
                        break;
                    }
                case LogType.Warning:
                    {
                        Trace.TraceWarning(message);
                        SAEventLogger.WriteToEventLog(message, EventLogEntryType.Warning);
                        break;
                    }
                case LogType.Error:
                    {
                        Trace.TraceError(message);
                        SAEventLogger.WriteToEventLog(message, EventLogEntryType.Error);
                        break;
                    }
                // Debug messages skip Trace and go to the event log as Information entries.
                case LogType.Debug:
                    {
                        SAEventLogger.WriteToEventLog(message, EventLogEntryType.Information);
                        break;
                    }
            }
        }

        public static void WriteToLogFile(string sMessage, string fileToLog = @"C:\LicLog.txt")
        {
            using (new SAKdbLog())
            {
                // File logging is skipped unless SAKdbLog is enabled and has a file name. The
                // output file is KLicLogger.txt in that file's folder.
                if (SAKdbLog.Enabled && !String.IsNullOrEmpty(SAKdbLog.FileName))
                {
                    var logFolder = Path.GetDirectoryName(SAKdbLog.FileName);
                    if (!string.IsNullOrEmpty(logFolder))
                    {
                        var logFile = Path.Combine(logFolder, "KLicLogger.txt");
                        if (!string.IsNullOrEmpty(logFile))
                            AppendLogLine(sMessage, logFile);
                    }
                }
            }
        }

        public static string AppendLogLine(string sMessage, string fileToLog = @"C:\LicLog.txt")
        {
            // The line holds the local time, a colon and CRLF, then the message.
            string sLine = string.Format("{0}:\r\n{1}", DateTime.Now, sMessage);
            // Any failure to open or write the file is swallowed, so logging never throws to the
            // caller. The formatted line is returned whether or not it was written.
            try
            {
                using (StreamWriter w = File.AppendText(fileToLog))
                {
                    w.WriteLine(sLine);
                }
            }
            catch (Exception)
            {
                /* Eat anything/everything from here on out. */
            }

            return sLine;
        }

        /// <summary>
        /// Arbitrary log level.
        /// </summary>
        public enum LogType
        {
            Debug = 0,
            Info = 1,
            Warning = 2,
            Error = 3
        }
    }
}
