namespace Valmebex.Communications.FTP.Commands
{
    //Request format: CWD <SP> <Directory> <CR><LF>
    internal sealed class CWD : FtpCommand
    {
        /// <summary>
        /// Only 250 counts as success; the path is sent as given.
        /// </summary>
        public CWD(string directory)
            :base("CWD", FtpCodes.RequestedFileActionOK)
        {
            m_Parameters = directory;
        }
    }
}
