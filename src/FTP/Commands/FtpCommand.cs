/*
 * Base for every FTP command. It holds the command word, its parameter text and the reply codes
 * that count as success. A caller renders the command with ToString, sends it, then passes the
 * server's reply to Parse. Parse checks the reply code against the expected list and, on a match,
 * lets the subclass read the reply through OnParse. A rejected reply leaves a
 * CommandFailedException that GetLastException returns.
 */
namespace Valmebex.Communications.FTP.Commands
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public abstract class FtpCommand
    {
        protected Exception m_lastException;

        protected string m_CommandPrefix = string.Empty;
        /// <summary>
        /// Only the Code of each entry is compared, and their messages are empty.
        /// </summary>
        protected List<FtpReply> m_ExpectedResponses = new List<FtpReply>();
        /// <summary>
        /// Holds a default reply until Parse accepts one, and it keeps the previous value when a
        /// reply is rejected.
        /// </summary>
        protected FtpReply m_ActualResponse = new FtpReply();
        protected string m_Parameters = string.Empty;

        public string CommandPrefix
        {
            get
            {
                return m_CommandPrefix;
            }
        }

        public FtpReply ActualResponse
        {
            get
            {
                return m_ActualResponse;
            }
        }

        public IEnumerable<FtpCodes> ExpectedCodes
        {
            get { return m_ExpectedResponses.Select((r) => r.Code); }
        }

        /// <summary>
        /// Each code becomes a reply with an empty message. With no codes at all, every reply is
        /// rejected.
        /// </summary>
        protected FtpCommand(string strCommandPrefix, params FtpCodes[] ftpCodes)
        {
            m_CommandPrefix = strCommandPrefix;

            foreach (FtpCodes ftpCode in ftpCodes)
            {
                m_ExpectedResponses.Add(new FtpReply(ftpCode, ""));
            }
        }

        public Exception GetLastException()
        {
            return m_lastException;
        }

        public override string ToString()
        {
            return OnToString();
        }

        /// <summary>
        /// OnParse runs only for an expected code, so subclasses never read a rejected reply.
        /// </summary>
        public bool Parse(FtpReply reply)
        {
            bool succeeded = !OnStartsWithError(reply);

            if (succeeded)
            {
                OnParse(reply);
            }

            return succeeded;
        }

        protected virtual void OnParse(FtpReply reply)
        {
            m_ActualResponse = reply;
        }

        /// <summary>
        /// On a match the last exception is cleared, so it reflects only the latest check.
        /// Subclasses may still set it later during OnParse.
        /// </summary>
        protected virtual bool OnStartsWithError(FtpReply reply)
        {
            bool foundError = false;

            if (!m_ExpectedResponses.Exists(delegate(FtpReply searchReply)
            {
                return searchReply.Code == reply.Code;
            }))
            {
                m_lastException = new CommandFailedException(reply);
                foundError = true;
            }
            else
            {
                m_lastException = null;
            }

            return foundError;
        }

        /// <summary>
        /// With no parameters this gives the prefix alone, for example "PWD". Otherwise it gives
        /// the prefix, a space and the parameters, for example "CWD /pub".
        /// </summary>
        protected virtual string OnToString()
        {
            StringBuilder sb = new StringBuilder(CommandPrefix);

            if (!string.IsNullOrEmpty(m_Parameters))
            {
                sb.Append(string.Format(" {0}", m_Parameters));
            }

            return sb.ToString();
        }
    }
}
