namespace Valmebex.Communications.FTP
{
    /// <summary>
    /// Three-digit FTP reply codes. The first digit gives the class: 1 preliminary, 2 completion, 3
    /// needs more input, 4 temporary failure, 5 permanent failure.
    /// </summary>
    public enum FtpCodes
    {
        /// <summary>
        /// Zero is not a code any server sends.
        /// </summary>
        Unknown = 0,

        // 100..199 - Informational and Unofficial Test Messages.
        ExpectAnotherReply = 100,

        // 110 - Restart marker reply.
        RestartMarkerReplay = 110,

        // 120 - Service Ready in Minutes
        ServiceReadyin_n_Minutes = 120,

        // 125 - Data Connection Already Open
        DataConnectionAlreadyOpen = 125,

        // 150 - File Status OK
        FileStatusOK = 150,

        // 200..299 - Official Response to an FTP Command.

        // 200 - CommandOK
        CommandOK = 200,
        CommandNotImplementedSuperfluous = 202,
        SystemStatus = 211,
        DirectoryStatus = 212,
        FileStatus = 213,
        HelpMessage = 214,
        NAME = 215,
        ServiceReady = 220,
        ServiceClosingControlConnection = 221,
        DataConnectionOpen = 225,
        ClosingDataConnection = 226,
        EnteringPassiveMode = 227,
        EnteringLongPassiveMode = 228,
        EnteringExtendedPassiveMode = 229,

        // 230 - User Logged In.
        UserLoggedIn = 230,

        UserLoggedOut = 231,
        LogoutCommandNoted = 232,
        AuthSuccessful = 234,

        // 250 - Requested file action ok.
        RequestedFileActionOK = 250,

        // 257 - Path Name Created
        PathNameCreated = 257,

        // 331 - User Name ok, need Password.
        UserNameOK = 331,

        NeedAccountForLogin = 332,
        /// <summary>
        /// An intermediate reply, not a completion; RNFR expects it.
        /// </summary>
        RequestedFileAction = 350,
        ServiceNotAvailable = 421,
        CantOpenDataConnection = 425,
        ConnectionClosed = 426,
        InvalidUsernameOrPassword = 430,
        RequestedHostUnavailable = 434,

        // Transient Negative Completion Reply - Requested file action not taken.
        RequestedFileActionNotTaken = 450,

        RequestionActionAborted = 451,
        RequestedActionNotTaken = 452,
        SyntaxErrorUnrecognised = 500,
        SyntaxErrorInArguments = 501,
        CommandNotImplemented = 502,
        BadSequenceOfCommands = 503,
        CommandNotImplementedForParameter = 504,

        // 530 - Not Logged in
        NotLoggedIn = 530,

        NeedAccountForStoringFiles = 532,

        // 550 Requested action not taken. File unavailable (e.g., file not found, no access).
        RequestedActionNotTaken_FileUnavailable = 550,

        RequestedActionAborted = 551,
        RequestedFileActionAborted = 552,

        // 553 - Requested action not taken. File name not allowed.
        RequestedActionNotTaken_FileNameNotAllowed = 553,

        /// <summary>
        /// 600-series codes mark replies whose payload is protected.
        /// </summary>
        IntegrityProtectedReply = 631,
        ConfidentialityAndIntegrityProtectedReply = 632,
        ConfidentialityProtectedReply = 633,

        /// <summary>
        /// Four digits, so it can never match a code a server sends.
        /// </summary>
        ExceptionOccurred = 9999
    }
}
