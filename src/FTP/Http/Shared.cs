/*
 * Holds the header and method names that the FTP-over-HTTP relay uses. It also provides helpers
 * that build FTP settings from an HTTP request and copy one stream into another.
 */
using Valmebex.Communications.FTP;
using Valmebex.Communications.FTP.Commands;
using System;
using System.IO;
using System.Net;
using System.Reflection;

namespace Valmebex.Communications.FTP.Http
{
    public class Shared
    {
        public const String COMMAND_HEADER = "FtpCommand";
        public const String DATA_TYPE_HEADER = "FtpDataType";
        public const String EXPECTED_CODES_HEADER = "FtpExpectedCodes";
        public const String REPLY_MSG_HEADER = "FtpReplyMessage";
        public const String REPLY_CODE_HEADER = "FtpReplyCode";
        public const String SERVERURI_HEADER = "FtpServerUri";
        public const String GET_METHOD = "GET";
        public const String POST_METHOD = "POST";
        public const String FTP_METHOD = "FTP";

        /// <summary>
        /// The request URI becomes the FTP server string. Credentials that are not a
        /// NetworkCredential become null through the as cast.
        /// </summary>
        public static FtpClientSettings GetFtpSettings(HttpWebRequest request)
        {
            return new FtpClientSettings(
                request.RequestUri.ToString(),
                request.Credentials as NetworkCredential,
                "Valmebex Http-over-FTP",
                Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                false
            );
        }

        /// <summary>
        /// Copies in 32 KB chunks until Read returns 0. A seekable output is then moved back to
        /// where writing began, so the caller can read back what was copied. A non-seekable output
        /// is left at its end.
        /// </summary>
        public static void CopyStream(Stream input, Stream output)
        {
            long outputStartPos = 0;

            if (output.CanSeek)
            {
                outputStartPos = output.Position;
            }

            byte[] buffer = new byte[32768];
            int read;

            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, read);
            }

            if (output.CanSeek)
            {
                output.Seek(outputStartPos, SeekOrigin.Begin);
            }
        }
    }
}
