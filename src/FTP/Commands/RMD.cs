namespace Valmebex.Communications.FTP.Commands
{
    //Request format: RMD <SP> <Directory> <CR><LF>
    internal sealed class RMD : FtpCommand
    {
        public RMD(string a_strDirectory)
            : base("RMD", FtpCodes.RequestedFileActionOK)
        {
            // Only 250 counts as success; the directory is sent as given.
            m_Parameters = a_strDirectory;
        }
    }
}
