/*
 * Sends TYPE with the enum letter I, A or E as its parameter, and expects reply 200.
 */
namespace Valmebex.Communications.FTP.Commands
{
    internal sealed class TYPE : FtpCommand
    {
        public enum TransferProtocol { I, A, E }

        public TYPE(TransferProtocol protocol)
            : base("TYPE", FtpCodes.CommandOK)
        {
            m_Parameters = protocol.ToString();
        }
    }
}
