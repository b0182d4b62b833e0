/*
 * Runs otrest commands in three stages: check-install needs no URL, and test-url and guess-url
 * work on the URL and credentials alone. Every other command builds an OTREST client, with ping
 * called before Init and the rest after it. Node ids are parsed from the fourth argument.
 */
using System;
using System.Diagnostics;
using EC;

namespace Host
{
    /// <summary>
    /// otrest commands: the Content Server REST client's jobs, as
    /// otrest &lt;command&gt; &lt;url&gt; &lt;user&gt; &lt;password&gt; [arguments].
    /// </summary>
    internal static class OTRestCommands
    {
        public static int Run(string command, string[] a)
        {
            if (command == "check-install")
            {
                // SourceLevels.All with a console listener sends every trace message CheckInstall
                // writes to the console.
                var log = new TraceSource("Host", SourceLevels.All);
                log.Listeners.Add(new ConsoleTraceListener());
                Console.WriteLine(Utils.CheckInstall(log, 1));
                return 0;
            }
            string url = a[0];
            switch (command)
            {
                case "test-url":
                    Console.WriteLine(Utils.TestUrl(url, a[1], a[2]));
                    return 0;
                case "guess-url":
                    // TestAndGuessUrl runs before url is read for printing, so the second column
                    // is the address as the call may have rewritten it.
                    Console.WriteLine(Utils.TestAndGuessUrl(ref url, a[1], a[2]) + "\t" + url);
                    return 0;
            }
            var api = new OTREST(url, a[1], a[2]);
            if (command == "ping")
            {
                Console.WriteLine(api.Ping());
                return 0;
            }
            // Init comes after the ping case, so ping is answered without it.
            api.Init();
            switch (command)
            {
                case "whoami":
                    User user = api.GetCurrentUser();
                    Console.WriteLine(user.ID + "\t" + user.Name);
                    return 0;
                case "name":
                    Console.WriteLine(api.GetNodeName(int.Parse(a[3])));
                    return 0;
                case "reserver":
                    Console.WriteLine(api.GetReserver(int.Parse(a[3])));
                    return 0;
                case "checkout":
                    Console.WriteLine(api.CheckOut(int.Parse(a[3])));
                    return 0;
                case "checkin":
                    api.CheckIn(int.Parse(a[3]));
                    // Reads the reserver again after check-in to show the result.
                    Console.WriteLine("reserver now " + api.GetReserver(int.Parse(a[3])));
                    return 0;
                case "download":
                    api.Download(int.Parse(a[3]), a[4]);
                    Console.WriteLine("saved " + a[4]);
                    return 0;
                case "download-version":
                    // The fifth argument is parsed as a second number and the sixth is the
                    // destination path.
                    api.DownloadVersion(int.Parse(a[3]), int.Parse(a[4]), a[5]);
                    Console.WriteLine("saved " + a[5]);
                    return 0;
            }
            Console.Error.WriteLine("unknown otrest command: " + command);
            return 2;
        }
    }
}
