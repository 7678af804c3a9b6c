/*
 * Formats the EPRT command, which gives the server a local address and port to connect back to for
 * data, and expects reply 200.
 */
namespace Valmebex.Communications.FTP.Commands
{
    using System.Net;
    using System.Net.Sockets;

    public class EPRT : FtpCommand
    {
        IPEndPoint m_Endpoint = null;

        public EPRT(IPEndPoint endpoint)
            : base("EPRT", FtpCodes.CommandOK)
        {
            m_Endpoint = endpoint;
        }

        protected override string OnToString()
        {
            if (m_Endpoint == null)
            {
                // With no endpoint the command has no text at all.
                return null;
            }

            // Family 1 is IPv4, and every other address family is sent as 2.
            int addressFamily = m_Endpoint.AddressFamily == AddressFamily.InterNetwork ? 1 : 2;
            string address = m_Endpoint.Address.ToString();

            return string.Format("{0} |{1}|{2}|{3}|", CommandPrefix, addressFamily, address, m_Endpoint.Port);
        }

        protected override void OnParse(FtpReply reply)
        {
            base.OnParse(reply);
        }
    }
}
