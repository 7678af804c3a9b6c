/*
 * Holds the settings an FTP client connects with: server host and ports, credentials, security
 * mode, active-mode data-connection options and a client name and version. The constructors take
 * the host and control port from a URI and set defaults: port 990 for implicit security, explicit
 * TLS, and a version read from this assembly unless one is given. Copy overwrites every setting
 * from another instance, and ClientToString and ToString format the settings as text.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Valmebex.Communications.FTP
{
    public class FtpClientSettings
    {
        private string m_Version;

        public string ServerName { get; set; }

        public int Port { get; set; }

        public int SSLPort { get; set; }

        public NetworkCredential Credentials { get; set; }

        public bool UseSecurity { get; set; }

        /// <summary>
        /// Tls: explicit security (AUTH TLS) on Port. Ssl3: implicit security from the first byte on SSLPort.
        /// </summary>
        public SecurityProtocolType SSLSecurity { get; set; }

        public string SoftwareName { get; set; }

        public bool UseActiveMode { get; set; }

        public bool UseExternalIPForActiveMode { get; set; }

        /// <summary>
        /// Addresses of pages whose body is this machine's external IP address.
        /// </summary>
        public List<string> ExternalIPResources { get; set; }

        public ActiveModePort ActiveModePortBehavior { get; set; }

        public int ActivePortRangeMinimum { get; set; }

        public int ActivePortRangeMaximum { get; set; }

        public int ActiveModePort { get; set; }

        public FtpClientSettings(string a_ServerUri, NetworkCredential a_Credentials)
            : this(new Uri(a_ServerUri), a_Credentials)
        {
        }

        public FtpClientSettings(Uri a_ServerUri, NetworkCredential a_Credentials)
        {
            this.ServerName = a_ServerUri.DnsSafeHost;
            this.Port = a_ServerUri.IsDefaultPort ? 21 : a_ServerUri.Port;
            this.SSLPort = 990;
            this.Credentials = a_Credentials;
            this.SSLSecurity = SecurityProtocolType.Tls;
            this.SoftwareName = "Valmebex FTP";
            this.ExternalIPResources = new List<string>();
            // The version is this assembly's four-part version string, not that of the calling
            // program.
            m_Version = typeof(FtpClientSettings).Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// The URI constructor runs first and sets every default, and then these arguments replace
        /// the name, the security flag and the version.
        /// </summary>
        public FtpClientSettings(string a_ServerUri, NetworkCredential a_Credentials, string a_SoftwareName, string a_Version, bool a_UseSecurity)
            : this(a_ServerUri, a_Credentials)
        {
            this.SoftwareName = a_SoftwareName;
            this.UseSecurity = a_UseSecurity;
            m_Version = a_Version;
        }

        /// <summary>
        /// The client's name and version, as sent to the server with CLNT.
        /// </summary>
        public string ClientToString()
        {
            return string.Format("{0} {1}", this.SoftwareName, m_Version);
        }

        public virtual void Copy(FtpClientSettings a_CopyFrom)
        {
            m_Version = a_CopyFrom.m_Version;
            this.ServerName = a_CopyFrom.ServerName;
            this.Port = a_CopyFrom.Port;
            this.SSLPort = a_CopyFrom.SSLPort;
            this.Credentials = a_CopyFrom.Credentials;
            this.UseSecurity = a_CopyFrom.UseSecurity;
            this.SSLSecurity = a_CopyFrom.SSLSecurity;
            this.SoftwareName = a_CopyFrom.SoftwareName;
            this.UseActiveMode = a_CopyFrom.UseActiveMode;
            this.UseExternalIPForActiveMode = a_CopyFrom.UseExternalIPForActiveMode;
            // A new list is built so that later edits to either instance's list do not reach the
            // other, but Credentials stays one shared object. A null source list throws
            // ArgumentNullException.
            this.ExternalIPResources = new List<string>(a_CopyFrom.ExternalIPResources);
            this.ActiveModePortBehavior = a_CopyFrom.ActiveModePortBehavior;
            this.ActivePortRangeMinimum = a_CopyFrom.ActivePortRangeMinimum;
            this.ActivePortRangeMaximum = a_CopyFrom.ActivePortRangeMaximum;
            this.ActiveModePort = a_CopyFrom.ActiveModePort;
        }

        public override string ToString()
        {
            // A null Credentials gives an empty user name, as in "@host:21", and the password is
            // never included.
            return string.Format("{0}@{1}:{2}", this.Credentials == null ? string.Empty : this.Credentials.UserName, this.ServerName, this.Port);
        }
    }
}
