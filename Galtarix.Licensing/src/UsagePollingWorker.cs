/*
 * Runs as a background worker that calls CacheEntry.HasPendingUsage, which runs
 * BackupCacheToTablesOnTerminate on every cache entry. It repeats while some entry reports pending
 * usage and no stop has been requested, and exceptions go to Logger.
 */
using System;
using System.Diagnostics;
using Galtarix.SAL.Common;

namespace Galtarix.Licensing
{
    class UsagePollingWorker : SABackgroundWorker
    {
        int m_instanceId;
        public UsagePollingWorker(TimeSpan oPollingInterval, int instanceId)
            : base(oPollingInterval)
        {
            this.m_instanceId = instanceId;
        }

        protected override bool DoWork()
        {
            bool bWeFoundSomethingToDo;

            // The loop condition uses &, so GetIsStopping is evaluated on every pass. The loop
            // exits once a pass finds nothing pending or a stop is requested.
            do
            {
                Stopwatch stopwatch = new Stopwatch();
                stopwatch.Start();
                bWeFoundSomethingToDo = CheckCachedLicenses();
                stopwatch.Stop();

                if (bWeFoundSomethingToDo)
                {
                    // if the thread is suppossed to stop then we don't need to check the cache.
                    if (GetIsStopping())
                    {
                        Logger.Log(Logger.LogType.Debug, string.Format(SharedData.Properties.Resources.ThreadStopInvokedExitThread, GetType().Name));
                    }
                    else if (stopwatch.Elapsed > m_oPollingInterval)
                    {
                        // This is reached when a pass that found work took longer than the polling
                        // interval, for example a 7-second pass against a 5-second interval.
                        VolumeUsageMonitor.WriteLog();
                    }
                }
            }
            // SCR#36242
            while (!GetIsStopping() & bWeFoundSomethingToDo);

            return bWeFoundSomethingToDo;
        }

        /// <summary>
        /// Use clone item of the CacheManager to avoid collection accessing errors
        /// </summary>
        /// <returns></returns>
        private static bool CheckCachedLicenses()
        {
            return CacheEntry.HasPendingUsage();
        }

        protected override void HandleException(Exception exception)
        {
            Logger.Log(exception);
        }

        protected override string GetBackgroundThreadName()
        {
            // The instance id in the thread name lets workers for different instances be told
            // apart.
            return $"Background Cache Updater thread - {m_instanceId}";
        }
    }
}
