/*
 * Sends the bare ABOR command, and only reply 226 counts as success.
 */
namespace Valmebex.Communications.FTP.Commands
{
    public class ABOR : FtpCommand
    {
        public ABOR()
            : base("ABOR", FtpCodes.ClosingDataConnection)
        {
        }
    }
}
