/*
 * These xUnit tests drive FtpClient against the local FTP servers of the shared FtpServers
 * fixture. Each test picks a server by name, such as list, mlsd, ipv6, masquerade, explicit,
 * implicit or untrusted, and usually a fresh folder. It then checks the files under the fixture
 * root, the FTP commands the client logged, or the client's last exception. Client calls that fail
 * return false instead of throwing, so the tests read the failure through GetLastException.
 */
namespace Valmebex.Communications.FTP.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Security.Authentication;
    using System.Text;
    using Valmebex.Communications.FTP.Commands;
    using Valmebex.Communications.FTP.Storage;
    using Xunit;

    /// <summary>
    /// Test classes in the same xUnit collection share one FtpServers instance and do not run in
    /// parallel with each other, so the folders and servers are never used at the same time.
    /// </summary>
    [Collection("ftp")]
    public class FtpClientTests
    {
        private FtpServers m_Servers;

        public FtpClientTests(FtpServers servers)
        {
            m_Servers = servers;
        }

        /// <summary>
        /// The list fills as the client sends commands, and only entries in the Command state are
        /// kept. Only commands sent after this subscription are recorded.
        /// </summary>
        private static List<string> LogCommands(FtpClient client)
        {
            List<string> commands = new List<string>();
            client.MessageLog += (settings, state, dt, message) =>
            {
                if (state == FtpClient.MessageState.Command)
                {
                    commands.Add(message);
                }
            };
            return commands;
        }

        [Fact]
        public void ConnectLogsInAndCloseQuits()
        {
            FtpClient client = new FtpClient(m_Servers.Settings("list"));
            List<string> commands = LogCommands(client);

            Assert.True(client.Connect());
            Assert.True(client.IsConnected);
            Assert.Equal("/", client.WorkingDirectory);
            client.Close();

            Assert.False(client.IsConnected);
            Assert.Equal(new[] { "FEAT", "USER tester", "PASS **********", "TYPE I", "PWD", "QUIT" }, commands);

            // A wrong password makes Connect return false rather than throw. The 530 reply is kept
            // as a CommandFailedException that GetLastException returns.
            FtpClient refused = new FtpClient(m_Servers.Settings("list", "wrong"));
            Assert.False(refused.Connect());
            Assert.False(refused.IsConnected);
            Assert.Equal(FtpCodes.NotLoggedIn, Assert.IsType<CommandFailedException>(refused.GetLastException()).FtpReply.Code);
        }

        [Fact]
        public void ExplicitTlsSecuresControlAndData()
        {
            FtpClient client = new FtpClient(m_Servers.Settings("explicit"));
            client.Settings.UseSecurity = true;
            client.Settings.ServerName = "ftp://127.0.0.1/";
            List<string> commands = LogCommands(client);

            Assert.True(client.Connect(), "" + client.GetLastException());
            Assert.True(client.Store("/explicit.txt", "over TLS"));
            MemoryStream retrieved = new MemoryStream();
            // The last argument is 8, the byte length of "over TLS".
            Assert.True(client.Retrieve("/", "explicit.txt", retrieved, 8));
            client.Close();

            Assert.Equal("over TLS", Encoding.UTF8.GetString(retrieved.ToArray()));
            // AUTH TLS comes right after FEAT and before USER, and PBSZ 0 and PROT P follow the
            // login, so the data connections are protected as well.
            Assert.Equal(new[] { "FEAT", "AUTH TLS", "USER tester", "PASS **********", "PBSZ 0", "PROT P" }, commands.Take(6));

            // This server's certificate comes from a CA that the fixture never adds to the store,
            // so the TLS handshake fails and Connect returns false with an
            // AuthenticationException.
            FtpClient untrusted = new FtpClient(m_Servers.Settings("untrusted"));
            untrusted.Settings.UseSecurity = true;
            Assert.False(untrusted.Connect());
            Assert.IsType<AuthenticationException>(untrusted.GetLastException());
        }

        [Fact]
        public void ImplicitTlsConnectsOnTheSslPort()
        {
            FtpClient client = m_Servers.Connect("list", "implicit", settings =>
            {
                // Port 1 is not a port the fixture serves, so the connection succeeds only because
                // implicit TLS uses SSLPort, which is the implicit server's port.
                settings.Port = 1;
                settings.SSLPort = m_Servers.Port("implicit");
                settings.UseSecurity = true;
                settings.SSLSecurity = SecurityProtocolType.Ssl3;
            });
            // The file is written straight into the fixture root after connecting, and the listing
            // below still finds it.
            File.WriteAllText(m_Servers.Local("implicit/a.txt"), "secret");

            Assert.True(client.ListDirectory("/implicit", out List<FtpStorage> listing));
            client.Close();

            Assert.Equal("a.txt", Assert.Single(listing).Name);
        }
    
        [Fact]
        public void ListDirectoryThroughListAndMlsd()
        {
            // The same checks run against a LIST-based server and an MLSD-based server, and the
            // listing type reported must match each one.
            foreach (string server in new[] { "list", "mlsd" })
            {
                FtpClient client = m_Servers.Connect(server, "listing");
                // "eleven char" is 11 bytes, which is the Size the parsed entry must report.
                File.WriteAllText(m_Servers.Local("listing/my file.txt"), "eleven char");
                Directory.CreateDirectory(m_Servers.Local("listing/docs"));

                Assert.True(client.ListDirectory("/listing", out List<FtpStorage> listing));
                Assert.True(client.ListDirectoryRaw("/listing", out string raw, out DirectoryListingType type));
                Assert.True(client.ChangeWorkingDirectory("/listing"));
                // These overloads without a path list the working directory set by the CWD before
                // them, and they must give the same names and raw text as the calls with an
                // explicit path.
                Assert.True(client.ListDirectory(out List<FtpStorage> current));
                Assert.True(client.ListDirectoryRaw(out string currentRaw, out DirectoryListingType currentType));
                client.Close();

                FtpStorage file = listing.Single(entry => entry.Name == "my file.txt");
                Assert.Equal(11, file.Size);
                // Path holds the directory that contains the entry, not the full path of the file.
                Assert.Equal("/listing", file.Path);
                Assert.Equal(new[] { "docs", "my file.txt" }, listing.Select(entry => entry.Name).OrderBy(name => name));
                Assert.Equal(new[] { "docs", "my file.txt" }, current.Select(entry => entry.Name).OrderBy(name => name));
                Assert.Equal(server == "mlsd" ? DirectoryListingType.MLSD : DirectoryListingType.LIST, type);
                Assert.Equal(type, currentType);
                Assert.Contains("my file.txt", raw);
                Assert.Equal(raw, currentRaw);
            }
        }

        [Fact]
        public void CheckDirectoryExistsLooksInItsParent()
        {
            FtpClient client = m_Servers.Connect("list", "exists");
            Directory.CreateDirectory(m_Servers.Local("exists/here"));

            // A trailing slash and a relative name ("exists", resolved from the root) are both
            // accepted. A missing child and a missing parent both give false.
            Assert.True(client.CheckDirectoryExists("/exists/here/"));
            Assert.True(client.CheckDirectoryExists("exists"));
            Assert.False(client.CheckDirectoryExists("/exists/nowhere"));
            Assert.False(client.CheckDirectoryExists("/missing/here"));
            client.Close();
        }

        [Fact]
        public void ChangeAndPrintWorkingDirectory()
        {
            FtpClient client = m_Servers.Connect("list", "working");

            Assert.True(client.ChangeWorkingDirectory("/working"));
            Assert.Equal("/working", client.WorkingDirectory);
            Assert.True(client.PrintWorkingDirectory(out string printed));
            // A CWD to a directory that does not exist returns false instead of throwing.
            Assert.False(client.ChangeWorkingDirectory("/working/missing"));
            client.Close();

            Assert.Equal("/working", printed);
        }

        [Fact]
        public void MakeAndRemoveDirectories()
        {
            FtpClient client = m_Servers.Connect("list", "made");

            Assert.True(client.MakeDirectory("/made/one"));
            // MakeDirectories creates every missing level from two down to four in one call, while
            // MakeDirectory creates a single directory.
            Assert.True(client.MakeDirectories("/made/two/three/four"));
            Assert.True(Directory.Exists(m_Servers.Local("made/one")));
            Assert.True(Directory.Exists(m_Servers.Local("made/two/three/four")));

            Assert.True(client.RemoveDirectory("/made/one"));
            // The directory is already gone, so the second removal returns false.
            Assert.False(client.RemoveDirectory("/made/one"));
            client.Close();

            Assert.False(Directory.Exists(m_Servers.Local("made/one")));
        }

        [Fact]
        public void RenameMovesTheFile()
        {
            FtpClient client = m_Servers.Connect("list", "renamed");
            File.WriteAllText(m_Servers.Local("renamed/old.txt"), "content");

            Assert.True(client.Rename("/renamed/old.txt", "/renamed/new.txt"));
            // After the rename the old name no longer exists, so renaming it again fails.
            Assert.False(client.Rename("/renamed/old.txt", "/renamed/other.txt"));
            client.Close();

            Assert.Equal("content", File.ReadAllText(m_Servers.Local("renamed/new.txt")));
            Assert.False(File.Exists(m_Servers.Local("renamed/old.txt")));
        }

        [Fact]
        public void StoreFromStreamAndString()
        {
            FtpClient client = m_Servers.Connect("list", "stored");
            List<int> progress = new List<int>();
            // The handler records total minus current, which is the number of bytes still left to
            // send.
            client.UploadProgress += (name, current, total, taken) => progress.Add(total - current);
            byte[] bytes = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();

            Assert.True(client.Store("/stored/binary.bin", new MemoryStream(bytes)));
            Assert.True(client.Store("/stored/text.txt", "stored text"));
            client.Close();

            Assert.Equal(bytes, File.ReadAllBytes(m_Servers.Local("stored/binary.bin")));
            Assert.Equal("stored text", File.ReadAllText(m_Servers.Local("stored/text.txt")));
            Assert.Equal(0, progress.Last());
            // 5000 - 1024 = 3976 bytes left, a report that appears once the first 1024 bytes are
            // sent. The last report is 0, once the upload is complete.
            Assert.Contains(5000 - 1024, progress);
        }

        [Fact]
        public void RetrieveIntoStreamAndCache()
        {
            FtpClient client = m_Servers.Connect("mlsd", "retrieved");
            // The cast wraps i * 7 modulo 256, so the bytes vary across the whole file.
            byte[] bytes = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(m_Servers.Local("retrieved/data.bin"), bytes);
            List<int> progress = new List<int>();
            client.DownloadProgress += (name, current, total, taken) => progress.Add(current);

            MemoryStream stream = new MemoryStream();
            Assert.True(client.Retrieve("/retrieved", "data.bin", stream, bytes.Length));
            Assert.True(client.ListDirectory("/retrieved", out List<FtpStorage> listing));
            FtpStorage file = Assert.Single(listing);
            Assert.True(client.Retrieve(file));
            MemoryStream again = new MemoryStream();
            Assert.True(client.ChangeWorkingDirectory("/retrieved"));
            Assert.True(client.Retrieve("/retrieved", "data.bin", again, 1));
            Assert.False(client.Retrieve("/retrieved", "missing.bin", new MemoryStream(), 1));
            client.Close();

            Assert.Equal(bytes, stream.ToArray());
            Assert.Equal(bytes, ((MemoryStream)file.Cache).ToArray());
            Assert.Equal(bytes, again.ToArray());
            // The last download progress report equals the full byte count.
            Assert.Equal(bytes.Length, progress.Last());
        }

        [Fact]
        public void DeleteByPathAndByStorage()
        {
            FtpClient client = m_Servers.Connect("list", "deleted");
            File.WriteAllText(m_Servers.Local("deleted/one.txt"), "1");
            File.WriteAllText(m_Servers.Local("deleted/two.txt"), "2");

            Assert.True(client.Delete("/deleted/one.txt"));
            Assert.True(client.ListDirectory("/deleted", out List<FtpStorage> listing));
            // The only entry left after the first delete is two.txt, and it is deleted through its
            // FtpStorage entry.
            Assert.True(client.Delete(Assert.Single(listing)));
            // one.txt is already gone, so this second delete returns false.
            Assert.False(client.Delete("/deleted/one.txt"));
            client.Close();

            Assert.Empty(Directory.GetFiles(m_Servers.Local("deleted")));
        }

        [Fact]
        public void SendCommandForms()
        {
            FtpClient client = m_Servers.Connect("list", "commands");
            File.WriteAllText(m_Servers.Local("commands/a.txt"), "12345");

            Assert.True(client.SendCommand("NOOP"));
            Assert.True(client.SendCommand("CWD /commands", out FtpReply reply));
            Assert.Equal(FtpCodes.RequestedFileActionOK, reply.Code);
            Assert.True(client.SendCommand("SIZE a.txt", FtpCodes.FileStatus));
            // With CommandOK expected, the 213 reply counts as a failure. The exception message is
            // the reply as FtpReply.ToString formats it, where 5 is the byte length of "12345".
            Assert.False(client.SendCommand("SIZE a.txt", FtpCodes.CommandOK));
            Assert.Equal("213 5", client.GetLastException().Message);
            int closed = FtpServers.FreePort();
            // PORT carries the port as a high byte and a low byte. For example, 40000 becomes
            // 156,64 because 156 * 256 + 64 = 40000. FreePort released this port, so the server
            // cannot open the data connection and answers 425.
            Assert.False(client.SendCommand(string.Format("PORT 127,0,0,1,{0},{1}", closed >> 8, closed & 0xFF)));
            Assert.Equal(FtpCodes.CantOpenDataConnection, Assert.IsType<CommandFailedException>(client.GetLastException()).FtpReply.Code);
            // After the failed PORT, the control connection still accepts commands.
            Assert.True(client.SendCommand("NOOP"));

            MemoryStream names = new MemoryStream();
            // The data-transfer overloads write into a Stream or append to a string passed by ref.
            // They take the reply codes a server may send before the transfer, 150 or 125.
            Assert.True(client.SendCommand("NLST /commands", names, FtpDataType.Read, new[] { FtpCodes.FileStatusOK, FtpCodes.DataConnectionAlreadyOpen }));
            string listed = string.Empty;
            Assert.True(client.SendCommand("NLST /commands", ref listed, FtpDataType.Read, new[] { FtpCodes.FileStatusOK, FtpCodes.DataConnectionAlreadyOpen }));
            client.Close();

            Assert.Contains("a.txt", Encoding.UTF8.GetString(names.ToArray()));
            Assert.Contains("a.txt", listed);
        }

        private static void AssertListsInMode(FtpServers servers, string server, string expectedCommand, Action<FtpClientSettings> configure)
        {
            // Logging starts after Connect, so the login commands are not recorded and the first
            // logged command is the one that sets up the listing's data connection.
            FtpClient client = servers.Connect(server, "modes", configure);
            List<string> commands = LogCommands(client);
            File.WriteAllText(servers.Local("modes/a.txt"), "a");

            Assert.True(client.ListDirectory("/modes", out List<FtpStorage> listing), "" + client.GetLastException());
            client.Close();

            Assert.Equal("a.txt", Assert.Single(listing).Name);
            Assert.StartsWith(expectedCommand, commands.First());
        }

        [Fact]
        public void TransferModes()
        {
            AssertListsInMode(m_Servers, "list", "PASV", settings => { });
            // On the IPv6 server, passive mode is set up with EPSV instead of PASV, and active
            // mode with EPRT, where the 2 marks an IPv6 address.
            AssertListsInMode(m_Servers, "ipv6", "EPSV", settings => { });
            AssertListsInMode(m_Servers, "ipv6", "EPRT |2|::1|", settings => settings.UseActiveMode = true);
            AssertListsInMode(m_Servers, "list", "PORT 127,0,0,1,", settings => settings.UseActiveMode = true);
            // Every port from 40000 to 40100 has a high byte of 156, because 40000 / 256 and 40100
            // / 256 both round down to 156, so any port the client picks in the range gives this
            // prefix.
            AssertListsInMode(m_Servers, "list", "PORT 127,0,0,1,156,", settings =>
            {
                settings.UseActiveMode = true;
                settings.ActiveModePortBehavior = ActiveModePort.PortRange;
                settings.ActivePortRangeMinimum = 40000;
                settings.ActivePortRangeMaximum = 40100;
            });

            int port = FtpServers.FreePort();
            AssertListsInMode(m_Servers, "list", string.Format("PORT 127,0,0,1,{0},{1}", port >> 8, port & 0xFF), settings =>
            {
                settings.UseActiveMode = true;
                settings.ActiveModePortBehavior = ActiveModePort.SpecificPort;
                settings.ActiveModePort = port;
            });
        }

        [Fact]
        public void ActiveModeAsksForTheExternalAddress()
        {
            HttpListener answer = new HttpListener();
            int port = FtpServers.FreePort();
            answer.Prefixes.Add(string.Format("http://127.0.0.1:{0}/ip/", port));
            answer.Start();
            answer.GetContextAsync().ContinueWith(request =>
            {
                byte[] body = Encoding.ASCII.GetBytes("127.0.0.1");
                request.Result.Response.OutputStream.Write(body, 0, body.Length);
                request.Result.Response.Close();
            });

            AssertListsInMode(m_Servers, "list", "PORT 127,0,0,1,", settings =>
            {
                settings.UseActiveMode = true;
                settings.UseExternalIPForActiveMode = true;
                settings.ExternalIPResources.Add(string.Format("http://127.0.0.1:{0}/ip/", port));
            });
            // Once the listener is closed, the same address no longer answers, so the second
            // client cannot learn its external IP and its listing fails with that message.
            answer.Close();

            FtpClient unanswered = m_Servers.Connect("list", "modes", settings =>
            {
                settings.UseActiveMode = true;
                settings.UseExternalIPForActiveMode = true;
                settings.ExternalIPResources.Add(string.Format("http://127.0.0.1:{0}/ip/", port));
            });
            Assert.False(unanswered.ListDirectory("/modes", out List<FtpStorage> listing));
            unanswered.Close();
            Assert.Equal("Could not locate external IP.", unanswered.GetLastException().Message);
        }

        [Fact]
        public void PassiveFailureFallsBackToActiveMode()
        {
            FtpClient client = m_Servers.Connect("masquerade", "fallback");
            List<string> commands = LogCommands(client);
            File.WriteAllText(m_Servers.Local("fallback/a.txt"), "a");

            Assert.True(client.ListDirectory("/fallback", out List<FtpStorage> listing));
            client.Close();

            Assert.Equal("a.txt", Assert.Single(listing).Name);
            // PASV is sent first, yet a PORT command follows and the listing succeeds, so on this
            // server the failed passive attempt falls back to active mode.
            Assert.Equal("PASV", commands.First());
            Assert.Contains(commands, command => command.StartsWith("PORT 127,0,0,1,"));
        }

        [Fact]
        public void ChangeSettingsClosesAndMovesToTheNewServer()
        {
            FtpClient client = m_Servers.Connect("list", "changed");
            FtpClientSettings mlsd = m_Servers.Settings("mlsd");

            // ChangeSettings closes the connection and keeps the given settings object itself. A
            // new Connect is needed before the next command.
            client.ChangeSettings(mlsd);
            Assert.False(client.IsConnected);
            Assert.Same(mlsd, client.Settings);
            Assert.True(client.Connect());
            Assert.True(client.ListDirectoryRaw("/changed", out string listing, out DirectoryListingType type));
            client.Close();

            Assert.Equal(DirectoryListingType.MLSD, type);
        }

        [Fact]
        public void PathHelpers()
        {
            // Slashes are merged at each join and a trailing slash is dropped, so "/a/" + "b" +
            // "c/" gives "/a/b/c". A leading slash appears only if the first part has one.
            Assert.Equal("/a/b/c", FtpClient.PathCombine("/a/", "b", "c/"));
            Assert.Equal("a/b", FtpClient.PathCombine("a", "b"));
            Assert.Equal("/c", FtpClient.PathCombine("/", "c"));
            Assert.Equal("a/b/", FtpClient.FormatPath("a", "b"));
            // FormatPath ends the joined folders with a slash, and FormatFilePath appends the file
            // name given first, so "f.txt", "a", "b" gives "a/b/f.txt".
            Assert.Equal("a/b/f.txt", FtpClient.FormatFilePath("f.txt", "a", "b"));
        }
}
}
