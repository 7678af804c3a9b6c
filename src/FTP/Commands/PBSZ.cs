/*
 * Sends PBSZ with the size written as decimal text, and expects reply 200.
 */
namespace Valmebex.Communications.FTP.Commands
{
    internal sealed class PBSZ : FtpCommand
    {
        public PBSZ(int size)
            : base("PBSZ", FtpCodes.CommandOK)
        {
            m_Parameters = size.ToString();
        }
    }
}
