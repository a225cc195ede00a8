/*
 * Appends timestamped lines, each labelled with a level and a category, to a text file in the
 * directory of the program's first command-line argument. A process-wide writer lock serialises
 * appends from different threads. startLog copies any existing file to a backup and starts a new
 * one with a banner, and writeToLog and traceIn append to whatever file exists at the path.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

using static ZalveRix.LogCategory;
using static ZalveRix.LogLevel;


namespace ZalveRix
{
    public static class Logger
    {
        private static readonly ReaderWriterLock locker = new ReaderWriterLock();
        /// <summary>
        /// Indexed by the integer value of LogLevel, so the order must follow that enum's values; a
        /// value past the end throws IndexOutOfRangeException inside writeToLog.
        /// </summary>
        private static readonly string[] levelStrings = { "INFO:      ", "DEBUG:     ", "TRACE:     ", "WARNING:   ", "ERROR:     ", "FATAL:     " };
        /// <summary>
        /// Indexed the same way by LogCategory's integer value, with the same ordering rule.
        /// </summary>
        private static readonly string[] categoryStrings = { "general    : ", "dashPipe   : ", "dataPipe   : ", "hubComm    : ", "upgrade    : " };

        public static void writeToLog(string message, LogCategory category = general, LogLevel level = trace)
        {

            try
            {
                // Waits as long as the writer ahead needs, so the finally always releases a held
                // lock and no message is lost.
                locker.AcquireWriterLock(Timeout.Infinite);
                // The "o" format gives a round-trip local timestamp including its UTC offset.
                string fullMessage = "[" + DateTime.Now.ToString("o") + "] ";
                fullMessage += levelStrings[(int)level];
                fullMessage += categoryStrings[(int)category] + message;

                File.AppendAllText(getLogPath(), fullMessage + "\r\n");
            }
            finally
            {
                locker.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Logs "In &lt;class&gt; &lt;member&gt;" with the default general category and trace
        /// level. The compiler fills caller with the calling member's name, and a null callerClass
        /// leaves just "In &lt;member&gt;".
        /// </summary>
        public static void traceIn(string callerClass = null, [CallerMemberName] string caller = null)
        {
            writeToLog("In " + (callerClass == null ? "" : callerClass + " ") + caller);
        }

        public static void startLog()
        {
            // The copy overwrites the earlier backup, so only one previous run is kept.
            if (File.Exists(getLogPath()))
            {
                // Si précédent fichier de log : on copie le contenu (au cas ou!)
                File.Copy(getLogPath(), getPreviousLogPath(), true);
            }

            // On recrée le fichier de log pour avoir un fichier vierge
            File.WriteAllText(getLogPath(), "\r\n**********************************************************\r\n");
            File.AppendAllText(getLogPath(), "ZalveRix Log |  version : " + typeof(ZalveRix).Assembly.GetName().Version?.ToString() + "\r\n\r\n");
            File.AppendAllText(getLogPath(), "Log started: " + DateTime.Now.ToString("r") + "\r\n\r\n");
        }

        private static string getLogPath()
        {
            // Recomputed on every call, so each write reopens the file by its path.
            return Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]) + "\\ZalveRix_Reader_Log.txt";
        }

        private static string getPreviousLogPath()
        {
            return Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]) + "\\ZalveRix_Reader_Log_Previous.txt";
        }
    }
}
