// Stand-in for an OpenText Content Server REST API v1 server: the console start.
//
// Settings (environment): CS_REST_DATA = the data folder (default <temp>/cs-rest, created when missing),
// CS_REST_PORT = the port on 127.0.0.1 (default 8480). Prints the base URL and runs until killed (Ctrl+C
// stops it cleanly); with the argument --until-enter it stops when a line is read or stdin closes.

using System;
using System.IO;
using System.Threading;

namespace ContentServerRest
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dataFolder = Environment.GetEnvironmentVariable("CS_REST_DATA");
            if (string.IsNullOrEmpty(dataFolder))
            {
                dataFolder = Path.Combine(Path.GetTempPath(), "cs-rest");
            }
            string portText = Environment.GetEnvironmentVariable("CS_REST_PORT");
            int port = 8480;
            if (!string.IsNullOrEmpty(portText) && (!int.TryParse(portText, out port) || port <= 0 || port > 65535))
            {
                Console.Error.WriteLine("CS_REST_PORT is not a port number: " + portText);
                return 2;
            }
            Directory.CreateDirectory(dataFolder);

            using (var server = new Server(dataFolder, port))
            {
                server.Start();
                Console.WriteLine(server.BaseUrl);
                Console.WriteLine("data folder: " + Path.GetFullPath(dataFolder));
                if (Array.IndexOf(args, "--until-enter") >= 0)
                {
                    Console.WriteLine("Press Enter to stop.");
                    Console.ReadLine();
                }
                else
                {
                    var stop = new ManualResetEvent(false);
                    Console.CancelKeyPress += (sender, e) =>
                    {
                        e.Cancel = true;
                        stop.Set();
                    };
                    stop.WaitOne();
                }
            }
            return 0;
        }
    }
}
