/*
 * Sends RNTO with the new name after RNFR, and success needs reply 250. RenameTo reads back the
 * parameter text.
 */
namespace Valmebex.Communications.FTP.Commands
{
    internal sealed class RNTO : FtpCommand
    {
        public string RenameTo
        {
            get
            {
                return m_Parameters;
            }
        }

        public RNTO(string a_strRenameTo)
            : base("RNTO", FtpCodes.RequestedFileActionOK)
        {
            m_Parameters = a_strRenameTo;
        }
    }
}
