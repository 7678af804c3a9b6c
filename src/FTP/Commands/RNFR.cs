/*
 * Sends RNFR naming the file to rename. Reply 350 means the server now waits for RNTO.
 */
namespace Valmebex.Communications.FTP.Commands
{
    internal sealed class RNFR : FtpCommand
    {
        public string RenameFrom
        {
            get
            {
                return m_Parameters;
            }
        }

        public RNFR(string a_strRenameFrom)
            : base("RNFR", FtpCodes.RequestedFileAction)
        {
            m_Parameters = a_strRenameFrom;
        }
    }
}
