/*
 * Sends CLNT with caller-given text, and success requires reply 200.
 */
namespace Valmebex.Communications.FTP.Commands
{
    internal sealed class CLNT : FtpCommand
    {
        public CLNT(string parameters)
            : base("CLNT", FtpCodes.CommandOK)
        {
            m_Parameters = parameters;
        }
    }
}
