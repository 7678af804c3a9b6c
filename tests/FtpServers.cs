/*
 * This xUnit fixture starts one Python FTP server process for the whole test run and tears it down
 * afterwards. It gives the tests the process's port for each server name, URIs and client settings
 * built from those ports, fresh folders under a temporary root, and free local ports. Two server
 * certificates are written, each signed by its own new CA. Only the first CA is added to the
 * CurrentUser Root store during the run, so the "untrusted" server can be told apart. Dispose
 * kills the process, removes that CA and deletes the root folder.
 */
namespace Valmebex.Communications.FTP.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Xunit;

    /// <summary>
    /// Starts tests/ftpserver.py (Debian's pyftpdlib) once for the test run, in a temporary root folder,
    /// with a throwaway CA that is trusted (CurrentUser Root store) until the run ends.
    /// </summary>
    public sealed class FtpServers : IDisposable
    {
        public const string User = "tester";
        public const string Password = "secret word";

        private Process m_Process;
        private X509Certificate2 m_TrustedCA;
        /// <summary>
        /// Maps each server name the script reports, such as list, mlsd or ipv6, to its port.
        /// </summary>
        private Dictionary<string, int> m_Ports = new Dictionary<string, int>();

        public string Root { get; private set; }

        public FtpServers()
        {
            this.Root = Directory.CreateTempSubdirectory("valmebex-ftp-").FullName;
            string certificates = Directory.CreateTempSubdirectory("valmebex-certs-").FullName;

            string trusted = System.IO.Path.Combine(certificates, "server.pem");
            string untrusted = System.IO.Path.Combine(certificates, "untrusted.pem");
            m_TrustedCA = WriteServerCertificate(trusted);
            // This call's CA is discarded and never trusted.
            WriteServerCertificate(untrusted);

            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(m_TrustedCA);
            }

            ProcessStartInfo start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true };
            foreach (string argument in new string[] { System.IO.Path.Combine(AppContext.BaseDirectory, "ftpserver.py"), this.Root, User, Password, trusted, untrusted })
            {
                start.ArgumentList.Add(argument);
            }

            m_Process = Process.Start(start);

            // The script prints exactly seven "name port" lines; for example "list 2121" stores
            // 2121 under "list". ReadLine blocks until each line arrives, so the constructor
            // returns only after the servers have reported their ports.
            for (int i = 0; i < 7; i++)
            {
                string[] line = m_Process.StandardOutput.ReadLine().Split(' ');
                m_Ports[line[0]] = int.Parse(line[1]);
            }
        }

        public int Port(string server)
        {
            return m_Ports[server];
        }

        public string Uri(string server)
        {
            // The ipv6 server is addressed as [::1], since IPv6 literals need brackets in a URI.
            return string.Format("ftp://{0}:{1}/", server == "ipv6" ? "[::1]" : "127.0.0.1", m_Ports[server]);
        }

        public FtpClientSettings Settings(string server, string password = Password)
        {
            return new FtpClientSettings(Uri(server), new NetworkCredential(User, password));
        }

        /// <summary>
        /// A connected client, and a fresh folder of the given name.
        /// </summary>
        public FtpClient Connect(string server, string folder, Action<FtpClientSettings> configure = null)
        {
            // The folder is recreated before connecting, so nothing is left from an earlier test
            // that used the same name.
            Folder(folder);
            FtpClientSettings settings = Settings(server);
            if (configure != null)
            {
                configure(settings);
            }

            FtpClient client = new FtpClient(settings);
            // The failure message includes the client's last exception, since Connect only returns
            // false.
            Assert.True(client.Connect(), "" + client.GetLastException());
            return client;
        }

        /// <summary>
        /// A fresh folder of the given name under the server's root.
        /// </summary>
        public void Folder(string folder)
        {
            string path = Local(folder);
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose a free loopback port. The listener stops
            // before returning, so the port is free at that moment but not reserved.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public string Local(string path)
        {
            // The leading slash is trimmed because Path.Combine would drop Root if the second
            // argument were rooted, so "/a" still maps under Root.
            return System.IO.Path.Combine(this.Root, path.TrimStart('/'));
        }

        public void Dispose()
        {
            m_Process.Kill();
            m_Process.WaitForExit();

            using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(m_TrustedCA);
            }

            Directory.Delete(this.Root, true);
        }

        // Writes a server certificate for localhost, 127.0.0.1 and ::1 with its key, signed by a new CA that it returns.
        private static X509Certificate2 WriteServerCertificate(string path)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;

            using (RSA caKey = RSA.Create(2048))
            using (RSA serverKey = RSA.Create(2048))
            {
                CertificateRequest caRequest = new CertificateRequest("CN=Valmebex test CA " + Guid.NewGuid(), caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Marks the certificate as a CA, with no path-length limit, in a critical
                // extension.
                caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
                // The CA is valid from one day back to one day ahead, which covers the server
                // certificate's window of one hour back to 20 hours ahead.
                X509Certificate2 ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(1));

                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                names.AddIpAddress(IPAddress.IPv6Loopback);

                CertificateRequest serverRequest = new CertificateRequest("CN=localhost", serverKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                serverRequest.CertificateExtensions.Add(names.Build());
                serverRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

                // The serial number is the 16 bytes of a new GUID.
                using (X509Certificate2 server = serverRequest.Create(ca, now.AddHours(-1), now.AddHours(20), Guid.NewGuid().ToByteArray()))
                {
                    // One PEM file holds the certificate followed by its RSA private key.
                    File.WriteAllText(path, server.ExportCertificatePem() + "\n" + serverKey.ExportRSAPrivateKeyPem() + "\n");
                }

                // The CA is returned as a new certificate loaded from its exported public part,
                // without the private key, which is disposed with caKey.
                return X509CertificateLoader.LoadCertificate(ca.Export(X509ContentType.Cert));
            }
        }
    }

    /// <summary>
    /// Ties the "ftp" collection to FtpServers, so xUnit creates one instance before the
    /// collection's first test and disposes it after the last.
    /// </summary>
    [CollectionDefinition("ftp")]
    public class FtpCollection : ICollectionFixture<FtpServers>
    {
    }
}
