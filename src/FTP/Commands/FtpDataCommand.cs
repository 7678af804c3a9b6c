/*
 * Adds to a command the direction of the data it moves: None, Write or Read.
 */
namespace Valmebex.Communications.FTP.Commands
{
    public abstract class FtpDataCommand : FtpCommand
    {
        public FtpDataType DataDirection { get; protected set; }

        public FtpDataCommand(string strCommandPrefix, FtpDataType direction, params FtpCodes[] successCodes)
            : base(strCommandPrefix, successCodes)
        {
            this.DataDirection = direction;
        }
    }
}
