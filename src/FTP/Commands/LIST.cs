/*
 * Sends LIST for a folder as a Read command. Either 150 or 125 counts as the reply that opens the
 * transfer.
 */
using Valmebex.Communications.FTP.Storage;

namespace Valmebex.Communications.FTP.Commands
{
    internal sealed class LIST : FtpDataCommand
    {
        public LIST(string strFolder)
            : base("LIST", FtpDataType.Read, FtpCodes.FileStatusOK, FtpCodes.DataConnectionAlreadyOpen)
        {
            m_Parameters = strFolder;
        }

        protected override void OnParse(FtpReply reply)
        {
            base.OnParse(reply);
        }
    }
}
