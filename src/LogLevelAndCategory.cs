/*
 * Severity levels and subsystem tags that callers pass to Logger.writeToLog with each message.
 */
namespace ZalveRix
{
    public enum LogLevel
    {
        trace = 2,
        debug = 1,
        info = 0,
        warning = 3,
        error = 4,
        fatal = 5
    }

    public enum LogCategory
    {
        general = 0,
        dashPipe = 1,
        dataPipe = 2,
        hub = 3,
        upgrade = 4
    }
}
