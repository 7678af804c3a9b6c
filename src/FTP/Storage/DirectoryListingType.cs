/*
 * Three listing kinds: Unknown, the LIST format and the MLSD format.
 */
namespace Valmebex.Communications.FTP.Storage
{
    public enum DirectoryListingType { Unknown, LIST, MLSD };
}
