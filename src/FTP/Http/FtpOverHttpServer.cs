/*
 * Runs an HTTP listener that relays FTP commands. A request with method FTP carries the command,
 * its data direction and its expected reply codes in headers. The command goes out through an FTP
 * client session cached per FTP server, user and remote endpoint. The FTP reply code and message
 * come back as response headers, and any transferred data comes back as the body. A GET request
 * returns a plain-text status page. One background thread keeps an asynchronous accept pending.
 * Each request is handled on the accept callback, and Close stops the loop and closes every cached
 * client.
 */
namespace Valmebex.Communications.FTP.Http
{
    using Valmebex.Communications.FTP.Commands;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Threading;

    public class FtpOverHttpServer
    {
        public event FtpClient.MessageLogHandler MessageLog;
        public event EventHandler<HttpRequestArgs> RequestReceived;
        public event EventHandler<HttpResponseCompleteArgs> ResponseComplete;

        /// <summary>
        /// Start trims surrounding spaces and slashes from this value and puts it after the port in
        /// the listener prefix.
        /// </summary>
        public string Path { get; set; }

        public ushort Port { get; set; }

        /// <summary>
        /// The default FTP server, used when a request names no server or names one that is not in
        /// AllowedFtpServers.
        /// </summary>
        public Uri FtpServer { get; set; }

        /// <summary>
        /// The other FTP servers that a request may name in its FtpServerUri header.
        /// </summary>
        public List<Uri> AllowedFtpServers { get; private set; }

        public Boolean IsListening { get { return m_Listener != null && m_Listener.IsListening; } }

        private HttpListener m_Listener;

        /// <summary>
        /// Close sets this to end GetRequestLoop, and Start clears it.
        /// </summary>
        private Boolean m_Closed;

        /// <summary>
        /// Sessions keyed by GetCacheKey. GetClient and CloseClient work on this dictionary under a
        /// lock on it.
        /// </summary>
        private Dictionary<String, FtpClientCacheEntry> m_ClientCache = new Dictionary<string, FtpClientCacheEntry>();

        public FtpOverHttpServer(string path, ushort port, Uri ftpServer)
        {
            this.Path = path;
            this.Port = port;
            this.FtpServer = ftpServer;
            this.AllowedFtpServers = new List<Uri>();
        }

        public void Start()
        {
            String[] prefixes =
            {
                String.Format("http://+:{0}/{1}/", this.Port, this.Path.Trim().Trim('/'))
            }; 

            m_Listener = new HttpListener();
            // Basic authentication is needed because GetClient and GetCacheKey read the user name
            // and password from HttpListenerBasicIdentity.
            m_Listener.AuthenticationSchemes = AuthenticationSchemes.Basic;

            foreach (String prefix in prefixes)
            {
                m_Listener.Prefixes.Add(prefix);
            }

            m_Listener.Start();
            this.m_Closed = false;

            // The loop runs on its own thread, so Start returns as soon as the listener is up.
            new Thread(GetRequestLoop)
            {
                Name = "FTP-over-HTTP 'Get request' thread - " + prefixes[0]
            }
            .Start();
        }

        public void Restart()
        {
            this.Close();
            this.Start();
        }

        /// <summary>
        /// Keeps at most one BeginGetContext outstanding. The flag is set before each call and
        /// cleared in the callback, and the loop checks it every 100 ms to start the next accept.
        /// </summary>
        private void GetRequestLoop()
        {
            Boolean gettingRequest = false;

            while (!m_Closed)
            {
                if (!gettingRequest)
                {
                    gettingRequest = true;

                    m_Listener.BeginGetContext((res) =>
                    {
                        // The flag is cleared before the request is handled, so a new accept can
                        // begin while this request is still being processed.
                        gettingRequest = false;

                        HttpListenerContext context;

                        try
                        {
                            context = m_Listener.EndGetContext(res);
                        }
                        catch
                        {
                            // The listener was closed or restarted while waiting
                            return;
                        }
                        
                        ActOnRequest(context);
                    },
                    null);
                }

                // A new accept starts at most 100 ms after the previous one completed, and a Close
                // is noticed within the same delay.
                Thread.Sleep(100);
            }
        }

        public void Close()
        {
            // The flag is set first so that the loop stops issuing new accepts once the listener
            // is closed.
            this.m_Closed = true;
            this.m_Listener.Close();

            // Every cached client is closed, including any still in use by a request, and then the
            // cache is emptied.
            foreach (KeyValuePair<String, FtpClientCacheEntry> keyValue in this.m_ClientCache)
            {
                keyValue.Value.Client.Close();
            }

            m_ClientCache.Clear();
        }

        /// <summary>
        /// Builds a Custom command from three headers. Example: FtpCommand "RETR a.txt",
        /// FtpDataType "Read" and FtpExpectedCodes "FileStatusOK,DataConnectionAlreadyOpen" give a
        /// Read command that accepts 150 or 125. A missing header or an unknown name throws, and
        /// ActOnRequest's catch absorbs it.
        /// </summary>
        private FtpDataCommand CommandFromRequest(HttpListenerRequest request)
        {
            FtpDataType dataType = (FtpDataType)Enum.Parse(typeof(FtpDataType), request.Headers[Shared.DATA_TYPE_HEADER]);
            string commandPrefix = request.Headers[Shared.COMMAND_HEADER];
            List<FtpCodes> expectedCodes = new List<FtpCodes>();
            string[] codeNames = request.Headers[Shared.EXPECTED_CODES_HEADER].Split(',');

            foreach (string codeName in codeNames)
            {
                FtpCodes code = (FtpCodes)Enum.Parse(typeof(FtpCodes), codeName);
                expectedCodes.Add(code);
            }

            return new Custom(commandPrefix, dataType, expectedCodes.ToArray());
        }

        /// <summary>
        /// Raises RequestReceived, then serves the request by method: FTP relays a command and GET
        /// writes status text. Other methods get an empty response. The finally block always
        /// releases the session and closes the response.
        /// </summary>
        private void ActOnRequest(HttpListenerContext context)
        {
            FtpClient client = null;

            try
            {
                if (this.RequestReceived != null)
                {
                    this.RequestReceived(this, new HttpRequestArgs(context.Request));
                }

                Boolean succeeded = false;

                if (context.Request.HttpMethod == Shared.FTP_METHOD)
                {
                    // GetClient counts this use and connects, and CloseClient in the finally block
                    // releases the count.
                    client = GetClient(context);

                    FtpDataCommand command = CommandFromRequest(context.Request);
                    // One buffer serves both directions. For Write it holds the request body
                    // before sending, and whatever it holds after SendCommand is copied into the
                    // response body.
                    MemoryStream stream = new MemoryStream();
                    FtpReply reply = null;
                    // CopyStream rewinds the buffer to position 0, so SendCommand reads the upload
                    // from its first byte.
                    if (command.DataDirection == FtpDataType.Write) Shared.CopyStream(context.Request.InputStream, stream);

                    // The result is stored in succeeded as well as tested, because
                    // ResponseComplete reports it.
                    if (succeeded = client.SendCommand(command, stream))
                    {
                        reply = command.ActualResponse;
                    }
                    else
                    {
                        Exception exception = client.GetLastException();

                        // Only the status description changes, and the status code keeps its
                        // default.
                        HTTPStatusFromException(context.Response, exception);

                        if (exception is CommandFailedException)
                        {
                            reply = (exception as CommandFailedException).FtpReply;
                        }
                        else
                        {
                            // Failures other than a rejected reply are reported as code 421 with
                            // the exception's message.
                            reply = new FtpReply(FtpCodes.ServiceNotAvailable, exception.Message);
                        }
                    }

                    // Rewinds so that the response copy starts at the first byte of whatever the
                    // buffer now holds.
                    stream.Seek(0, SeekOrigin.Begin);

                    // The headers are set before the body is copied, because they cannot change
                    // once output has begun.
                    context.Response.Headers.Set(Shared.REPLY_CODE_HEADER, ((int)reply.Code).ToString());
                    // CR and LF are written as literal backslash sequences because header values
                    // cannot hold line breaks. A multi-line reply therefore arrives as one line.
                    context.Response.Headers.Set(Shared.REPLY_MSG_HEADER, reply.Message.Replace("\r", @"\r").Replace("\n", @"\n"));

                    Shared.CopyStream(stream, context.Response.OutputStream);

                    if (this.ResponseComplete != null)
                    {
                        this.ResponseComplete(this, new HttpResponseCompleteArgs(succeeded, context.Response));
                    }
                }
                else if (context.Request.HttpMethod == Shared.GET_METHOD)
                {
                    StreamWriter writer = new StreamWriter(context.Response.OutputStream);

                    WriteServerInformation(writer);
                    writer.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure, such as a bad header or a failed connect, is only written to the
                // console. The response is then closed with whatever status was already set.
                Console.WriteLine("An exception occured.");
                Console.WriteLine(ex.Message);
                Console.WriteLine("");
            }
            finally 
            {
                // Runs even after an exception, so the use taken in GetClient is always released.
                if (client != null)
                {
                    CloseClient(client);
                }

                try
                {
                    // Closing can throw, for example when the caller has gone away, and that is
                    // ignored.
                    context.Response.Close();
                }
                catch
                {
                }
            }
        }

        public void WriteServerInformation(TextWriter writer)
        {
            writer.WriteLine(String.Format("Valmebex Ftp-over-Http Server v{0}", Assembly.GetEntryAssembly().GetName().Version));
            writer.WriteLine("Listening on port " + this.Port);

            // Works on a snapshot of the sessions and lists only those that are still connected.
            FtpClientCacheEntry[] entries = this.m_ClientCache.Values.ToArray();

            if (entries.Length > 0)
            {
                writer.WriteLine();
                writer.WriteLine("Active sessions:");

                foreach (FtpClientCacheEntry entry in entries)
                {
                    if (entry.Client.IsConnected)
                    {
                        writer.WriteLine(entry.Client.Settings.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Builds the message, the inner exception's message and the stack trace, then raises
        /// MessageLog as an Error. It does nothing for a null exception or when no handler is
        /// attached.
        /// </summary>
        public void LogError(Exception exception, FtpClientSettings settings)
        {
            if (exception != null)
            {
                DateTime dt = DateTime.Now;

                StringBuilder sb = new StringBuilder();

                sb.AppendLine();
                sb.Append("--- ");
                sb.Append(DateTime.Now);
                sb.AppendLine(" EXCEPTION OCCURED ---");
                sb.AppendLine(exception.Message);
                sb.AppendLine();

                if (exception.InnerException != null)
                {
                    sb.AppendLine(exception.InnerException.Message);
                }

                sb.AppendLine();
                sb.AppendLine(exception.StackTrace);

                if (this.MessageLog != null)
                {
                    this.MessageLog(settings, FtpClient.MessageState.Error, dt, sb.ToString());
                }
            }
        }

        /// <summary>
        /// Under the cache lock this picks the FTP server, finds or creates the session for the
        /// key, counts one more use and connects. The FtpServerUri header switches servers only
        /// when it parses as an absolute URI equal to an entry in AllowedFtpServers. Any other
        /// value silently falls back to FtpServer.
        /// </summary>
        private FtpClient GetClient(HttpListenerContext context)
        {
            lock (m_ClientCache)
            {
                FtpClient client = null;
                FtpClientCacheEntry cacheEntry = null;

                Uri ftpServerUri = this.FtpServer;

                if (context.Request.Headers[Shared.SERVERURI_HEADER] != null)
                {
                    Uri requestedServerUri = null;

                    if (Uri.TryCreate(context.Request.Headers[Shared.SERVERURI_HEADER], UriKind.Absolute, out requestedServerUri) && this.AllowedFtpServers.Contains(requestedServerUri))
                    {
                        ftpServerUri = requestedServerUri;
                    }
                }

                String cacheKey = GetCacheKey(context, ftpServerUri);

                if (m_ClientCache.ContainsKey(cacheKey))
                {
                    cacheEntry = m_ClientCache[cacheKey];
                    client = cacheEntry.Client;
                }
                else
                {
                    // A new session uses the HTTP Basic user name and password as its FTP
                    // credentials.
                    client = new FtpClient(new FtpClientSettings(ftpServerUri.ToString(),
                        new NetworkCredential((context.User.Identity as HttpListenerBasicIdentity).Name,
                        (context.User.Identity as HttpListenerBasicIdentity).Password)));

                    client.Settings.SoftwareName = "Valmebex Ftp-over-Http Server";

                    cacheEntry = new FtpClientCacheEntry(client);
                    m_ClientCache.Add(cacheKey, cacheEntry);
                }

                cacheEntry.UseCount++;
                // A handler is added on every call and removed once in CloseClient, so there is
                // one subscription per active use.
                client.MessageLog += new FtpClient.MessageLogHandler(client_MessageLog);
                // Connect is called on every request, including for a client taken from the cache.
                client.Connect();

                return client;
            }
        }

        /// <summary>
        /// Decrements the use count of the entry that holds this client. The same pass removes
        /// every entry with no users whose client is disconnected, whether it is this client or
        /// another. A connected idle client stays cached for the next request with the same key.
        /// </summary>
        private void CloseClient(FtpClient client)
        {
            client.MessageLog -= new FtpClient.MessageLogHandler(client_MessageLog);

            lock (m_ClientCache)
            {
                // Iterates over a copy so that entries can be removed inside the loop.
                foreach (KeyValuePair<String, FtpClientCacheEntry> keyValue in m_ClientCache.ToArray())
                {
                    if (keyValue.Value.Client == client)
                    {
                        keyValue.Value.UseCount--;
                    }

                    // Drop the sessions that no request uses and whose FTP connection has ended
                    if (keyValue.Value.UseCount == 0 && !keyValue.Value.Client.IsConnected)
                    {
                        m_ClientCache.Remove(keyValue.Key);
                    }
                }
            }
        }

        private String GetCacheKey(HttpListenerContext context, Uri ftpServerUri)
        {
            return String.Format("{0}_{1}_{2}", ftpServerUri,
                (context.User.Identity as HttpListenerBasicIdentity).Name,
                context.Request.RemoteEndPoint.ToString());
        }

        private void HTTPStatusFromException(HttpListenerResponse response, Exception exception)
        {
            response.StatusDescription = exception.Message;
        }

        /// <summary>
        /// Forwards each client log message unchanged to this server's MessageLog subscribers.
        /// </summary>
        private void client_MessageLog(FtpClientSettings settings, FtpClient.MessageState state, DateTime dt, string message)
        {
            if (this.MessageLog != null)
            {
                this.MessageLog(settings, state, dt, message);
            }
        }
    }

    /// <summary>
    /// Raised with the raw request before any processing, for every method.
    /// </summary>
    public class HttpRequestArgs : EventArgs
    {
        public HttpListenerRequest Request { get; private set; }

        public HttpRequestArgs(HttpListenerRequest request)
        {
            this.Request = request;
        }
    }

    /// <summary>
    /// Succeeded is false when SendCommand reported failure, even though the response is still
    /// sent.
    /// </summary>
    public class HttpResponseCompleteArgs : EventArgs
    {
        public Boolean Succeeded { get; private set; }

        public HttpListenerResponse Response { get; private set; }

        public HttpResponseCompleteArgs(Boolean succeeded, HttpListenerResponse response)
        {
            this.Succeeded = succeeded;
            this.Response = response;
        }
    }
}
