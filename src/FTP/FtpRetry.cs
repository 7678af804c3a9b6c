/*
 * Retries a command: Times fixes the count, and every Do overload passes its command to the
 * generic Do. That method calls the command until it returns true or the count runs out, and with
 * a count of zero or less it returns false without calling it.
 */
using System;

namespace Valmebex.Communications.FTP
{
    /// <summary>
    /// Runs a command up to a number of times and answers true at its first success.
    /// </summary>
    internal sealed class FtpRetry
    {
        public delegate bool ResultCommand(out object result, params string[] arguments);

        private int m_Times;

        private FtpRetry(int times)
        {
            m_Times = times;
        }

        public static FtpRetry Times(int times)
        {
            return new FtpRetry(times);
        }

        public bool Do(ResultCommand command, out object result, params string[] arguments)
        {
            object attempt = null;
            // The lambda stores each call's out value in attempt, so result is the value from the
            // last call made, and it stays null if no call was made.
            bool succeeded = Do<string[]>(values => command(out attempt, values), arguments);

            result = attempt;
            return succeeded;
        }

        public bool Do(Func<string[], bool> command, params string[] arguments)
        {
            return Do<string[]>(command, arguments);
        }

        public bool Do<TArgument>(Func<TArgument, bool> command, TArgument argument)
        {
            // Times(3) with a command that fails twice and then succeeds makes three calls and
            // returns true. An exception from the command ends the loop at once.
            for (int i = 0; i < m_Times; i++)
            {
                if (command(argument))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
