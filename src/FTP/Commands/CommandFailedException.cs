/*
 * Exception that carries the unexpected server reply, so callers can still read its code and
 * message.
 */
namespace Valmebex.Communications.FTP.Commands
{
    using System;

    public class CommandFailedException : Exception
    {
        public FtpReply FtpReply { get; private set; }

        public CommandFailedException(FtpReply reply)
            : base(reply.ToString()) 
        {
            this.FtpReply = reply;
        }
    }
}
