/*
 * Sends USER with the login name, and accepts either reply 331 or reply 230.
 */
namespace Valmebex.Communications.FTP.Commands
{
    internal sealed class USER : FtpCommand
    {
        public USER(string userName)
            : base("USER", FtpCodes.UserNameOK, FtpCodes.UserLoggedIn)
        {
            UserName = userName;
        }

        public string UserName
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

        public bool IsPasswordRequired
        {
            get
            {
                // Reply 331 means a password must follow. After reply 230 the user is already
                // logged in, so this reads false.
                return (ActualResponse.Code == FtpCodes.UserNameOK);
            }
        }
    }
}
