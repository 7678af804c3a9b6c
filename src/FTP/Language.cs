/*
 * Holds fixed English message texts, as compile-time constants, for connection state, failed
 * transfers, a certificate that changes during a session and replies that break the FTP reply
 * format.
 */
namespace Valmebex.Communications.FTP
{
    internal static class Language
    {
        public const string srAlreadyConnected = "Already connected.";
        public const string srConnectedToServer = "Connected to server";
        public const string srFailedToConnect = "Failed to connect to server";
        public const string srCannotSendWhileDisconnected = "Cannot send a command while disconnected.";
        public const string srFailedToRetrieve = "Failed to retrieve data";
        public const string srFailedToSend = "Failed to send data";
        public const string srDuplicateCertificate = "The server's certificate changed during the session.";
        public const string srDoesntConformToFTP = "The reply does not conform to the FTP standard";
    }
}
