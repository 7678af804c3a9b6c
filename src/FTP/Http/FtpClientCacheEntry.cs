/*
 * Holds an FtpClient together with a UseCount that code outside this class reads and sets.
 */
namespace Valmebex.Communications.FTP.Http
{
    public class FtpClientCacheEntry
    {
        public FtpClient Client { get; private set; }

        public int UseCount { get; set; }

        public FtpClientCacheEntry(FtpClient client)
        {
            this.Client = client;
        }
    }
}
