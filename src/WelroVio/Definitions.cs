using System;

namespace WelroVio
{
    /// <summary>
    /// SimConnect data definition IDs of the client. Segment and traffic objects cast their tag
    /// numbers to it, so only the placeholder is named.
    /// </summary>
    public enum DEFINEID
    {
        Dummy = 0
    }

    /// <summary>
    /// SimConnect request IDs of the client, cast from the same tag numbers as DEFINEID.
    /// </summary>
    public enum REQUEST
    {
        Dummy = 0
    }

    /// <summary>
    /// Levels handed to LogManager.Report; a report is kept when its level is at or below the
    /// log level.
    /// </summary>
    public enum SeverityLog
    {
        Warn = 1,
        Note = 2
    }

    /// <summary>
    /// Level and category arguments of LogManager.Report. Categories index LogManager's category
    /// names (0 CRASH, 2 INIT).
    /// </summary>
    public static class RPT
    {
        public const int ERROR = 0;
        public const int REPORT = 1;

        public const int EXCEPTION = (int)LogManager.CAT.crash;
        public const int INFO = (int)LogManager.CAT.Init;
    }

    /// <summary>
    /// State of a device scanner thread.
    /// </summary>
    public enum THREAD_STAT
    {
        none
    }
}
