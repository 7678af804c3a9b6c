/*
 * Sends STOR for a file path as a Write command, and accepts 150 or 125 to start the transfer.
 */
namespace Valmebex.Communications.FTP.Commands
{
    internal sealed class STOR : FtpDataCommand
    {
        public STOR(string filePath) : base("STOR", FtpDataType.Write, FtpCodes.FileStatusOK, FtpCodes.DataConnectionAlreadyOpen)
        {
            m_Parameters = filePath;
        }
    }
}
