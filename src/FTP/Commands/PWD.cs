/*
 * Sends PWD and, on reply 257, takes the current directory from the quoted part of the reply
 * message.
 */
using System;

namespace Valmebex.Communications.FTP.Commands
{
    internal sealed class PWD : FtpCommand
    {
        public string CurrentDirectory { get; internal set; }

        public PWD()
            : base("PWD", FtpCodes.PathNameCreated)
        {
            CurrentDirectory = string.Empty;
        }

        protected override void OnParse(FtpReply reply)
        {
            string[] parts = reply.Message.Split(new char[] { '"' }, StringSplitOptions.RemoveEmptyEntries);

            // parts[0] is the directory only when the message begins with the opening quote. Any
            // text before that quote would be taken instead, and a message with no quotes is taken
            // whole.
            CurrentDirectory = parts[0];

            base.OnParse(reply);
        }
    }
}
