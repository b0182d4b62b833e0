/*
 * Picks a command set by the first argument, passes the second as the command and the rest as its
 * arguments, and returns that command's exit code. It returns 2 for too few arguments, an unknown
 * set or a missing argument, and 1 for any other exception.
 */
using System;
using System.Linq;

namespace Host
{
    /// <summary>
    /// Does the host application's part for the connectors and libraries: each command calls one
    /// of their jobs and prints what comes back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the thread that runs the documentum
        /// settings sheet.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Host.exe <box|otrest|documentum|gdrive|licensing> <command> [arguments]");
                return 2;
            }
            string[] rest = args.Skip(2).ToArray();
            try
            {
                switch (args[0])
                {
                    case "box":
                        return BoxCommands.Run(args[1], rest);
                    case "otrest":
                        return OTRestCommands.Run(args[1], rest);
                    case "documentum":
                        return DocumentumCommands.Run(args[1], rest);
                    case "gdrive":
                        return GoogleDriveCommands.Run(args[1], rest);
                    case "licensing":
                        return LicensingCommands.Run(args[1], rest);
                }
            }
            catch (IndexOutOfRangeException)
            {
                // A required argument missing from rest throws IndexOutOfRangeException inside a
                // command, reported here rather than as a general error.
                Console.Error.WriteLine("missing argument for " + args[0] + " " + args[1]);
                return 2;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.GetType().Name + ": " + e.Message);
                return 1;
            }
            Console.Error.WriteLine("unknown command: " + string.Join(" ", args.Take(2)));
            return 2;
        }
    }
}
