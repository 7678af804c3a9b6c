/*
 * Formats the PORT command, which gives the server a local IPv4 address and port for the data
 * connection, and expects reply 200.
 */
namespace Valmebex.Communications.FTP.Commands
{
    using System.Net;

    public class PORT : FtpCommand
    {
        private IPEndPoint m_Endpoint = null;

        public PORT(IPEndPoint endpoint)
            : base("PORT", FtpCodes.CommandOK)
        {
            m_Endpoint = endpoint;
        }

        protected override string OnToString()
        {
            if (m_Endpoint == null)
            {
                return null;
            }

            string endpointport = EncodePort(m_Endpoint.Port);
            // Dots become commas, which forms the six-number layout only for dotted IPv4
            // addresses.
            string stringaddr = m_Endpoint.Address.ToString().Replace('.', ',');

            return string.Format("{0} {1},{2}", CommandPrefix, stringaddr, endpointport);
        }

        private string EncodePort(int port)
        {
            // Port 5000 splits into 19 and 136, because 19 * 256 + 136 = 5000, giving "PORT
            // 192,0,2,5,19,136".
            int hi = port >> 8;
            int low = port & 0xFF;
            return string.Format("{0},{1}", hi, low);
        }

        protected override void OnParse(FtpReply reply)
        {
            base.OnParse(reply);
        }
    }
}
