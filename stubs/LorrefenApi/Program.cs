// Stand-in for the Lorrefen API server (not available here): the command-line start.
// Usage: mono LorrefenApi.exe [port] [accounts.json]  (defaults: 8765, accounts.json beside the exe).
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Lorrefen.Stubs.LorrefenApi
{
    /// <summary>
    /// Starts <see cref="ApiServer"/> on 127.0.0.1 and serves until Ctrl+C or the process is ended.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8765;
            if (args.Length > 0 && !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
            {
                Console.Error.WriteLine("usage: LorrefenApi.exe [port] [accounts.json]");
                return 2;
            }
            string accounts = args.Length > 1
                ? args[1]
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "accounts.json");

            ManualResetEvent stop = new ManualResetEvent(false);
            using (ApiServer server = new ApiServer(accounts))
            {
                server.Start(port);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                Console.WriteLine("Lorrefen API stand-in listening on " + server.BaseUrl + "/ (accounts: "
                    + Path.GetFullPath(accounts) + ")");
                stop.WaitOne();
            }
            return 0;
        }
    }
}
