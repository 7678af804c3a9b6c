/*
 * Data direction of a command: None moves nothing, Write uploads and Read downloads.
 */
namespace Valmebex.Communications.FTP.Commands
{
    public enum FtpDataType { None, Write, Read }
}
