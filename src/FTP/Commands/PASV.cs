/*
 * Sends PASV and builds the data endpoint from the six numbers in the 227 reply.
 */
namespace Valmebex.Communications.FTP.Commands
{
    using System.Net;

    internal sealed class PASV : FtpCommand
    {
        public PASV()
            : base("PASV", FtpCodes.EnteringPassiveMode)
        {
            DataConnection = new IPEndPoint(new IPAddress(1), 21);
        }

        public IPEndPoint DataConnection { get; private set; }

        protected override void OnParse(FtpReply reply)
        {
            /*
             	*  Sample Response:
             	*  227 Entering Passive Mode (203,0,113,130,216,4)
             	*/

            try
            {
                int index1 = reply.Message.LastIndexOf('(') + 1;
                int index2 = reply.Message.LastIndexOf(')');

                // Takes the text inside the last pair of parentheses and splits it on commas,
                // giving four address parts followed by two port bytes.
                string[] parts = reply.Message.Substring(index1, index2 - index1).Split(',');

                IPAddress ip = IPAddress.Parse(string.Format("{0}.{1}.{2}.{3}", parts[0], parts[1], parts[2], parts[3]));
                // The port is the high byte times 256 plus the low byte, so "216,4" gives 55300.
                // byte.Parse rejects values above 255.
                int port = (byte.Parse(parts[4]) * 256) + byte.Parse(parts[5]);

                DataConnection = new IPEndPoint(ip, port);
            }
            catch
            {
                // A reply that cannot be parsed is recorded as the last exception. The earlier
                // DataConnection is kept, and the reply is still stored.
                m_lastException = new System.Exception(string.Format("{0} ({1})", Language.srDoesntConformToFTP, reply.ToString()));
            }

            base.OnParse(reply);
        }
    }
}
