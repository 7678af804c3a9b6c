namespace Valmebex.Communications.FTP.Storage
{
    using System;
    using System.IO;
    using System.Text.RegularExpressions;

    /// <summary>
    /// One listing entry: name, containing directory and size. Cache receives the content once it
    /// is retrieved.
    /// </summary>
    public class FtpStorage
    {
        public enum ParseType { Auto, MLSD }

        // -rw-r--r--   1 owner    group          11 Dec 10 13:42 my file.txt
        private static readonly Regex s_UnixLine = new Regex(@"^[-dlbcps][-rwxsStT]{9}\S*\s+\d+\s+\S+\s+(?:\S+\s+)?(\d+)\s+\w{3}\s+\d{1,2}\s+[\d:]{4,5}\s(.+)$");

        // 12-10-26  01:28PM       <DIR>          docs
        private static readonly Regex s_DosLine = new Regex(@"^\d{2}-\d{2}-\d{2,4}\s+\d{1,2}:\d{2}(?:AM|PM)?\s+(<DIR>|\d+)\s+(.+)$", RegexOptions.IgnoreCase);

        public string Name { get; private set; }

        public string Path { get; private set; }

        public string FullPath
        {
            // TrimEnd avoids a double slash for "/" or "/dir/", e.g. Path "/listing" and Name
            // "a.txt" give "/listing/a.txt".
            get { return this.Path.TrimEnd('/') + "/" + this.Name; }
        }

        public long Size { get; private set; }

        /// <summary>
        /// The stream that Retrieve(FtpStorage) downloads the file into.
        /// </summary>
        public Stream Cache { get; set; }

        public FtpStorage(FtpClientSettings settings)
        {
            this.Name = string.Empty;
            this.Path = string.Empty;
            this.Cache = new MemoryStream();
        }

        /// <summary>
        /// Reads one line of a directory listing; false if the line names no entry.
        /// </summary>
        public bool Parse(string line, string directory, ParseType type)
        {
            // Path is set even when the line is rejected.
            this.Path = directory;

            return type == ParseType.MLSD ? ParseMLSD(line) : ParseLIST(line);
        }

        // type=file;size=11;modify=20261210134200; a.txt
        private bool ParseMLSD(string line)
        {
            // The facts end at the first space. The name after it may contain spaces.
            int nameStart = line.IndexOf(' ');

            if (nameStart < 1)
            {
                return false;
            }

            foreach (string fact in line.Substring(0, nameStart).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] pair = fact.Split('=');
                string value = pair.Length > 1 ? pair[1].ToLowerInvariant() : string.Empty;

                // The current and parent directory entries are rejected so they never appear in a
                // listing.
                if (pair[0].Equals("type", StringComparison.OrdinalIgnoreCase) && (value == "cdir" || value == "pdir"))
                {
                    return false;
                }

                if (pair[0].Equals("size", StringComparison.OrdinalIgnoreCase))
                {
                    // Throws on a non-numeric size fact.
                    this.Size = long.Parse(value);
                }
            }

            this.Name = line.Substring(nameStart + 1);

            return this.Name.Length > 0;
        }

        private bool ParseLIST(string line)
        {
            // Unix format first, then DOS. In both, group 1 is the size and group 2 the name.
            Match match = s_UnixLine.Match(line);

            if (!match.Success)
            {
                match = s_DosLine.Match(line);
            }

            if (!match.Success)
            {
                return false;
            }

            long size = 0;
            // A DOS "<DIR>" does not parse, so directories get size 0.
            long.TryParse(match.Groups[1].Value, out size);

            this.Size = size;
            this.Name = match.Groups[2].Value;

            return true;
        }
    }
}
