/*
 * Sends DELE for a remote file, and only reply 250 counts as success. The path is stored both in
 * its own field and as the parameter text.
 */
namespace Valmebex.Communications.FTP.Commands
{
    //Request format: DELE <SP> <FileToBeDeleted> <CR><LF>
    internal class DELE : FtpCommand
    {
        private string m_RemoteFile = string.Empty;

        public DELE(string a_strRemoteFile)
            : base("DELE", FtpCodes.RequestedFileActionOK)
        {
            m_RemoteFile = a_strRemoteFile;
            m_Parameters = a_strRemoteFile;
        }
    }
}
