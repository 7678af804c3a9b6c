/*
 * Sends EPSV and builds the data endpoint from the port in the 229 reply and the address of the
 * control connection.
 */
namespace Valmebex.Communications.FTP.Commands
{
    using System;
    using System.Net;

    internal sealed class EPSV : FtpCommand
    {
        private IPEndPoint m_ControlEndPoint;

        public IPEndPoint DataConnection { get; set; }

        public EPSV(IPEndPoint controlEndPoint)
            : base("EPSV", FtpCodes.EnteringExtendedPassiveMode)
        {
            this.DataConnection = new IPEndPoint(new IPAddress(1), 21);
            m_ControlEndPoint = controlEndPoint;
        }

        protected override void OnParse(FtpReply reply)
        {
            base.OnParse(reply);

            // 229 Entering Extended PASSIVE Mode (|||6446|)
            string[] parts = reply.Message.Split('|');

            // Splitting "(|||6446|)" on '|' puts the port at index 3. The reply carries no
            // address, so the control endpoint's address is reused.
            this.DataConnection = new IPEndPoint(m_ControlEndPoint.Address, int.Parse(parts[3]));
        }
    }
}
