/*
 * xUnit tests for the FTP client's parsing and formatting rules. They cover multi-line reply
 * reading, directory-listing lines in MLSD, Unix and DOS layouts, reply parsing by individual
 * commands, command text output, and settings copying and display. Every input is built in memory,
 * so no test opens a connection. The Reply helper lets each command parse text through the same
 * FtpReply.Parse path the reply test checks.
 */
namespace Valmebex.Communications.FTP.Tests
{
    using System.IO;
    using System.Net;
    using System.Text;
    using Valmebex.Communications.FTP.Commands;
    using Valmebex.Communications.FTP.Http;
    using Valmebex.Communications.FTP.Storage;
    using Xunit;

    public class RuleTests
    {
        /// <summary>
        /// Wraps the text in a UTF-8 reader and parses one reply from it, so a test can hand a
        /// command a reply without a stream of its own.
        /// </summary>
        private static FtpReply Reply(string text)
        {
            return FtpReply.Parse(new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(text))));
        }

        [Fact]
        public void ReplyParseReadsOneWholeReply()
        {
            StreamReader reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(
                "211-Features supported:\r\n AUTH TLS\r\n MLSD\r\n211 End FEAT.\r\n230 Login successful.\r\n")));

            // Both replies share one reader, so this call must stop after the closing "211 End
            // FEAT." line. That line repeats the code followed by a space, and stopping there lets
            // the next call start at the 230 line.
            FtpReply features = FtpReply.Parse(reader);
            FtpReply login = FtpReply.Parse(reader);

            Assert.Equal(FtpCodes.SystemStatus, features.Code);
            // Continuation lines lose their leading space, the code prefixes are dropped, and the
            // lines are joined with CRLF.
            Assert.Equal("Features supported:\r\nAUTH TLS\r\nMLSD\r\nEnd FEAT.", features.Message);
            Assert.Equal("230 Login successful.", login.ToString());
            // Once the stream is used up, another Parse throws IOException instead of returning an
            // empty reply.
            Assert.Throws<IOException>(() => FtpReply.Parse(reader));
        }

        [Theory]
        [InlineData("type=file;size=11;modify=20261210134200; a b.txt", FtpStorage.ParseType.MLSD, "a b.txt", 11)]
        [InlineData("type=dir;modify=20261210134200; docs", FtpStorage.ParseType.MLSD, "docs", 0)]
        [InlineData("-rw-r--r--   1 user     group          11 Dec 10 13:42 my file.txt", FtpStorage.ParseType.Auto, "my file.txt", 11)]
        [InlineData("drwxr-xr-x   2 user     group        4096 Jan 02  2025 docs", FtpStorage.ParseType.Auto, "docs", 4096)]
        [InlineData("12-10-26  01:28PM       <DIR>          docs", FtpStorage.ParseType.Auto, "docs", 0)]
        [InlineData("12-10-26  01:28PM                   11 a.txt", FtpStorage.ParseType.Auto, "a.txt", 11)]
        public void StorageParseReadsEntries(string line, FtpStorage.ParseType type, string name, long size)
        {
            FtpStorage entry = new FtpStorage(null);

            // FullPath is the prefix followed directly by the name, so the prefix must end in a
            // separator. Names keep their inner spaces. A DOS <DIR> line and an MLSD dir entry
            // give size 0, while a Unix directory keeps its listed 4096.
            Assert.True(entry.Parse(line, "/dir/", type));
            Assert.Equal(name, entry.Name);
            Assert.Equal(size, entry.Size);
            Assert.Equal("/dir/" + name, entry.FullPath);
        }

        [Theory]
        [InlineData("total 8", FtpStorage.ParseType.Auto)]
        [InlineData("type=cdir;modify=20261210134200; /dir", FtpStorage.ParseType.MLSD)]
        [InlineData("type=pdir;modify=20261210134200; ..", FtpStorage.ParseType.MLSD)]
        [InlineData("nonsense", FtpStorage.ParseType.MLSD)]
        public void StorageParseRefusesLinesThatAreNoEntry(string line, FtpStorage.ParseType type)
        {
            // Parse returns false for a Unix "total" line, for the MLSD cdir and pdir entries, and
            // for text with no facts.
            Assert.False(new FtpStorage(null).Parse(line, "/", type));
        }

        [Fact]
        public void CommandsParseTheirReplies()
        {
            PASV pasv = new PASV();
            // The first four numbers form the address and the last two form the port: 216*256+4 =
            // 55300.
            Assert.True(pasv.Parse(Reply("227 Entering Passive Mode (203,0,113,130,216,4).")));
            Assert.Equal(new IPEndPoint(IPAddress.Parse("203.0.113.130"), 55300), pasv.DataConnection);
            // This reply has no parenthesised numbers. The return value is not checked, but the
            // recorded exception message must start with the non-conformance text.
            pasv.Parse(Reply("227 Entering Passive Mode"));
            Assert.StartsWith(Language.srDoesntConformToFTP, pasv.GetLastException().Message);

            EPSV epsv = new EPSV(new IPEndPoint(IPAddress.IPv6Loopback, 21));
            // The reply carries only the port between pipes. The address comes from the endpoint
            // given to the constructor, so the result is IPv6 loopback:6446.
            Assert.True(epsv.Parse(Reply("229 Entering extended passive mode (|||6446|).")));
            Assert.Equal(new IPEndPoint(IPAddress.IPv6Loopback, 6446), epsv.DataConnection);

            RETR retr = new RETR("a.xml");
            Assert.True(retr.Parse(Reply("150 Opening ASCII mode data connection for a.xml (6859274 bytes).")));
            Assert.Equal(6859274, retr.Size);
            // The last parenthesised text is not a byte count here. Parse still succeeds and Size
            // falls back to 0, replacing the earlier 6859274.
            Assert.True(retr.Parse(Reply("150 Opening data connection for notes (old) (2.txt")));
            Assert.Equal(0, retr.Size);

            PWD pwd = new PWD();
            // The path is taken from between the quotes, inner space included.
            Assert.True(pwd.Parse(Reply("257 \"/some dir\" is the current directory.")));
            Assert.Equal("/some dir", pwd.CurrentDirectory);

            FEAT feat = new FEAT();
            // Only the indented lines become features, trimmed and kept in order. The header and
            // closing lines are left out.
            Assert.True(feat.Parse(Reply("211-Features:\r\n MLSD\r\n AUTH TLS\r\n211 End\r\n")));
            Assert.Equal(new[] { "MLSD", "AUTH TLS" }, feat.Features);

            // A 550 reply makes Parse return false and records a CommandFailedException whose
            // message is the whole reply text. The earlier CurrentDirectory stays unchanged.
            Assert.False(pwd.Parse(Reply("550 No.")));
            Assert.Equal("550 No.", Assert.IsType<CommandFailedException>(pwd.GetLastException()).Message);
            Assert.Equal("/some dir", pwd.CurrentDirectory);
        }

        [Fact]
        public void CommandStrings()
        {
            // The port is split into high and low bytes: 40000 = 156*256+64.
            Assert.Equal("PORT 192,168,0,2,156,64", new PORT(new IPEndPoint(IPAddress.Parse("192.168.0.2"), 40000)).ToString());
            // EPRT uses 1 for IPv4 and 2 for IPv6, with every field closed by a pipe.
            Assert.Equal("EPRT |1|10.0.0.1|21|", new EPRT(new IPEndPoint(IPAddress.Parse("10.0.0.1"), 21)).ToString());
            Assert.Equal("EPRT |2|::1|40000|", new EPRT(new IPEndPoint(IPAddress.IPv6Loopback, 40000)).ToString());
            Assert.Equal("RETR dir/a.txt", new RETR("dir/a.txt").ToString());
            Assert.Equal("PWD", new PWD().ToString());
            Assert.Equal("AUTH TLS", new AUTH(SecurityProtocolType.Tls).ToString());
        }

        [Fact]
        public void SettingsCopyAndToString()
        {
            FtpClientSettings settings = new FtpClientSettings("ftp://files.example:2121/", new NetworkCredential("user", "pw"));
            settings.UseActiveMode = true;
            settings.ActiveModePortBehavior = ActiveModePort.PortRange;
            settings.ExternalIPResources.Add("http://127.0.0.1/ip");
            HttpFtpClientSettings copy = new HttpFtpClientSettings(new System.Uri("ftp://other/"), new System.Uri("http://proxy/"), null);
            // Copy overwrites the host given in the constructor, so both objects then print
            // user@host:port.
            copy.Copy(settings);

            Assert.Equal("user@files.example:2121", settings.ToString());
            Assert.Equal("user@files.example:2121", copy.ToString());
            Assert.True(copy.UseActiveMode);
            Assert.Equal(ActiveModePort.PortRange, copy.ActiveModePortBehavior);
            Assert.Equal(settings.ExternalIPResources, copy.ExternalIPResources);
            // A URI without a port falls back to 21.
            Assert.Equal(21, new FtpClientSettings("ftp://files.example/", null).Port);

            HttpFtpClientSettings http = new HttpFtpClientSettings("ftp://x/", new System.Uri("http://proxy/"), null) { UseHttp = true };
            // Copying HTTP settings carries over UseHttp and HttpUri. Null credentials leave the
            // user part empty, and ToString adds the "[HTTP] " prefix.
            copy.Copy(http);
            Assert.Equal("[HTTP] @x:21", copy.ToString());
            Assert.Equal(new System.Uri("http://proxy/"), copy.HttpUri);

#pragma warning disable SYSLIB0014
            HttpWebRequest request = WebRequest.CreateHttp("http://127.0.0.1:8080/ftp/");
#pragma warning restore SYSLIB0014
            request.Credentials = new NetworkCredential("web", "pw");
            // Host, port and user name are taken from the request's URI and credentials.
            FtpClientSettings fromRequest = Shared.GetFtpSettings(request);
            Assert.Equal("web@127.0.0.1:8080", fromRequest.ToString());
            // The client string is a fixed product name followed by the version of the assembly
            // that holds Shared.
            Assert.Equal("Valmebex Http-over-FTP " + typeof(Shared).Assembly.GetName().Version, fromRequest.ClientToString());
        }
    }
}
