using Valmebex.Communications.FTP.Commands;
using Valmebex.Communications.FTP.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Valmebex.Communications.FTP
{
    public class FtpClient
    {
        #region Custom Objects

        public delegate void MessageLogHandler(FtpClientSettings settings, MessageState state, DateTime dt, string message);

        public delegate void FileProgressHandler(string filename, int currentbytes, int totalbytes, TimeSpan timetaken);

        public delegate void TransferProgressCallback(int currentbytes, TimeSpan timetaken);

        public enum MessageState
        {
            Command,
            Response,
            Status,
            Error,
            Data
        }

        /// <summary>
        /// Bundles the RETR arguments so they can be passed to FtpRetry as one value.
        /// </summary>
        private class RETRStreamArgs
        {
            public string Directory { get; private set; }

            public string Filename { get; private set; }

            public Stream OutputStream { get; private set; }

            public RETRStreamArgs(string path, string fileName, Stream outputStream)
            {
                Directory = path;
                Filename = fileName;
                OutputStream = outputStream;
            }
        }

        private class STORStreamArgs
        {
            public string DestinationPath { get; private set; }

            public Stream Source { get; private set; }

            public STORStreamArgs(string destinationPath, Stream source)
            {
                Source = source;
                DestinationPath = destinationPath;
            }
        }

        public event FileProgressHandler UploadProgress;
        public event FileProgressHandler DownloadProgress;

        #endregion Custom Objects

        public event MessageLogHandler MessageLog;

        public bool ReconnectOnDataConnectionFailure { get; set; }

        public const char DIRECTORY_SEPERATOR = '/';

        private FtpClientSettings m_FtpClientSettings;
        private TcpClient m_ctrlClient;
        private StreamReader m_ctrlStreamReader;
        private StreamWriter m_ctrlStreamWriter;
        private TcpClient m_DataClient;
        private TcpListener m_DataListener;
        private X509Certificate m_SslServerCertificate = null;

        /// <summary>
        /// Milliseconds, applied to reads and writes on the control stream and on every data
        /// stream.
        /// </summary>
        private int m_intTimeout = 15000;
        /// <summary>
        /// lockConnection guards whole operations, a command plus its data transfer. lockRead
        /// guards one command and reply on the control stream. Both are reentrant on the same
        /// thread.
        /// </summary>
        private object lockRead = new object();
        private object lockConnection = new object();

        private FEAT m_serverFeatures = new FEAT();

        private PWD m_WorkingDir = new PWD();

        protected Exception GlobalFtpException = new Exception();

        private int m_intMaxRetries = 3;
        private int m_intOnce = 1;

        /// <summary>
        /// True while ReconnectInFallbackMode probes a candidate port; it blocks setting and acting
        /// on the fallback flag.
        /// </summary>
        private bool m_IsTestingFallback;

        #region Active nat support

        private string m_ExternalIP;
        private DateTime m_LastExternalIPCheck = DateTime.Now;

        #endregion Active nat support

        private IPAddress m_ResolvedServerAddress;

        #region Active mode port behaviour

        /// <summary>
        /// Used only for ActiveModePort.PortRange.
        /// </summary>
        private Random m_PortRandomiser = new Random(DateTime.Now.Millisecond);
        #endregion Active mode port behaviour

        #region EPSV Fallback
        /// <summary>
        /// Port ranges to use as fallbacks as a last resort.
        /// </summary>
        private int[] m_KnownFallbackPorts = new int[]
        {
            2000, 2691, 5000, 2006, 2007, 2027, 2027, 2028, 2029, 2030, 2031, 2032,
            2067, 2068, 2069, 2070, 2071, 2575, 2576, 2582, 2615, 2616, 2617, 2618,
            4999
        };

        /// <summary>
        /// The end is exclusive in Random.Next, so random fallback ports run from 2000 to 4999.
        /// </summary>
        private int m_KnownFallbackRangeStart = 2000;
        private int m_KnownFallbackRangeEnd = 5000;

        /// <summary>
        /// Set by -forceftpfallback; it makes SetupDataConnection fail every passive connect.
        /// </summary>
        private bool m_ForceFallbackMode;
        /// <summary>
        /// True when data connections use active mode because passive failed; every Connect clears
        /// it.
        /// </summary>
        private bool m_IsFallbackMode;
        /// <summary>
        /// Set when a passive data connect fails; the public callers then reconnect in active mode
        /// and retry once.
        /// </summary>
        private bool m_RequiresReconnectAndFallback;
        #endregion EPSV Fallback

        public string WorkingDirectory
        {
            get { return m_WorkingDir.CurrentDirectory; }
        }

        public FtpClientSettings Settings
        {
            get
            {
                return m_FtpClientSettings;
            }
        }

        //Server name or IP without the scheme prefix, for the socket and the certificate check
        private string ServerNameOrIP
        {
            get { return m_FtpClientSettings.ServerName.Replace("ftp://", "").Trim('/'); }
        }

        public FtpClient(FtpClientSettings a_FtpServerSetup)
        {
            // On by default: a CantOpenDataConnection reply drops the control connection, so the
            // next command reconnects.
            ReconnectOnDataConnectionFailure = true;
            m_FtpClientSettings = a_FtpServerSetup;

            if (m_FtpClientSettings == null)
            {
                throw new Exception("Empty Settings");
            }

            //If user passed command line flag forcing fallback, go into fallback mode
            foreach (string args in Environment.GetCommandLineArgs())
            {
                // The exact argument -forceftpfallback in the process command line turns this on
                // for every client in the process.
                if (args == "-forceftpfallback")
                {
                    m_ForceFallbackMode = true;
                }
            }
        }

        ~FtpClient()
        {
            CloseControlStreams();
        }

        public virtual bool Connect(int sourcePort = 0)
        {
            // Both fallback flags are cleared on every Connect, including the reconnects made by
            // ReconnectInFallbackMode, which sets m_IsFallbackMode again after Connect returns.
            m_IsFallbackMode = false;
            m_RequiresReconnectAndFallback = false;

            lock (lockConnection)
            {
                if (IsConnected)
                {
                    FireMessageLog(MessageState.Status, Language.srAlreadyConnected);
                    return true;
                }

                bool connected = true;
                try
                {
                    // Ssl3 here only marks implicit mode: connect to SSLPort and run the handshake
                    // before the greeting. The handshake itself always offers TLS 1.2 only (see
                    // SetupSecureConnection), whatever this setting says.
                    int port = CheckSecurity(System.Net.SecurityProtocolType.Ssl3) ? m_FtpClientSettings.SSLPort : m_FtpClientSettings.Port;

                    //Bind the local end point of the control connection to the requested source port
                    m_ResolvedServerAddress = ResolveServerIP(ServerNameOrIP);
                    // The local end is bound to the wildcard address of the server's family, so an
                    // IPv6 server gets an IPv6 socket. sourcePort 0 lets the OS choose;
                    // ReconnectInFallbackMode passes fixed ports here.
                    m_ctrlClient = new TcpClient(new IPEndPoint(m_ResolvedServerAddress.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, sourcePort));
                    // Connects by name, not by m_ResolvedServerAddress; the resolved address only
                    // picks the socket family.
                    m_ctrlClient.Connect(ServerNameOrIP, port);

                    // In implicit mode the socket is secured before the greeting is read, so the
                    // GetReply below already reads through TLS.
                    if (CheckSecurity(System.Net.SecurityProtocolType.Ssl3))
                        SetupSecureConnection(m_ctrlClient.GetStream(), true);
                    else
                        SetupControlConnection();

                    if (GetReply().Code == FtpCodes.ServiceReady)
                    {
                        //Get list of server features and determine if the desired security option is available
                        connected = SendCommand(m_serverFeatures, true);

                        if (CheckSecurity(System.Net.SecurityProtocolType.Tls))
                        {
                            AUTH authCommand = new AUTH(System.Net.SecurityProtocolType.Tls);
                            // AUTH is sent only when FEAT lists it; otherwise the login continues
                            // on the unsecured control channel.
                            if (m_serverFeatures.Features.Contains(authCommand.ToString()))
                            {
                                //Enable SSL
                                bool securedCommandChannel = connected = SendCommand(authCommand, true);
                                //If the command was successful, then setup the secure connection and send username/password over ssl
                                if (securedCommandChannel)
                                    //Prepare for security
                                    SetupSecureConnection(m_ctrlClient.GetStream(), true);
                            }
                        }

                        bool PasswordRequired;
                        // USER and PASS follow AUTH so the credentials go over TLS when it was
                        // negotiated. PasswordRequired stays true unless USER succeeds and says
                        // otherwise.
                        if (connected = USER(m_FtpClientSettings.Credentials.UserName, out PasswordRequired))
                        {
                            if (PasswordRequired)
                            {
                                connected = PASS(m_FtpClientSettings.Credentials.Password);
                            }

                            if (connected)
                            {
                                // PBSZ and PROT are sent only after login. They are what the TLS
                                // wrap of every data stream in RetrieveData and SendData relies
                                // on.
                                if (m_FtpClientSettings.UseSecurity)
                                {
                                    //After user is authenticated, set protection paramters
                                    connected = SetProtectionParameters();
                                }

                                //Indicate client type to server and get working directory
                                if (m_serverFeatures.Features.Contains("CLNT") && connected)
                                {
                                    connected = CLNT();
                                }

                                if (connected)
                                {
                                    //Typically this is only required on reconnect, but some servers (ProFTPd in particular)
                                    //don't initialize a binary connection by default - so especially if TLS is used we should
                                    //ensure our connection type is binary regardless.
                                    if ((connected = TYPE(Commands.TYPE.TransferProtocol.I)))
                                    {
                                        connected = PWD();
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        connected = false;
                    }
                }
                catch (System.Security.Authentication.AuthenticationException ex)
                {
                    connected = false;
                    GlobalFtpException = ex;
                    FireMessageLog(MessageState.Error, ex.Message);
                }
                catch (Exception ex)
                {
                    connected = false;
                    GlobalFtpException = ex;
                    FireMessageLog(MessageState.Error, ex.Message);
                }

                if (connected)
                {
                    FireMessageLog(MessageState.Status, string.Format("{0} ({1})", Language.srConnectedToServer, m_FtpClientSettings.ServerName));
                }
                else
                {
                    FireMessageLog(MessageState.Status, string.Format("{0} ({1})", Language.srFailedToConnect, m_FtpClientSettings.ServerName));
                    // Any failure drops the control connection, so IsConnected reports false and
                    // the next SendCommand reconnects.
                    CloseControlStreams();
                }

                return connected;
            }
        }

        public Exception GetLastException()
        {
            return GlobalFtpException;
        }

        public virtual bool IsConnected
        {
            get
            {
                if (m_ctrlClient == null)
                {
                    return false;
                }

                // Poll with SelectRead and zero wait is true both when bytes are waiting and when
                // the peer has closed. A peek that returns 0 bytes tells the two apart without
                // consuming any reply data.
                if (m_ctrlClient.Client.Poll(0, System.Net.Sockets.SelectMode.SelectRead))
                {
                    var buff = new byte[1];
                    try
                    {
                        if (m_ctrlClient.Client.Receive(buff, SocketFlags.Peek) == 0)
                        {
                            return false;
                        }
                    }
                    catch
                    {
                        return false;
                    }
                    return true;
                }

                // No pending data and no close seen counts as connected.
                return true;
            }
        }

        #region Directory Existence

        /// <summary>
        /// Returns true if the directory currently exists on the server
        /// </summary>
        /// <param name="directoryPath">Path of the directory on the server, including the directory name itself</param>
        /// <returns>True if the directory exists, false otherwise.</returns>
        public bool CheckDirectoryExists(string directoryPath)
        {
            // Splits off the last segment: "/a/b/c/" gives directoryName "c" and path "/a/b/". The
            // parent is listed and the entry is looked up in it.
            directoryPath = directoryPath.TrimEnd('/');
            string directoryName = directoryPath.Substring(directoryPath.LastIndexOf('/') + 1).Trim('/');
            string path = directoryPath.Remove(directoryPath.LastIndexOf('/') + 1);

            List<FtpStorage> results = new List<FtpStorage>();

            //List the containing directory on the server
            if (!ListDirectory(path, out results))
            {
                return false;
            }

            //No results means nothing is in this directory, nor does the directory even exist.
            if (results.Count == 0)
            {
                return false;
            }

            //Check the name of each entry in the listing against the name of the directory.
            foreach (FtpStorage entry in results)
            {
                // Matches on name only, case-sensitively; the entry type is not checked.
                if (entry.Name == directoryName)
                {
                    return true;
                }
            }
            return false;
        }

        #endregion Directory Existence

        #region Change Settings

        /// <summary>
        /// Changes Ftp Client settings and closes the connection if open.
        /// </summary>
        public void ChangeSettings(FtpClientSettings settings)
        {
            // The open connection belongs to the old settings, so it is closed before they are
            // replaced.
            if (IsConnected)
            {
                Close();
            }
            m_FtpClientSettings = settings;
        }

        #endregion Change Settings

        #region List Directory

        /// <summary>
        /// Return an unparsed directory listing for the specified directory
        /// </summary>
        /// <param name="relativeDirectoryPath"></param>
        /// <param name="listing"></param>
        /// <returns></returns>
        public bool ListDirectoryRaw(string a_strDirectory, out string listing, out DirectoryListingType listingType)
        {
            bool success = true;
            listingType = DirectoryListingType.Unknown;

            lock (lockConnection)
            {
                object rawListing = null;
                // MLSD is used only when FEAT advertised it; otherwise LIST is used, and
                // listingType tells the caller which format to parse.
                if (m_serverFeatures.Features.Contains(new MLSD(string.Empty).CommandPrefix))
                {
                    listingType = DirectoryListingType.MLSD;
                    success = FtpRetry.Times(m_intOnce).Do(MLSDRaw, out rawListing, a_strDirectory);
                }
                else
                {
                    listingType = DirectoryListingType.LIST;
                    success = FtpRetry.Times(m_intOnce).Do(LISTRaw, out rawListing, a_strDirectory);
                }

                listing = (string)rawListing;
            }

            // Retries once in active mode after a passive data connection failed.
            // m_IsTestingFallback is set while ReconnectInFallbackMode probes with a listing, so
            // the probe cannot start another fallback.
            if (!m_IsTestingFallback && !success && m_RequiresReconnectAndFallback)
            {
                if (ReconnectInFallbackMode())
                {
                    success = ListDirectoryRaw(a_strDirectory, out listing, out listingType);
                }
            }

            return success;
        }

        /// <summary>
        /// Return an unparsed directory listing for the current directory
        /// </summary>
        /// <param name="listing"></param>
        /// <returns></returns>
        public bool ListDirectoryRaw(out string listing, out DirectoryListingType listingType)
        {
            bool success = true;
            listingType = DirectoryListingType.Unknown;

            lock (lockConnection)
            {
                object rawListing = null;
                if (m_serverFeatures.Features.Contains(new MLSD(string.Empty).CommandPrefix))
                {
                    listingType = DirectoryListingType.MLSD;
                    success = FtpRetry.Times(m_intOnce).Do(MLSDRaw, out rawListing, m_WorkingDir.CurrentDirectory);
                }
                else
                {
                    listingType = DirectoryListingType.LIST;
                    success = FtpRetry.Times(m_intOnce).Do(LISTRaw, out rawListing, m_WorkingDir.CurrentDirectory);
                }

                listing = (string)rawListing;
            }

            // The same single active-mode retry as above, for the current directory.
            if (!m_IsTestingFallback && !success && m_RequiresReconnectAndFallback)
            {
                if (ReconnectInFallbackMode())
                {
                    success = ListDirectoryRaw(m_WorkingDir.CurrentDirectory, out listing, out listingType);
                }
            }

            return success;
        }

        public virtual bool ListDirectory<TStorageType>(string a_strDirectory, out List<TStorageType> a_ftpListDetails) where TStorageType : FtpStorage
        {
            bool success = true;
            lock (lockConnection)
            {
                IEnumerable<TStorageType> results = null;
                if (m_serverFeatures.Features.Contains(new MLSD(string.Empty).CommandPrefix))
                {
                    success = MLSD(out results, a_strDirectory);
                }
                else
                {
                    success = LIST(out results, a_strDirectory);
                }

                // MLSD and LIST both hand back a List, so this cast holds.
                a_ftpListDetails = (List<TStorageType>)results;
            }

            // The same single active-mode retry as in ListDirectoryRaw.
            if (!m_IsTestingFallback && !success && m_RequiresReconnectAndFallback)
            {
                if (ReconnectInFallbackMode())
                {
                    success = ListDirectory(a_strDirectory, out a_ftpListDetails);
                }
            }

            return success;
        }

        public virtual bool ListDirectory(out List<FtpStorage> a_ftpListDetails)
        {
            //Current directory specified
            return ListDirectory(m_WorkingDir.CurrentDirectory, out a_ftpListDetails);
        }
        #endregion List Directory

        #region Working Directory

        public bool PrintWorkingDirectory(out string a_strWorkingDirectory)
        {
            lock (lockConnection)
            {
                bool success = PWD();

                a_strWorkingDirectory = m_WorkingDir.CurrentDirectory;

                return success;
            }
        }

        public virtual bool ChangeWorkingDirectory(string a_strNewWorkingDirectory)
        {
            return FtpRetry.Times(m_intOnce).Do(this.CWD, a_strNewWorkingDirectory);
        }
        #endregion Working Directory

        #region Make Directory
        public bool MakeDirectories(string a_strNewDirectory)
        {
            bool MKDSuccess = false;
            string[] directories = a_strNewDirectory.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            string dir = string.Empty;
            foreach (string d in directories)
            {
                // PathCombine starts from an empty section, so every level is absolute: "a/b"
                // creates "/a", then "/a/b".
                dir = PathCombine(dir, d);

                // The result is true if any level was created; levels whose MKD fails, as existing
                // ones may, do not make it false. With no segments, nothing is sent and the result
                // is false.
                if (MakeDirectory(dir))
                    MKDSuccess = true;
            }

            return MKDSuccess;
        }

        public virtual bool MakeDirectory(string a_strNewDirectory)
        {
            return FtpRetry.Times(m_intOnce).Do(this.MKD, a_strNewDirectory);
        }

        #endregion Make Directory

        #region Rename

        public virtual bool Rename(string a_strRenameFrom, string a_strRenameTo)
        {
            lock (lockConnection)
            {
                // The RNFR and RNTO pair is retried as a unit.
                return FtpRetry.Times(m_intMaxRetries).Do(this.RENAME, a_strRenameFrom, a_strRenameTo);
            }
        }

        #endregion Rename

        #region Remove Directory

        public virtual bool RemoveDirectory(string a_strDirectory)
        {
            lock (lockConnection)
            {
                return FtpRetry.Times(m_intOnce).Do(this.RMD, a_strDirectory);
            }
        }

        #endregion Remove Directory

        #region Retrieve
        public bool Retrieve(FtpStorage file)
        {
            return Retrieve(file.Path, file.Name, file.Cache, file.Size);
        }

        public virtual bool Retrieve(string a_strDirectory, string a_strFileName, Stream stream, long size)
        {
            bool success = true;
            // Remembered so a size mismatch can cut the stream back to where this download began.
            // Non-seekable streams never get the second attempt.
            long start = stream.CanSeek ? stream.Position : 0;

            lock (lockConnection)
            {
                success = FtpRetry.Times(m_intMaxRetries).Do(RETR, new RETRStreamArgs(a_strDirectory, a_strFileName, stream));
            }

            // The same single active-mode retry as in ListDirectoryRaw.
            if (!m_IsTestingFallback && !success && m_RequiresReconnectAndFallback)
            {
                if (ReconnectInFallbackMode())
                {
                    success = Retrieve(a_strDirectory, a_strFileName, stream, size);
                }
            }

            if (success)
            {
                //If file size didnt match expected filesize, try to download again - but only if file name was retreiveable
                string cmd_size = "SIZE " + a_strDirectory + "/" + a_strFileName;
                FtpReply reply = new FtpReply();
                // The reply code is ignored and only the message is parsed. If it does not parse,
                // filesize is 0 and the recheck is skipped.
                SendCommand(cmd_size, out reply);

                long filesize;
                long.TryParse(reply.Message, out filesize);
                // size is the caller's expected length; the second download is not checked again.
                if (filesize != size && filesize > 0 && stream.CanSeek)
                {
                    lock (lockConnection)
                    {
                        //Replace the first download rather than append to it
                        stream.SetLength(start);
                        success = FtpRetry.Times(m_intMaxRetries).Do(RETR, new RETRStreamArgs(a_strDirectory, a_strFileName, stream));
                    }
                }
            }

            return success;
        }
        #endregion Retrieve

        #region Close
        public virtual void Close()
        {
            lock (lockConnection)
            {
                // Only a live connection gets QUIT and is closed; a dropped one is left for
                // Connect to replace.
                if (IsConnected)
                {
                    QUIT();
                    CloseControlStreams();
                }
            }
        }
        #endregion Close

        #region Store

        public bool Store(string a_strFilePath, string a_strFileContents)
        {
            lock (lockConnection)
            {
                // Contents are sent as UTF-8 without a BOM; Encoding.GetBytes adds no preamble.
                MemoryStream data = StringToStream(a_strFileContents);
                return Store(a_strFilePath, data);
            }
        }

        public virtual bool Store(string a_strFilePath, Stream source)
        {
            lock (lockConnection)
            {
                return FtpRetry.Times(m_intMaxRetries).Do(STOR, new STORStreamArgs(a_strFilePath, source));
            }
        }

        #endregion Store

        #region Delete

        public virtual bool Delete(string a_strRemoteFile)
        {
            return FtpRetry.Times(m_intMaxRetries).Do(DELETE, a_strRemoteFile);
        }

        public bool Delete(FtpStorage a_File)
        {
            return Delete(a_File.FullPath);
        }

        #endregion Delete

        /// <summary>
        /// Joins sections with single slashes and keeps only the first section's leading slash:
        /// ("/dir/", "/f") gives "/dir/f", and ("", "x") gives "/x". At least one section is
        /// required; with none, setting Length to -1 throws.
        /// </summary>
        public static string PathCombine(params string[] sections)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string section in sections)
            {
                //Keep the leading slash of an absolute path
                sb.Append(sb.Length == 0 ? section.TrimEnd('/') : section.Trim('/'));
                sb.Append('/');
            }
            // ToString is taken before Length is decremented, so Remove drops the trailing '/'
            // from that copy.
            return sb.ToString().Remove(--sb.Length);
        }

        /// <summary>
        /// Formats the path to have a closing slash at the end
        /// </summary>
        /// <param name="directories">Directories to format</param>
        /// <returns>Formatted path</returns>
        public static string FormatPath(params string[] directories)
        {
            string path = string.Empty;
            foreach (string dir in directories)
            {
                // No slashes are trimmed: ("a", "b") gives "a/b/".
                path = path + dir + '/';
            }
            return path;
        }

        /// <summary>
        /// Formats the path to have a closing slash on directories and a filename at the end
        /// </summary>
        /// <param name="directories">Directories to format</param>
        /// <param name="filename">Filename to append</param>
        /// <returns>Formatted path</returns>
        public static string FormatFilePath(string filename, params string[] directories)
        {
            // ("f.txt", "a", "b") gives "a/b/f.txt".
            return FormatPath(directories) + filename;
        }

        #region Low Level Methods

        #region Control Connection Methods

        protected virtual bool SendCommand(FtpCommand command, bool waitForAnswer)
        {
            FtpReply reply;
            return SendCommand(command, waitForAnswer, out reply);
        }

        /// <summary>
        /// Send command to server and get reply.
        /// Reply is also output via reply parameter.
        /// </summary>
        /// <param name="strCommand">Send command to server</param>
        /// <param name="reply">Return the reply object</param>
        /// <returns></returns>
        public bool SendCommand(string strCommand, out FtpReply reply)
        {
            lock (lockConnection)
            {
                // Any of these positive codes counts as success, so the caller must inspect reply
                // for anything more specific.
                var command = new Custom(strCommand, FtpCodes.CommandOK, FtpCodes.RequestedFileActionOK, FtpCodes.UserLoggedIn,
                                    FtpCodes.EnteringPassiveMode, FtpCodes.AuthSuccessful, FtpCodes.FileStatusOK, FtpCodes.SystemStatus,
                                    FtpCodes.UserNameOK, FtpCodes.RequestedFileAction, FtpCodes.PathNameCreated, FtpCodes.HelpMessage,
                                    FtpCodes.ClosingDataConnection);
                return SendCommand(command, true, out reply);
            }
        }

        public bool SendCommand(FtpCommand command, bool waitForAnswer, out FtpReply reply)
        {
            reply = null;

            // lockRead covers one write plus its reply read on the control stream.
            // CloseControlStreams takes the same lock, so the socket is not closed in the middle
            // of an exchange. Monitor locks are reentrant, so the Reconnect below can come back
            // into this method on the same thread.
            lock (lockRead)
            {
                bool success = false;
                try
                {
                    NetworkStream stream = m_ctrlClient?.GetStream();

                    if (IsConnected)
                    {
                        byte[] bytes = new byte[1024];

                        // Discards bytes already waiting on the socket so the reply read next
                        // belongs to this command.
                        while (stream.DataAvailable)
                        {
                            stream.Read(bytes, 0, bytes.Length);
                        }
                    }

                    if (!IsConnected)
                    {
                        // A dropped control connection is reopened here with the current settings
                        // and credentials before the command is written.
                        Reconnect();
                    }

                    if (IsConnected)
                    {
                        string commandString = command.ToString();
                        m_ctrlStreamWriter.WriteLine(commandString);
                        m_ctrlStreamWriter.Flush();

                        //Log status
                        if (command is PASS)
                        {
                            commandString = "PASS **********"; //Hide password from log
                        }

                        FireMessageLog(MessageState.Command, commandString);

                        // success stays false when waitForAnswer is false, so true always means a
                        // reply was read and parsed.
                        if (waitForAnswer)
                        {
                            reply = GetReply();
                            if (!(success = command.Parse(reply)))
                            {
                                GlobalFtpException = command.GetLastException();

                                // Closing the control connection here makes the next command
                                // reconnect through the !IsConnected branch above.
                                if (ReconnectOnDataConnectionFailure && reply.Code == FtpCodes.CantOpenDataConnection)
                                {
                                    CloseControlStreams();
                                }

                                //Local fallback - For some reason ProFTPD just closes the connection after sending this code
                                if (reply.Code == FtpCodes.ServiceNotAvailable)
                                {
                                    CloseControlStreams();
                                }
                            }
                        }
                    }
                    else
                    {
                        FireMessageLog(MessageState.Status, Language.srCannotSendWhileDisconnected);
                    }
                }
                catch (Exception ex)
                {
                    GlobalFtpException = ex;
                    FireMessageLog(MessageState.Error, ex.Message);
                    // Any exception drops the control connection; the next command reconnects.
                    CloseControlStreams();
                }

                return success;
            }
        }

        //Custom Commands

        /// <summary>
        /// Send a custom ftp command to the server.
        /// </summary>
        /// <param name="strCommand">Ftp command to send</param>
        /// <param name="codesExpected">Expected reply codes received from server</param>
        /// <returns></returns>
        public bool SendCommand(string strCommand, params FtpCodes[] codesExpected)
        {
            lock (lockConnection)
            {
                var command = new Custom(strCommand, codesExpected);
                return SendCommand(command, true);
            }
        }

        /// <summary>
        /// Send custom ftp command to the server with expected reply codes
        /// </summary>
        /// <param name="strCommand">Ftp command to send</param>
        /// <returns></returns>
        public bool SendCommand(string strCommand)
        {
            return SendCommand(strCommand, FtpCodes.CommandOK, FtpCodes.RequestedFileActionOK, FtpCodes.UserLoggedIn,
                                    FtpCodes.EnteringPassiveMode, FtpCodes.AuthSuccessful, FtpCodes.FileStatusOK, FtpCodes.SystemStatus,
                                    FtpCodes.UserNameOK, FtpCodes.RequestedFileAction, FtpCodes.PathNameCreated, FtpCodes.HelpMessage,
                                    FtpCodes.ClosingDataConnection);
        }

        public bool SendCommand(FtpCommand command)
        {
            lock (lockConnection)
            {
                return SendCommand(command, true);
            }
        }

        #endregion Control Connection Methods

        #region Data Connection Transmission:  Out-dated

        /// <summary>
        /// Sends a data command to the server (ACTIVE or PASSIVE).  This data is expected to be sent via a string.
        /// </summary>
        /// <param name="command">Server command (such as LIST)</param>
        /// <param name="data">Data sent (or received) to (or from) the server.</param>
        /// <param name="dataDirection">The direction (read/write) to expect while communicating with the server via stream.</param>
        /// <param name="expectedCodes">The expected server return codes for the operation.</param>
        /// <returns></returns>
        public bool SendCommand(string dataCommand, ref string data, FtpDataType dataDirection, IEnumerable<FtpCodes> expectedCodes, TransferProgressCallback callback = null)
        {
            return SendCommand(new Custom(dataCommand, dataDirection, expectedCodes.ToArray()), ref data, null);
        }

        /// <summary>
        /// Sends a data command to the server in side a try-finally.
        /// </summary>
        /// <param name="command">Server command (such as LIST)</param>
        /// <param name="data">Data sent (or received) to (or from) the server.</param>
        /// <param name="dataDirection">The direction (read/write) to expect while communicating with the server via stream.</param>
        /// <param name="expectedCodes">The expected server return codes for the operation.</param>
        /// <returns></returns>
        public bool SendCommand(string dataCommand, Stream buffer, FtpDataType dataDirection, IEnumerable<FtpCodes> expectedCodes, TransferProgressCallback callback = null)
        {
            var command = new Custom(dataCommand, dataDirection, expectedCodes.ToArray());
            return SendCommand(command, buffer, null);
        }
        #endregion Data Connection Transmission:  Out-dated

        public bool SendCommand(FtpDataCommand dataCommand, ref string data, TransferProgressCallback callback = null)
        {
            bool success = false;

            using (MemoryStream memory = new MemoryStream())
            {
                // data must not be null even for a read, since it is always encoded here and
                // GetBytes throws on null. For a write it is sent as UTF-8.
                using (var streamResult = StringToStream(data))
                {
                    success = SendCommand(dataCommand, dataCommand.DataDirection == FtpDataType.Read ? memory : streamResult, callback);
                    if (dataCommand.DataDirection == FtpDataType.Read)
                    {
                        //Prepare for any returned result
                        memory.Seek(0, SeekOrigin.Begin);
                        // Read results are decoded as UTF-8 by default, and StreamReader switches
                        // encoding if the data starts with a BOM.
                        using (StreamReader reader = new StreamReader(memory))
                        {
                            data = reader.ReadToEnd();
                        }
                    }
                }

                return success;
            }
        }

        /// <summary>
        /// Sends a data command to the server.
        /// </summary>
        /// <param name="command">
        /// Server command (such as LIST)
        /// Can be null for a write to the server
        /// </param>
        /// <param name="buffer">
        /// Data Buffer (to write to) or (to read from) depends on the directions
        /// Can be null for a read from the server
        /// </param>
        /// <param name="dataDirection">
        /// The direction (read/write) the command expects to operate in while communicating
        /// with the server.
        /// </param>
        /// <param name="expectedCodes">The expected server return codes for the operation.</param>
        /// <returns></returns>
        public virtual bool SendCommand(FtpDataCommand dataCommand, Stream buffer, TransferProgressCallback callback = null)
        {
            lock (lockConnection)
            {
                bool success = false;
                IPEndPoint remoteData = null;

                // The endpoint comes first: PASV or EPSV get the server's address, PORT or EPRT
                // advertise our listener. In passive mode the socket is connected before the
                // command is sent; in active mode the command goes first and GetDataClient waits
                // for the server to connect.
                if (success = GetDataConnectionInfo(out remoteData))
                {
                    try
                    {
                        success = SetupDataConnection(remoteData);
                    }
                    catch (Exception ex)
                    {
                        GlobalFtpException = ex;
                        success = false;
                    }

                    // A failed passive connect is retried once, on a new control connection in
                    // active mode. m_IsTestingFallback stops that retry from starting another
                    // fallback.
                    if (!m_IsTestingFallback && !success && m_RequiresReconnectAndFallback)
                    {
                        if (ReconnectInFallbackMode())
                        {
                            success = SendCommand(dataCommand, buffer, callback);
                        }
                    }
                    else
                    {
                        if (success = SendCommand(dataCommand, true))
                        {
                            TcpClient dataClient = GetDataClient();
                            if (dataClient != null)
                            {
                                FtpReply finalResult = null;
                                switch (dataCommand.DataDirection)
                                {
                                    case FtpDataType.Read:
                                        success = RetrieveData(dataClient, buffer, callback, out finalResult);
                                        break;

                                    case FtpDataType.Write:
                                        success = SendData(dataClient, buffer, callback, out finalResult);
                                        break;

                                    case FtpDataType.None:
                                        success = true;
                                        break;
                                }

                                // The outcome comes from the reply read after the data socket
                                // closed, not from the byte count.
                                if (!success && finalResult != null)
                                {
                                    GlobalFtpException = new CommandFailedException(finalResult);
                                }

                                //Flush and close the streams
                                buffer.Flush();
                                dataClient.Client?.Close();
                                dataClient.Close();
                            }
                        }
                    }
                }

                return success;
            }
        }

        /// <summary>
        /// Retrieve the stream using a string, socket and encoding
        /// </summary>
        /// <param name="client">Upload data</param>
        /// <param name="newdata">Retrieved string</param>
        /// <param name="encoding">Encoding</param>
        /// <returns></returns>
        private bool RetrieveData(TcpClient client, out string newdata, Encoding encoding)
        {
            byte[] newData;
            FtpReply finalResult;
            bool success = RetrieveData(client, out newData, null, out finalResult);
            if (success)
            {
                newdata = encoding.GetString(newData);
                return true;
            }

            newdata = null;
            return false;
        }

        private bool RetrieveData(TcpClient client, out byte[] newdata, TransferProgressCallback callback, out FtpReply finalResult)
        {
            bool success = false;
            newdata = new byte[0];

            using (MemoryStream stream = new MemoryStream())
            {
                if (success = RetrieveData(client, stream, callback, out finalResult))
                {
                    newdata = stream.ToArray();
                }
            }

            return success;
        }

        private bool RetrieveData(TcpClient client, Stream outputStream, TransferProgressCallback callback, out FtpReply finalResult)
        {
            finalResult = null;

            if (client == null)
            {
                return false;
            }

            Stream netStream = null;
            try
            {
                DateTime startTime = DateTime.Now;

                //Open the Data connection

                netStream = m_FtpClientSettings.UseSecurity ? SetupSecureConnection(client.GetStream(), false) : client.GetStream();
                // 15 s per read or write on the data stream; a stalled transfer surfaces as an
                // IOException caught below.
                netStream.ReadTimeout = m_intTimeout;
                netStream.WriteTimeout = m_intTimeout;

                byte[] chunk = new byte[1024];
                string s = null;
                int readSize = 0;
                int totalRead = 0;
                do
                {
                    // Reads until the server closes the data connection and Read returns 0; that
                    // close marks the end of the data.
                    readSize = netStream.Read(chunk, 0, chunk.Length);

                    outputStream.Write(chunk, 0, readSize);
                    totalRead += readSize;
                    if (callback != null)
                    {
                        callback(totalRead, DateTime.Now - startTime);
                    }
                    // Only the last chunk is kept for the log, decoded on its own as UTF-8.
                    s = Encoding.UTF8.GetString(chunk, 0, readSize);
                } while (readSize != 0);

                FireMessageLog(MessageState.Response, s);
            }
            catch (Exception ex)
            {
                FireMessageLog(MessageState.Error, string.Format("{0} ({1})", Language.srFailedToRetrieve, ex.Message));
            }
            finally
            {
                // The data socket is closed before the completion reply is read. The reply is read
                // even after an exception, so the control stream stays in step with the server.
                if (netStream != null)
                {
                    netStream.Close();
                }

                client.Close();

                //Check on the status of the transfer
                finalResult = GetReply();
            }

            // True only for ClosingDataConnection; bytes already written to outputStream stay
            // there on failure.
            return finalResult.Code == FtpCodes.ClosingDataConnection;
        }

        private bool SendData(TcpClient client, string uploadData, TransferProgressCallback callback, out FtpReply finalResult)
        {
            // No BOM is added; GetBytes writes no preamble.
            byte[] data = Encoding.UTF8.GetBytes(uploadData);
            using (MemoryStream stream = new MemoryStream(data, 0, data.Length))
            {
                return SendData(client, stream, callback, out finalResult);
            }
        }

        private bool SendData(TcpClient client, Stream stream, TransferProgressCallback callback, out FtpReply finalResult)
        {
            finalResult = null;

            Stream netStream = null;
            try
            {
                DateTime startTime = DateTime.Now;

                netStream = m_FtpClientSettings.UseSecurity ? SetupSecureConnection(client.GetStream(), false) : client.GetStream();

                //Prepare the timeout values
                netStream.ReadTimeout = m_intTimeout;
                netStream.WriteTimeout = m_intTimeout;

                byte[] chunk = new byte[1024];
                int numBytes = 0;
                int totalsent = 0;

                do
                {
                    numBytes = stream.Read(chunk, 0, chunk.Length);
                    if (numBytes > 0)
                    {
                        netStream.Write(chunk, 0, numBytes);

                        totalsent += numBytes;
                    }

                    // The callback also fires after the final empty read, reporting the same total
                    // once more.
                    if (callback != null)
                    {
                        callback(totalsent, DateTime.Now - startTime);
                    }
                } while (numBytes > 0);
            }
            catch (Exception ex)
            {
                FireMessageLog(MessageState.Error, string.Format("{0} ({1})", Language.srFailedToSend, ex.Message));
            }
            finally
            {
                // Closing the data connection tells the server the upload is complete, and its
                // completion reply only follows that close, so the close must come before
                // GetReply.
                if (netStream != null)
                {
                    netStream.Close();
                }

                //Make sure we clean up
                client.Close();
                client = null;

                //Check on the status of the transfer
                finalResult = GetReply();
            }

            return finalResult.Code == FtpCodes.ClosingDataConnection;
        }

        #endregion Low Level Methods

        #region Lesser Methods

        //Will get a reply regardless of actually sending a command or waiting for one.
        private FtpReply GetReply()
        {
            FtpReply reply = null;
            try
            {
                // On a read failure a built ExceptionOccurred reply is returned instead of
                // throwing, and the control connection is dropped. Callers then see a failed code,
                // and the next command reconnects.
                reply = FtpReply.Parse(m_ctrlStreamReader);
            }
            catch (System.Exception ex)
            {
                GlobalFtpException = ex;
                reply = new FtpReply(FtpCodes.ExceptionOccurred, ex.Message);
                CloseControlStreams();
            }

            FireMessageLog(MessageState.Response, reply.ToString());

            return reply;
        }

        #region Fallback methods

        /// <summary>
        /// Tests the connections that are open to determine working directory.
        /// </summary>
        /// <returns>
        /// Returns true if successful and able to retreive current directory.
        /// </returns>
        private bool TestConnection()
        {
            string currentDir = string.Empty;
            bool success = false;

            try
            {
                success = PrintWorkingDirectory(out currentDir);
            }
            catch
            {
            }

            return success;
        }

        /// <summary>
        /// Attempts to fallback into active mode due to a failure to connect in passive mode
        /// </summary>
        /// <returns>true if the connection can be re-established in active mode, false otherwise</returns>
        private bool ReconnectInFallbackMode()
        {
            FireMessageLog(MessageState.Status, "Attempting to fall back to active mode.");

            bool connected = false;

            // -1 matches no port, so nothing is skipped when there is no control connection.
            int currentLocalPort = -1;

            if (m_ctrlClient != null)
            {
                // The port skipped is the current control connection's own source port.
                currentLocalPort = ((IPEndPoint)m_ctrlClient.Client.LocalEndPoint).Port;
            }

            //Try a fixed list of known ports that may grant access in this mode first.  Because some servers use
            //random ranges, we can't count on it.

            foreach (int localPort in m_KnownFallbackPorts)
            {
                // Each candidate becomes the source port of a new control connection. It is kept
                // only if a directory listing then works over it in active mode.
                if (localPort != currentLocalPort)
                {
                    FireMessageLog(MessageState.Status, string.Format("Attempting connection on local port {0}", localPort));
                    if ((connected = Reconnect(localPort)))
                    {
                        // Set after Reconnect because Connect clears it.
                        m_IsFallbackMode = true;
                        List<FtpStorage> listing = null;
                        // Stops the probe listing and SetupDataConnection from setting or acting
                        // on the fallback flag, so probing cannot recurse.
                        m_IsTestingFallback = true;
                        if (!(connected = ListDirectory(out listing)))
                        {
                            // Frees the connection before the next candidate is tried.
                            Close();
                        }
                        m_IsTestingFallback = false;
                    }

                    if (connected)
                    {
                        FireMessageLog(MessageState.Status, "Active mode fallback successful.");
                        break;
                    }
                }
            }

            if (!connected)
            {
                for (int i = 0; i < 100; i++) // Now try random bounds - perfering lower ranges
                {
                    // Random.Next excludes the upper bound, so ports 2000 to 4999 are drawn, at
                    // most 100 times.
                    int localPort = new Random().Next(m_KnownFallbackRangeStart, m_KnownFallbackRangeEnd);

                    // Don't retry if we already tried this port.
                    if (localPort != currentLocalPort)
                    {
                        FireMessageLog(MessageState.Status, string.Format("Attempting fallback connection on local port {0}", localPort));

                        if ((connected = Reconnect(localPort)))
                        {
                            m_IsFallbackMode = true;
                            List<FtpStorage> listing = null;
                            m_IsTestingFallback = true;
                            if (!(connected = ListDirectory(out listing)))
                            {
                                Close();
                            }
                            m_IsTestingFallback = false;
                        }

                        if (connected)
                        {
                            break;
                        }
                    }
                }
            }

            return connected;
        }

        #endregion Fallback methods

        //Resolves an address.  Accepts either IP Address or DNS address, returns the last IP found.
        private IPAddress ResolveServerIP(string host)
        {
            IPAddress ip;

            if (IPAddress.TryParse(host, out ip))
            {
                return ip;
            }

            // Keeps the last address in the list. An empty list leaves ip null (TryParse sets it
            // so), and Connect then fails inside its try block, as it does when the lookup throws.
            foreach (var address in Dns.GetHostEntry(host).AddressList)
            {
                ip = address;
            }

            return ip;
        }

        /// <summary>
        /// Retrieves the external ip address if the IP cannot be passed from the settings object.
        /// </summary>
        /// <returns></returns>
        private bool GetExternalIP()
        {
            if ((m_ExternalIP == null) || (DateTime.Now.Subtract(m_LastExternalIPCheck).TotalMinutes > 5)) // Cache IP or after 5 minutes
            {
                foreach (string url in m_FtpClientSettings.ExternalIPResources)
                {
                    try
                    {
                        // The whole response body is taken as the address text. The first
                        // non-empty body wins; failures fall through to the next URL.
                        using (var streamReader = new StreamReader(WebRequest.Create(new Uri(url)).GetResponse().GetResponseStream()))
                        {
                            m_ExternalIP = streamReader.ReadToEnd();
                        }

                        if (!string.IsNullOrEmpty(m_ExternalIP))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            else //Ip is cached
            {
                return true;
            }

            //Unable to locate external ip.
            GlobalFtpException = new Exception("Could not locate external IP.");

            return false;
        }

        /// <summary>
        /// Converts a string to a stream.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private MemoryStream StringToStream(string data)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// Setup a server data connection
        /// </summary>
        /// <remarks>
        /// Determine the type of connection to use (active or passive) and get
        /// connection data
        /// </remarks>
        /// <returns>Connection data if the connection information is attainable</returns>
        private bool GetDataConnectionInfo(out IPEndPoint connectionEndPoint)
        {
            connectionEndPoint = null;

            // Connected reflects the last socket operation; IsConnected below also probes the
            // socket.
            if (m_ctrlClient == null || !m_ctrlClient.Connected)
            {
                return false;
            }

            if (IsConnected)
            {
                if (m_FtpClientSettings.UseActiveMode || m_IsFallbackMode)
                {
                    return EstablishActiveMode(out connectionEndPoint);
                }
                else
                {
                    PASV pasv = new PASV();
                    EPSV epsv = new EPSV((IPEndPoint)m_ctrlClient.Client.RemoteEndPoint);

                    // EPSV is tried only on an IPv6 control connection; PASV follows for both
                    // families when it is not used or fails.
                    if ((m_ctrlClient.Client.AddressFamily == AddressFamily.InterNetworkV6) && (SendCommand(epsv, true)))
                    {
                        connectionEndPoint = epsv.DataConnection;
                    }
                    else if (SendCommand(pasv, true))
                    {
                        connectionEndPoint = pasv.DataConnection;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }

            return true;
        }

        private bool EstablishActiveMode(out IPEndPoint connectionEndPoint)
        {
            bool connected = false;

            connectionEndPoint = null;

            if (StartActiveModeListener())
            {
                if (!m_FtpClientSettings.UseExternalIPForActiveMode || GetExternalIP())
                {
                    int port = ((IPEndPoint)m_DataListener.LocalEndpoint).Port;

                    // Only the port is used from this: in active mode SetupDataConnection does
                    // nothing and the server connects to our listener.
                    connectionEndPoint = new IPEndPoint(IPAddress.Any, port); // Our listening port

                    IPEndPoint endpointCommand; // Endpoint to give to server.

                    if (m_FtpClientSettings.UseExternalIPForActiveMode) // for NAT
                    {
                        // m_ExternalIP is the raw body from an ExternalIPResources URL, and
                        // IPAddress.Parse throws FormatException unless it is a bare address.
                        endpointCommand = new IPEndPoint(IPAddress.Parse(m_ExternalIP), port);
                    }
                    else // Standard or SSH tunnel as server can't see external IP.
                    {
                        // Advertises the control socket's local address, the one the server
                        // already reaches us on.
                        endpointCommand = new IPEndPoint(((IPEndPoint)m_ctrlClient.Client.LocalEndPoint).Address, port);
                    }

                    if (m_ctrlClient.Client.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        var command = new EPRT(endpointCommand);
                        connected = SendCommand(command, true);
                    }
                    else
                    {
                        var command = new PORT(endpointCommand);
                        connected = SendCommand(command, true);
                    }
                }
            }

            return connected;
        }

        private bool StartActiveModeListener(int portCount = 100)
        {
            bool initializedListener = false;
            // A specific port gets a single attempt. The other behaviours get up to portCount
            // tries (100 by default), each with a port from GetActiveModePort.
            for (int i = m_FtpClientSettings.ActiveModePortBehavior == ActiveModePort.SpecificPort ? 1 : portCount; i > 0; i--)
            {
                int port = GetActiveModePort();
                try
                {
                    m_DataListener = new TcpListener(m_ctrlClient.Client.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, port);
                    m_DataListener.Start();
                    initializedListener = true;
                }
                catch
                {
                    // Start failed on this port; the listener is stopped and another port tried.
                    m_DataListener.Stop();
                    continue;
                }
                break;
            }
            return initializedListener;
        }
        /// <summary>
        /// Opens the data connection to the server
        /// </summary>
        /// <param name="dataConnectionDetails">The connection details for the data connection</param>
        /// <returns>True if the connection is opened, false otherwise</returns>
        /// <remarks>
        /// Routine assumes control connection and all control stream objects are created.  In
        /// passive mode this routine opens the data connection; in active mode nothing is done here.
        /// </remarks>
        private bool SetupDataConnection(IPEndPoint dataConnectionDetails)
        {
            //Passive mode connection?
            if (!m_FtpClientSettings.UseActiveMode && !m_IsFallbackMode)
            {
                //Assume the data connection can be opened.
                try
                {
                    // With -forceftpfallback every passive connect fails here, so the active-mode
                    // fallback path runs.
                    if (m_ForceFallbackMode)
                    {
                        throw new SocketException();
                    }

                    //Allow any port
                    IPEndPoint localEP = new IPEndPoint(((IPEndPoint)m_ctrlClient.Client.LocalEndPoint).Address, 0);

                    //Passive mode
                    m_DataClient = new TcpClient(localEP);
                    // The socket was bound to the control connection's local address with port 0,
                    // so the data connection uses the same interface and address family.
                    m_DataClient.Connect(dataConnectionDetails.Address.ToString(), dataConnectionDetails.Port);
                }
                catch (System.Net.Sockets.SocketException)
                {
                    //Bad Address?
                    //Timeout?
                    //Reject. Some FTP sites allow the control port but reject the data port.

                    if (!m_IsTestingFallback) //Don't do this when testing if we need to fallback
                    {
                        FireMessageLog(MessageState.Status, "Passive mode failed, falling back to active mode.");
                        // The public callers read this, reconnect in active mode and retry once.
                        m_RequiresReconnectAndFallback = true;
                    }

                    return false;
                }
            }

            return true;
        }

        private TcpClient GetDataClient()
        {
            TcpClient client = null;
            // Active mode waits here for the server to connect; passive mode returns the socket
            // from SetupDataConnection.
            if (m_FtpClientSettings.UseActiveMode || m_IsFallbackMode)
            {
                if (m_DataListener != null)
                {
                    //This triggers a callback to set the client data, when a tcp connection is established to the server.  Data -Must- be set by callback in a separate thread, as we block
                    //until the callback is fired.
                    ManualResetEvent accepted = new ManualResetEvent(false);
                    // Closing the listener after the wait aborts a pending accept.
                    // EndAcceptTcpClient then throws inside the callback, and client stays null.
                    m_DataListener.BeginAcceptTcpClient(res =>
                    {
                        //Note: if the socket receiving the connection gets killed, this call is aborted.  We want to continue trying, as there are multiple reasons a connection may be
                        //denied or dropped.

                        try
                        {
                            if (m_DataListener != null)
                            {
                                client = ((TcpListener)res.AsyncState).EndAcceptTcpClient(res);
                            }
                        }
                        catch
                        {
                        }

                        accepted.Set();
                    }, m_DataListener);
                    // Waits at most 20 s; if nothing connects, m_DataClient is set to null below.
                    accepted.WaitOne(20 * 1000);
                    //If no connection is made in 20 seconds, timeout.  Many ftp implementations of active mode not connected right away.

                    CloseActiveModeListener();

                    if (client == null) //Timeout occurred
                    {
                        GlobalFtpException = new TimeoutException("Server did not or could not establish active mode connection with client.");
                    }

                    m_DataClient = client;
                }
            }

            // In passive mode this is the socket opened by SetupDataConnection.
            return m_DataClient;
        }

        private void CloseActiveModeListener()
        {
            m_DataListener.Stop();
            m_DataListener = null;
        }

        private int GetActiveModePort()
        {
            switch (m_FtpClientSettings.ActiveModePortBehavior)
            {
                case ActiveModePort.RandomPort:
                {
                    // Port 0 lets the OS pick a free port.
                    return 0;
                }

                case ActiveModePort.PortRange:
                {
                    // Random.Next excludes the maximum: a range of 50000 to 50010 yields 50000 to
                    // 50009. The minimum must not exceed the maximum, or Random.Next throws, and
                    // this call sits outside StartActiveModeListener's try.
                    return m_PortRandomiser.Next(m_FtpClientSettings.ActivePortRangeMinimum, m_FtpClientSettings.ActivePortRangeMaximum);
                }

                case ActiveModePort.SpecificPort:
                {
                    return m_FtpClientSettings.ActiveModePort;
                }

                default:
                    return 0; // Fallback case of 'random'
            }
        }

        #region Utility

        /// <summary>
        /// Safely disconnects the TCP Client
        /// </summary>
        /// <param name="client">Client to close</param>
        private void DisconnectTCPClient(TcpClient client)
        {
            if (client.Connected)
            {
                client.Client.Close();
                client.Close();
            }
        }

        #endregion Utility

        #region FTP SSL Methods

        private Stream SetupSecureConnection(Stream stream, bool IsControl)
        {
            //Make sure there is no traffic on the not-yet secured stream
            if (IsConnected)
            {
                m_ctrlClient.GetStream().Flush();
            }

            //Setup SslStream
            SslStream sslStream = new SslStream(stream, true, ValidateServerCertificate, null);
            // The SslStream leaves the inner stream open, so closing it does not close the socket,
            // and callers close the TcpClient themselves. No client certificate is offered, and
            // the host name from the settings is the name the certificate must match.
            X509CertificateCollection myClientCertificates = new X509CertificateCollection();

            //Dot Net 3.0 SP1 apparently may break backwards compatibility - realizing this must be explicit.
            sslStream.AuthenticateAsClient(ServerNameOrIP, myClientCertificates, SslProtocols.Tls12, false);

            //If we secured the control stream we want to setup streams otherwise setup our data stream
            if (IsControl)
            {
                SetupControlReadWrite(sslStream);
            }
            return sslStream;
        }

        private bool CheckSecurity(SecurityProtocolType protocol)
        {
            // UseSecurity alone is not enough. The configured protocol chooses between implicit
            // (Ssl3) and explicit (Tls) setup.
            return m_FtpClientSettings.UseSecurity && m_FtpClientSettings.SSLSecurity == protocol;
        }

        //Security parameters are per RFC 4217
        private bool SetProtectionParameters()
        {
            bool sent = true;
            // PBSZ must precede PROT. PROT P asks for protected data connections, matching the TLS
            // wrap in RetrieveData and SendData.
            PBSZ pbsz = new PBSZ(0);

            //If command failed, don't proceed to prot
            if (sent = SendCommand(pbsz, true))
            {
                PROT prot = new PROT(PROT.ProtectionLevel.P);
                sent = SendCommand(prot, true);
            }

            return sent;
        }

        private bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            bool isValid = true;

            //If this is the first cert, see if it has any errors as we can't compare it against an existing copy
            if (m_SslServerCertificate == null)
            {
                // The first certificate of a session must pass the chain and name checks with no
                // errors.
                if (sslPolicyErrors != SslPolicyErrors.None)
                {
                    isValid = false;
                }

                //A copy must be saved because after ssl is setup, the server cert is not available
                if (isValid)
                {
                    m_SslServerCertificate = new X509Certificate(certificate.Export(X509ContentType.Cert));
                }
            }
            //If there was already a previous cert, make sure this one matches it since it is likely a hacking attempt if it changed mid-session
            else if (!m_SslServerCertificate.Equals(certificate))
            {
                // Later handshakes, data channels included, must present a certificate equal to
                // the first. X509Certificate.Equals compares issuer and serial number.
                // CloseControlStreams clears the stored copy, so a new session starts over.
                throw new Exception(Language.srDuplicateCertificate);
            }

            return isValid;
        }
        #endregion FTP SSL Methods

        #region Control Stream setup, Close, and Reconnect Methods

        /// <summary>
        /// Reconnect to the server using the last connection established
        /// </summary>
        /// <returns>True if connected</returns>
        private bool Reconnect(int localPort = 0)
        {
            if (IsConnected)
            {
                // Close sends QUIT first. A dead connection is not closed here; Connect replaces
                // its fields.
                Close();
            }
            return Connect(localPort);
        }

        /// <summary>
        /// Initialize the underlying TCP client and standard streams
        /// </summary>
        /// <returns>Stream of the control connection</returns>
        private Stream SetupControlConnection()
        {
            NetworkStream ns = m_ctrlClient.GetStream();
            SetupControlReadWrite(ns);
            return ns;
        }

        /// <summary>
        /// Setups the control connection writer/reader
        /// </summary>
        /// <param name="stream">Stream of data</param>
        private void SetupControlReadWrite(Stream stream)
        {
            //Assign the stream time-out, this is only useful on read operations
            stream.ReadTimeout = m_intTimeout;
            stream.WriteTimeout = m_intTimeout;

            // No BOM, so nothing precedes the first command. FTP lines end in CRLF, hence NewLine.
            // AutoFlush is off, so SendCommand flushes after each line.
            var utf8NoBom = new UTF8Encoding(false);

            //Setup the streams
            m_ctrlStreamReader = new StreamReader(stream, utf8NoBom);

            m_ctrlStreamWriter = new StreamWriter(stream, utf8NoBom);
            m_ctrlStreamWriter.NewLine = "\r\n";
        }

        /// <summary>
        /// Close the control connection of the server
        /// </summary>
        /// <remarks>
        /// Close both the active and passive connection setup by this routine
        /// </remarks>
        private void CloseControlStreams()
        {
            if (lockRead != null)
            {
                // Taken so no command is half written or half read while the socket closes.
                lock (lockRead)
                {
                    if (m_ctrlClient != null)
                    {
                        m_ctrlClient.Client.Close();
                        m_ctrlClient.Close();
                    }

                    if (m_ctrlStreamReader != null)
                    {
                        m_ctrlStreamReader.Close();
                    }

                    if (m_ctrlStreamWriter != null)
                    {
                        m_ctrlStreamWriter.Close();
                    }

                    //Set variables in the fields to null
                    m_ctrlClient = null;
                    // Clearing the stored certificate lets the next session accept a different
                    // one.
                    m_SslServerCertificate = null;
                }
            }
        }
        #endregion Control Stream setup, Close, and Reconnect Methods

        #endregion Lesser Methods

        #region Calling Delegates

        protected void FireMessageLog(MessageState state, string message)
        {
            // Handlers run synchronously on the calling thread, often while lockConnection and
            // lockRead are held.
            if (MessageLog != null)
            {
                MessageLog(m_FtpClientSettings, state, DateTime.Now, message);
            }
        }

        #endregion Calling Delegates

        #region File System Commands

        #region CLNT - Client Name
        private bool CLNT()
        {
            return SendCommand(new CLNT(m_FtpClientSettings.ClientToString()), true);
        }

        #endregion CLNT - Client Name

        #region CWD - Change Working Directory

        private bool CWD(params string[] a_strDirectory)
        {
            bool bSuccess = SendCommand(new CWD(a_strDirectory[0]), true);
            if (bSuccess)
            {
                // Stores the argument as given, so a relative path leaves WorkingDirectory
                // relative.
                m_WorkingDir.CurrentDirectory = a_strDirectory[0];
            }
            return bSuccess;
        }

        #endregion CWD - Change Working Directory

        #region LIST - List Directory
        //LIST out result is for commands that return a streamreader

        private bool LIST<TStorageType>(out IEnumerable<TStorageType> a_ftpListDetails, params string[] directory) where TStorageType : FtpStorage
        {
            bool success = false;

            //Setup some memory to store the files
            using (MemoryStream stream = new MemoryStream())
            //Open a stream reader from the stream
            using (StreamReader reader = new StreamReader(stream))
            {
                var listing = new List<TStorageType>();

                for (int i = 0; i < directory.Length; i++)
                {
                    //Retrieve the directory listing via the LIST command
                    if (success = SendCommand(new LIST(directory[i]), stream))
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                        var data = reader.ReadToEnd();
                        // Only CRLF separates entries, and empty lines are dropped.
                        string[] storageInfoStrings = data.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                        FireMessageLog(MessageState.Data, data);

                        foreach (string info in storageInfoStrings)
                        {
                            // TStorageType needs a public constructor taking FtpClientSettings, or
                            // Activator throws.
                            var file = (TStorageType)Activator.CreateInstance(typeof(TStorageType), m_FtpClientSettings);
                            // Lines that Parse rejects are left out of the listing.
                            if (file.Parse(info, directory[0], FtpStorage.ParseType.Auto))
                                listing.Add(file);
                        }
                    }

                    // Truncated so the next directory's listing does not mix with this one.
                    // success reflects the last directory only.
                    stream.SetLength(0);
                }

                a_ftpListDetails = listing;
                return success;
            }
        }

        private bool LISTRaw(out object a_ftpListDetails, params string[] directory)
        {
            bool success = false;

            //Setup some memory to store the files
            using (MemoryStream stream = new MemoryStream())
            {
                //Open a stream reader from the stream
                using (StreamReader reader = new StreamReader(stream))
                {
                    a_ftpListDetails = string.Empty;

                    for (int i = 0; i < directory.Length; i++)
                    {
                        //Retrieve the directory listing via the LIST command
                        if (success = SendCommand(new LIST(directory[i]), stream))
                        {
                            stream.Seek(0, SeekOrigin.Begin);
                            a_ftpListDetails = reader.ReadToEnd();
                        }

                        stream.SetLength(0);
                    }

                    // Holds the last successful listing, or the empty initial value if every LIST
                    // failed.
                    FireMessageLog(MessageState.Data, (string)a_ftpListDetails);

                    return success;
                }
            }
        }
        #endregion LIST - List Directory

        #region MLSD - Machine Mode List Directory
        /// <summary>
        /// Basic MLSD command.
        /// </summary>
        /// <typeparam name="TStorageType"></typeparam>
        /// <param name="a_ftpListDetails"></param>
        /// <param name="directory"></param>
        /// <returns></returns>
        private bool MLSD<TStorageType>(out IEnumerable<TStorageType> a_ftpListDetails, params string[] directory) where TStorageType : FtpStorage
        {
            bool success = false;

            //Setup some memory to store the files
            using (MemoryStream stream = new MemoryStream())
            //Open a stream reader from the stream
            using (StreamReader reader = new StreamReader(stream))
            {
                var listing = new List<TStorageType>();

                for (int i = 0; i < directory.Length; i++)
                {
                    MLSD mlsdCommand = new MLSD(directory[i]);

                    //Retrieve the directory listing via the MLSD command
                    if (success = SendCommand(mlsdCommand, stream))
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                        var data = reader.ReadToEnd();
                        FireMessageLog(MessageState.Data, data);

                        listing.AddRange(Commands.MLSD.ParseDataResponse<TStorageType>(directory[0], data, Settings));
                    }

                    stream.SetLength(0);
                }

                a_ftpListDetails = listing;
                return success;
            }
        }

        private bool MLSDRaw(out object a_ftpListDetails, params string[] directory)
        {
            bool success = false;

            //Setup some memory to store the files
            using (MemoryStream stream = new MemoryStream())
            //Open a stream reader from the stream
            using (StreamReader reader = new StreamReader(stream))
            {
                a_ftpListDetails = string.Empty;

                for (int i = 0; i < directory.Length; i++)
                {
                    MLSD mlsdCommand = new MLSD(directory[i]);

                    //Retrieve the directory listing via the MLSD command
                    if (success = SendCommand(mlsdCommand, stream))
                    {
                        stream.Seek(0, SeekOrigin.Begin);
                        a_ftpListDetails = reader.ReadToEnd();
                    }

                    // Truncated before the next directory; a_ftpListDetails keeps the last
                    // successful listing.
                    stream.SetLength(0);
                }

                FireMessageLog(MessageState.Data, (string)a_ftpListDetails);

                return success;
            }
        }
        #endregion MLSD - Machine Mode List Directory
        #region MKD - Make Directory

        private bool MKD(params string[] a_strNewDirectory)
        {
            MKD command = new MKD(a_strNewDirectory[0]);
            return SendCommand(command, true);
        }

        #endregion MKD - Make Directory

        #region USER/PASS - User Login

        //Username
        private bool USER(string a_strUserName, out bool IsPasswordRequired)
        {
            IsPasswordRequired = true;

            USER command = new USER(a_strUserName);
            bool succeeded = SendCommand(command, true);
            if (succeeded)
            {
                // Only a successful USER may clear the password requirement; on failure it stays
                // true.
                IsPasswordRequired = command.IsPasswordRequired;
            }

            return succeeded;
        }

        //Password
        private bool PASS(string a_strPassword)
        {
            PASS command = new PASS(a_strPassword);
            return SendCommand(command, true);
        }

        #endregion USER/PASS - User Login

        #region PWD - Print Working Directory

        /// <summary>
        /// Current working directory with the server
        /// </summary>
        /// <returns>The current working directory</returns>
        private bool PWD()
        {
            return SendCommand(m_WorkingDir, true);
        }

        #endregion PWD - Print Working Directory

        #region RENAME - Rename a file

        private bool RENAME(params string[] a_strDirectories)
        {
            bool response = true;
            RNFR command1 = new RNFR(a_strDirectories[0]);
            // RNTO is sent only when RNFR succeeds.
            if (response = SendCommand(command1, true))
            {
                RNTO command2 = new RNTO(a_strDirectories[1]);
                response = SendCommand(command2, true);
            }
            return response;
        }

        #endregion RENAME - Rename a file

        #region RETR - Retrieve

        /// <summary>
        /// Get a file from the FTP server
        /// </summary>
        /// <param name="args">Remote directory, file name and output stream</param>
        private bool RETR(RETRStreamArgs args)
        {
            //Form the RETR command with the directory path
            string filePath = PathCombine(args.Directory, args.Filename);
            RETR retr = new RETR(filePath);
            return SendCommand(retr, args.OutputStream, (current, timeTaken) =>
            {
                if (DownloadProgress != null)
                {
                    DownloadProgress(args.Filename, current, retr.Size, timeTaken);
                }
            });
        }

        #endregion RETR - Retrieve

        #region RMD - Remove Directory

        private bool RMD(params string[] a_strDirectory)
        {
            RMD command = new RMD(a_strDirectory[0]);
            return SendCommand(command, true);
        }

        #endregion RMD - Remove Directory

        #region STOR - Store

        private bool STOR(string destPath, Stream source)
        {
            STOR stor = new STOR(destPath);
            // Length is read before the transfer, so source must support it. Progress totals are
            // int, and Convert.ToInt32 throws OverflowException above int.MaxValue bytes.
            long total = source.Length;
            return SendCommand(stor, source, (current, timeTaken) =>
            {
                if (UploadProgress != null)
                {
                    UploadProgress(destPath, current, Convert.ToInt32(total), timeTaken);
                }
            });
        }

        private bool STOR(STORStreamArgs args)
        {
            return STOR(args.DestinationPath, args.Source);
        }

        #endregion STOR - Store

        #region TYPE - Representation Type

        /// <summary>
        /// Sets the representation type on the data channel
        /// </summary>
        /// <param name="eProtocol">Representation type to sent</param>
        /// <returns>True if it was succesful</returns>
        private bool TYPE(TYPE.TransferProtocol eProtocol)
        {
            TYPE command = new TYPE(eProtocol);
            return SendCommand(command, true);
        }

        #endregion TYPE - Representation Type

        #region DELETE - Delete

        private bool DELETE(string a_strRemoteFile)
        {
            DELE command = new DELE(a_strRemoteFile);
            return SendCommand(command, true);
        }
        #endregion DELETE - Delete

        #region QUIT - Quit connection

        private bool QUIT()
        {
            return SendCommand(new QUIT(), true);
        }

        #endregion QUIT - Quit connection

        #endregion File System Commands
    }
}
