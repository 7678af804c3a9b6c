/*
 * Sends the bare QUIT command, and only reply 221 counts as success.
 */
namespace Valmebex.Communications.FTP.Commands
{
    internal sealed class QUIT : FtpCommand
    {
        public QUIT()
            : base("QUIT", FtpCodes.ServiceClosingControlConnection)
        {
        }
    }
}
