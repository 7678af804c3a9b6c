/*
 * Sends PROT with the chosen level's name, C, S, E or P, and expects reply 200.
 */
namespace Valmebex.Communications.FTP.Commands
{
    internal sealed class PROT : FtpCommand
    {
        public enum ProtectionLevel { C, S, E, P }

        public PROT(ProtectionLevel level) : base("PROT", FtpCodes.CommandOK)
        {
            m_Parameters = level.ToString();
        }
    }
}
