/*
 * Extends FTP client settings with an HTTP relay address and a UseHttp flag. Within this class the
 * flag only changes the ToString text. Both constructors leave UseHttp false.
 */
namespace Valmebex.Communications.FTP.Http
{
    using System;
    using System.Net;

    public class HttpFtpClientSettings : FtpClientSettings
    {
        public Boolean UseHttp { get; set; }
        public Uri HttpUri { get; set; }

        public HttpFtpClientSettings(String a_FtpServerUri, Uri a_HttpServerUri, NetworkCredential a_Credentials)
            : base(a_FtpServerUri, a_Credentials)
        {
            this.HttpUri = a_HttpServerUri;
        }

        public HttpFtpClientSettings(Uri a_FtpServerUri, Uri a_HttpServerUri, NetworkCredential a_Credentials)
            : base(a_FtpServerUri, a_Credentials)
        {
            this.HttpUri = a_HttpServerUri;
        }

        public override void Copy(FtpClientSettings a_CopyFrom)
        {
            base.Copy(a_CopyFrom);

            // When copying from plain FtpClientSettings, this object's HttpUri and UseHttp stay
            // unchanged.
            if (a_CopyFrom is HttpFtpClientSettings)
            {
                this.HttpUri = (a_CopyFrom as HttpFtpClientSettings).HttpUri;
                this.UseHttp = (a_CopyFrom as HttpFtpClientSettings).UseHttp;
            }
        }

        public override string ToString()
        {
            if (this.UseHttp)
            {
                // Example: the base text "x" becomes "[HTTP] x" while UseHttp is true.
                return "[HTTP] " + base.ToString();
            }
            else
            {
                return base.ToString();
            }
        }
    }
}
