/*
 * Sends FEAT and, on reply 211, splits the reply message into one entry per CRLF-separated line.
 */
namespace Valmebex.Communications.FTP.Commands
{
    using System;
    using System.Collections.Generic;

    internal sealed class FEAT : FtpCommand
    {
        public FEAT() : base("FEAT", FtpCodes.SystemStatus)
        {
            this.Features = new List<string>();
        }

        public List<string> Features { get; private set; }

        protected override void OnParse(FtpReply reply)
        {
            // Parse response. <CRLF>211-
            this.Features.Clear();

            // RemoveEmptyEntries drops blank lines, including one after a trailing CRLF.
            this.Features.AddRange(reply.Message.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries));

            // The first and last lines are removed only when there are more than two lines, and
            // with two or fewer lines the list is kept whole.
            if (this.Features.Count > 2)
            {
                this.Features.RemoveAt(0);
                this.Features.RemoveAt(this.Features.Count - 1);
            }

            base.OnParse(reply);
        }
    }
}
