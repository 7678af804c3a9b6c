/*
 * Builds the AUTH command that asks the server to secure the control connection, and only reply
 * 234 counts as success.
 */
namespace Valmebex.Communications.FTP.Commands
{
    using System.Net;

    internal sealed class AUTH : FtpCommand
    {
        private SecurityProtocolType authorisation = SecurityProtocolType.Tls;

        public AUTH(SecurityProtocolType type)
            : base("AUTH", FtpCodes.AuthSuccessful)
        {
            this.Authorisation = type;
        }

        public SecurityProtocolType Authorisation
        {
            get 
            {
                return authorisation;
            }
            private set 
            {
                authorisation = value;
                // Only the exact Tls value is sent as TLS, and every other protocol value,
                // including Ssl3 or Tls12, is sent as SSL.
                m_Parameters = (authorisation == SecurityProtocolType.Tls) ? "TLS" : "SSL";
            }
        }
    }
}
