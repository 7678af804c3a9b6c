/*
 * Sends RETR for a file as a Read command. From the 150 or 125 reply it reads the byte count that
 * the server states in parentheses.
 */
using System;

namespace Valmebex.Communications.FTP.Commands
{
    internal sealed class RETR : FtpDataCommand
    {
        public RETR(string filePath) : base("RETR", FtpDataType.Read, FtpCodes.FileStatusOK, FtpCodes.DataConnectionAlreadyOpen)
        {
            m_Parameters = filePath;
            this.Size = 0;
        }

        public int Size { get; private set; }

        protected override void OnParse(FtpReply reply) 
        {
            base.OnParse(reply);

            // Format = 150 Opening ASCII mode data connection for win_autobackup_20070819125956.xml (6859274 bytes).

            int index1 = reply.Message.LastIndexOf('(') + 1;
            int index2 = reply.Message.LastIndexOf(')');

            // Invalid response was received.
            if (index1 == 0 || index2 < index1)
            {
                this.Size = 0;
            }
            else
            {
                string sizeString = reply.Message.Substring(index1, index2 - index1);
                string valueString = string.Empty;

                // Only the leading digits are kept, so "6859274 bytes" gives "6859274".
                foreach (char c in sizeString)
                {
                    if (Char.IsDigit(c))
                    {
                        valueString += c.ToString();
                    }
                    else
                    {
                        break;
                    }
                }

                int size = 0;

                // When there are no digits, or the number exceeds the Int32 range, TryParse fails
                // and Size keeps its earlier value of 0.
                if (Int32.TryParse(valueString, out size))
                {
                    this.Size = size;
                }
            }
        }
    }
}
