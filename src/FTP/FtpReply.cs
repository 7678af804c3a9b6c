/*
 * Models one FTP server reply as a numeric code plus message text. Parse reads lines from a
 * StreamReader until the reply is complete, and it joins the lines of a multi-line reply with
 * CRLF. ToString writes the reply back as "code message".
 */
namespace Valmebex.Communications.FTP
{
    using System;
    using System.IO;
    using System.Text;

    public class FtpReply
    {
        public FtpCodes Code { get; private set; }

        public string Message { get; private set; }

        public FtpReply()
            : this(FtpCodes.Unknown, string.Empty)
        {
        }

        public FtpReply(FtpCodes code, string message)
        {
            this.Code = code;
            this.Message = message;
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", (int)Code, Message);
        }

        /// <summary>
        /// Reads one whole reply: a single line "230 text", or the lines of a multi-line
        /// reply from "211-text" up to the line that starts with "211 ".
        /// </summary>
        public static FtpReply Parse(StreamReader reader)
        {
            string line = ReadLine(reader);
            // The first three characters are taken as the code, so a line shorter than three
            // characters makes Substring throw.
            string code = line.Substring(0, 3);
            // Text after the fourth character is kept, so "230 Logged in" gives "Logged in", and a
            // bare "230" gives an empty message.
            StringBuilder message = new StringBuilder(line.Length > 4 ? line.Substring(4) : string.Empty);

            // For example, "211-Features", then " MLSD", then "211 End" builds
            // "Features\r\nMLSD\r\nEnd". Continuation lines are trimmed, and the closing line
            // loses its "211 " prefix.
            if (line.Length > 3 && line[3] == '-')
            {
                do
                {
                    line = ReadLine(reader);
                    message.Append("\r\n");
                    message.Append(line.StartsWith(code + " ") ? line.Substring(4) : line.Trim());
                }
                while (!line.StartsWith(code + " ") && line != code);
            }

            // int.Parse throws on a code that is not numeric. The cast accepts any number, even
            // one that FtpCodes does not name.
            return new FtpReply((FtpCodes)int.Parse(code), message.ToString());
        }

        private static string ReadLine(StreamReader reader)
        {
            string line = reader.ReadLine();

            if (line == null)
            {
                // A closed stream gives null instead of a line, so it becomes an IOException
                // rather than a null dereference in Parse.
                throw new IOException("The connection was closed before a reply was received.");
            }

            return line;
        }
    }
}
