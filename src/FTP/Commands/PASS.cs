/*
 * Sends PASS with the password as its parameter text, and only reply 230 counts as success. The
 * Password property reads back that same text.
 */
namespace Valmebex.Communications.FTP.Commands
{
    internal sealed class PASS : FtpCommand
    {
        public PASS(string password)
            : base("PASS", FtpCodes.UserLoggedIn)
        {
            Password = password;
        }

        public string Password
        {
            get
            {
                return m_Parameters;
            }
            private set
            {
                m_Parameters = value;
            }
        }
    }
}
