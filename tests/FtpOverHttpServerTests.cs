/*
 * These tests exercise FtpOverHttpServer as Program.Create builds it, sending FTP commands over
 * HTTP to the fixture's FTP servers. Send builds one request with the custom FTP method and
 * command headers, using HTTP Basic credentials that are passed through as the FTP login. Each
 * test reads the reply code and message from the response headers, the transferred data from the
 * body, and the sessions from a plain GET on the same address.
 */
namespace Valmebex.Communications.FTP.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using Valmebex.Communications.FTP.Commands;
    using Valmebex.Communications.FTP.Http;
    using Xunit;

    [Collection("ftp")]
    public class FtpOverHttpServerTests
    {
        private FtpServers m_Servers;

        public FtpOverHttpServerTests(FtpServers servers)
        {
            m_Servers = servers;
        }

        // The server as the program joins it, on a free port, with its address.
        private FtpOverHttpServer Start(string ftpServerUri, out Uri address, params Uri[] allowedFtpServers)
        {
            ushort port = (ushort)FtpServers.FreePort();
            FtpOverHttpServer server = Program.Create(port, "ftp", new Uri(ftpServerUri), allowedFtpServers);
            server.Start();
            // The trailing "/ftp/" matches the path "ftp" passed to Create, so requests reach the
            // server.
            address = new Uri(string.Format("http://127.0.0.1:{0}/ftp/", port));
            return server;
        }

        private static HttpClient Http(string password = FtpServers.Password)
        {
            HttpClient http = new HttpClient();
            // The Basic credential is the Base64 of "user:password". The server logs in to FTP
            // with it, so a wrong password here shows up as an FTP 530.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(FtpServers.User + ":" + password)));
            return http;
        }

        /// <summary>
        /// The codes are a comma-separated list of FtpCodes names, for example
        /// "FileStatusOK,DataConnectionAlreadyOpen". The server URI header and the body are added
        /// only when a value is given.
        /// </summary>
        private static HttpResponseMessage Send(HttpClient http, Uri address, string command, FtpDataType type, string codes, byte[] body = null, string ftpServerUri = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(Shared.FTP_METHOD), address);
            request.Headers.Add(Shared.COMMAND_HEADER, command);
            request.Headers.Add(Shared.DATA_TYPE_HEADER, type.ToString());
            request.Headers.Add(Shared.EXPECTED_CODES_HEADER, codes);
            if (ftpServerUri != null)
            {
                request.Headers.Add(Shared.SERVERURI_HEADER, ftpServerUri);
            }
            if (body != null)
            {
                request.Content = new ByteArrayContent(body);
            }
            return http.Send(request);
        }

        private static string Header(HttpResponseMessage response, string name)
        {
            // Single throws when the header is missing or repeated, so each check also proves the
            // header was sent exactly once.
            return response.Headers.GetValues(name).Single();
        }

        [Fact]
        public void CommandWithoutDataThenServerInformation()
        {
            m_Servers.Folder("http-none");
            FtpOverHttpServer server = Start(m_Servers.Uri("list"), out Uri address);
            HttpClient http = Http();

            HttpResponseMessage made = Send(http, address, "MKD /http-none/made", FtpDataType.None, "PathNameCreated");
            // A plain GET on the address returns the server information text instead of running a
            // command.
            string information = http.GetStringAsync(address).Result;
            server.Close();

            Assert.Equal("257", Header(made, Shared.REPLY_CODE_HEADER));
            Assert.Contains("/http-none/made", Header(made, Shared.REPLY_MSG_HEADER));
            Assert.True(Directory.Exists(m_Servers.Local("http-none/made")));
            Assert.Contains("Active sessions:", information);
            // Each session is listed as user@host:port for the FTP server it uses.
            Assert.Contains(string.Format("{0}@127.0.0.1:{1}", FtpServers.User, m_Servers.Port("list")), information);
        }

        [Fact]
        public void ReadAndWriteCarryTheBody()
        {
            m_Servers.Folder("http-data");
            FtpOverHttpServer server = Start(m_Servers.Uri("list"), out Uri address);
            HttpClient http = Http();
            byte[] bytes = Enumerable.Range(0, 70000).Select(i => (byte)(i % 251)).ToArray();

            HttpResponseMessage stored = Send(http, address, "STOR /http-data/up.bin", FtpDataType.Write, "FileStatusOK,DataConnectionAlreadyOpen", bytes);
            HttpResponseMessage retrieved = Send(http, address, "RETR /http-data/up.bin", FtpDataType.Read, "FileStatusOK,DataConnectionAlreadyOpen");
            HttpResponseMessage listed = Send(http, address, "LIST /http-data", FtpDataType.Read, "FileStatusOK,DataConnectionAlreadyOpen");
            server.Close();

            // The STOR reply may be 150 or 125, the two codes given as expected.
            Assert.Contains(Header(stored, Shared.REPLY_CODE_HEADER), new[] { "125", "150" });
            Assert.Equal(bytes, File.ReadAllBytes(m_Servers.Local("http-data/up.bin")));
            Assert.Equal(bytes, retrieved.Content.ReadAsByteArrayAsync().Result);
            // The LIST output includes the uploaded file's size of 70000.
            Assert.Contains("70000", listed.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void WrongPasswordAnswers530()
        {
            FtpOverHttpServer server = Start(m_Servers.Uri("list"), out Uri address);

            HttpResponseMessage refused = Send(Http("wrong"), address, "PWD", FtpDataType.None, "PathNameCreated");
            string information = Http().GetStringAsync(address).Result;
            server.Close();

            Assert.Equal("530", Header(refused, Shared.REPLY_CODE_HEADER));
            // After the failed login, the information page shows no sessions.
            Assert.DoesNotContain("Active sessions:", information);
        }

        [Fact]
        public void ServerUriHeaderChoosesTheFtpServer()
        {
            FtpOverHttpServer server = Start("ftp://127.0.0.1:1/", out Uri address, new Uri(m_Servers.Uri("list")));
            HttpClient http = Http();

            HttpResponseMessage unreachable = Send(http, address, "PWD", FtpDataType.None, "PathNameCreated");
            HttpResponseMessage chosen = Send(http, address, "PWD", FtpDataType.None, "PathNameCreated", null, m_Servers.Uri("list"));
            HttpResponseMessage notAllowed = Send(http, address, "PWD", FtpDataType.None, "PathNameCreated", null, m_Servers.Uri("mlsd"));
            server.Close();

            // Without the header the unreachable default is used, and a header that names a server
            // outside the allowed list, such as mlsd, also gets 421.
            Assert.Equal("421", Header(unreachable, Shared.REPLY_CODE_HEADER));
            Assert.Equal("257", Header(chosen, Shared.REPLY_CODE_HEADER));
            Assert.Equal("421", Header(notAllowed, Shared.REPLY_CODE_HEADER));
        }

        [Fact]
        public void RestartCloseAndEvents()
        {
            FtpOverHttpServer server = Start(m_Servers.Uri("list"), out Uri address);
            List<string> events = new List<string>();
            // These handlers are added after Program.Create's console handlers, so both sets run.
            server.RequestReceived += (sender, e) => events.Add("request " + e.Request.HttpMethod);
            server.ResponseComplete += (sender, e) => events.Add("response " + e.Succeeded);
            server.MessageLog += (settings, state, dt, message) => events.Add(state + " " + message);

            server.Restart();
            HttpResponseMessage reply = Send(Http(), address, "PWD", FtpDataType.None, "PathNameCreated");
            server.LogError(new Exception("outer", new Exception("inner")), null);
            server.Close();

            Assert.False(server.IsListening);
            Assert.Equal("257", Header(reply, Shared.REPLY_CODE_HEADER));
            Assert.Equal("request FTP", events.First());
            Assert.Contains("Command PWD", events);
            Assert.Contains("response True", events);
            // (?s) lets . match newlines. The error entry shows "EXCEPTION OCCURED ---" followed
            // by the outer and then the inner message, and nothing is logged after it during
            // Close.
            Assert.Matches(@"(?s)^Error .*EXCEPTION OCCURED ---\s+outer\s+inner", events.Last());
        }

        [Fact]
        public void ProgramRunsUntilCtrlC()
        {
            m_Servers.Folder("http-program");
            File.WriteAllText(m_Servers.Local("http-program/a.txt"), "a");
            int port = FtpServers.FreePort();
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string argument in new string[] { Path.Combine(AppContext.BaseDirectory, "Valmebex.FtpOverHttp.Server.dll"), port.ToString(), "ftp", m_Servers.Uri("list"), "-forceftpfallback" })
            {
                start.ArgumentList.Add(argument);
            }

            Process program = Process.Start(start);
            // The first output line is the banner from WriteServerInformation, written after
            // Start, so reading it waits until the server is listening.
            string first = program.StandardOutput.ReadLine();
            HttpResponseMessage listed = Send(Http(), new Uri(string.Format("http://127.0.0.1:{0}/ftp/", port)), "LIST /http-program", FtpDataType.Read, "FileStatusOK,DataConnectionAlreadyOpen");
            // SIGINT raises Console.CancelKeyPress in the child. Main's handler cancels
            // termination and sets the stop event, so the program closes the server and exits with
            // code 0.
            Process.Start("kill", "-INT " + program.Id).WaitForExit();
            string output = program.StandardOutput.ReadToEnd();

            Assert.True(program.WaitForExit(10000));
            Assert.Equal(0, program.ExitCode);
            Assert.StartsWith("Valmebex Ftp-over-Http Server v", first);
            Assert.Contains("a.txt", listed.Content.ReadAsStringAsync().Result);
            // This message appears because the command line includes -forceftpfallback.
            Assert.Contains("Active mode fallback successful.", output);
        }
    }
}
