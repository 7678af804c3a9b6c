/*
 * Sends MLSD for a folder as a Read command. Its static helper turns the received listing text
 * into one storage item per accepted line.
 */
namespace Valmebex.Communications.FTP.Commands
{
    using Valmebex.Communications.FTP.Storage;
    using System;
    using System.Collections.Generic;

    internal sealed class MLSD : FtpDataCommand
    {
        public MLSD(string strFolder) : base("MLSD", FtpDataType.Read, FtpCodes.FileStatusOK, FtpCodes.DataConnectionAlreadyOpen)
        {
            m_Parameters = strFolder;
        }

        protected override void OnParse(FtpReply reply)
        {
            base.OnParse(reply);
        }

        public static IEnumerable<TStorageType> ParseDataResponse<TStorageType>(string directory, string data, FtpClientSettings settings) where TStorageType : FtpStorage
        {
            List<TStorageType> items = new List<TStorageType>();
            // Blank lines are dropped, so a trailing CRLF adds no empty row.
            string[] dataRowsReceived = data.Split(new String[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

            // Format = size=111350;modify=20080629145722;perm=awrfd; EC2090571.bmp

            foreach (String dataRow in dataRowsReceived)
            {
                // TStorageType needs a constructor that takes the settings, or CreateInstance
                // throws and the whole listing fails.
                TStorageType row = (TStorageType)Activator.CreateInstance(typeof(TStorageType), settings);

                // A line that the item's Parse rejects is skipped, and the remaining lines are
                // still read.
                if (row.Parse(dataRow, directory, FtpStorage.ParseType.MLSD))
                {
                    items.Add(row);
                }
            }

            return items;
        }
    }
}
