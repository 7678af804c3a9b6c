namespace Valmebex.Communications.FTP.Commands
{
    //Request format: MKD <SP> <Directory> <CR><LF>
    internal sealed class MKD : FtpCommand
    {
        /// <summary>
        /// Only 257 counts as success; the directory name is sent as given.
        /// </summary>
        public MKD(string directory)
            : base("MKD", FtpCodes.PathNameCreated)
        {
            m_Parameters = directory;
        }
    }
}
