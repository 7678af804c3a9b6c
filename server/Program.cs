namespace Valmebex.Communications.FTP.Http
{
    using System;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Starts the FTP-over-HTTP server: Program PORT PATH FTP-SERVER-URI [ALLOWED-FTP-SERVER-URI ...], until Ctrl+C.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returns 1 on a usage error and 0 after a Ctrl+C shutdown.
        /// </summary>
        public static int Main(string[] args)
        {
            // Flags such as -forceftpfallback are read by FtpClient itself.
            string[] values = args.Where(argument => !argument.StartsWith("-")).ToArray();

            // Counted after the dash flags are removed, so a flag never takes the place of port,
            // path or server.
            if (values.Length < 3)
            {
                Console.WriteLine("Usage: Valmebex.FtpOverHttp.Server <port> <path> <ftp server uri> [allowed ftp server uri ...] [-forceftpfallback]");
                return 1;
            }

            // Every value after the third becomes an allowed FTP server. An unparsable port or URI
            // throws here, before anything is started.
            FtpOverHttpServer server = Create(ushort.Parse(values[0]), values[1], new Uri(values[2]), values.Skip(3).Select(value => new Uri(value)).ToArray());
            ManualResetEvent stop = new ManualResetEvent(false);

            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling keeps the process alive, so Main can close the server itself instead
                // of being terminated.
                e.Cancel = true;
                stop.Set();
            };

            server.Start();
            server.WriteServerInformation(Console.Out);

            // Blocks the main thread. Requests are served on the listener's own thread until the
            // event is set.
            stop.WaitOne();
            server.Close();

            return 0;
        }

        /// <summary>
        /// Creates the server with its messages, requests and responses written to the console,
        /// and the other FTP servers that a request may name.
        /// </summary>
        public static FtpOverHttpServer Create(ushort port, string path, Uri ftpServer, params Uri[] allowedFtpServers)
        {
            FtpOverHttpServer server = new FtpOverHttpServer(path, port, ftpServer);
            server.AllowedFtpServers.AddRange(allowedFtpServers);

            server.MessageLog += (settings, state, dt, message) =>
            {
                Console.WriteLine("{0:HH:mm:ss} {1} {2}: {3}", dt, settings, state, message);
            };

            server.RequestReceived += (sender, e) =>
            {
                Console.WriteLine("Request: {0} {1} {2}", e.Request.HttpMethod, e.Request.Url, e.Request.Headers[Shared.COMMAND_HEADER]);
            };

            server.ResponseComplete += (sender, e) =>
            {
                Console.WriteLine("Response: {0} {1}", e.Succeeded ? "succeeded" : "failed", e.Response.Headers[Shared.REPLY_CODE_HEADER]);
            };

            return server;
        }
    }
}
