/*
 * Sends any caller-given command text with caller-chosen success codes and data direction. The
 * second constructor is for commands that move no data.
 */
namespace Valmebex.Communications.FTP.Commands
{
    internal sealed class Custom : FtpDataCommand 
    {
        public Custom(string strCommand, FtpDataType dataDirection, params FtpCodes[] codesExpectedResults)
            : base(strCommand, dataDirection, codesExpectedResults)
        {
        }

        public Custom(string strCommand, params FtpCodes[] codesExpectedResults)
            : base(strCommand, FtpDataType.None, codesExpectedResults)
        {
        }
    }
}
