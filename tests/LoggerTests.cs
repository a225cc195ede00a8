/*
 * Checks the Logger through the log file it writes, which Service.Log reads back: a restart moves
 * the old log aside and starts a fresh one, each line carries padded level and category labels,
 * and concurrent writers lose no lines. The tests touch no service fixture. The assembly-wide
 * setting in tests/Service.cs disables parallel test runs, so these tests still never run while a
 * service test is logging.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ZalveRix.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void StartLogKeepsThePreviousLogAndStartsAFreshOne()
        {
            // The Guid makes the marker unique, so an earlier run's log cannot satisfy the
            // assertions.
            string marker = "before the restart " + Guid.NewGuid();
            Logger.writeToLog(marker);

            Logger.startLog();

            string previous = File.ReadAllText(Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]) + "\\ZalveRix_Reader_Log_Previous.txt");
            Assert.Contains(marker, previous);
            string log = Service.Log();
            Assert.StartsWith("\r\n**********************************************************\r\nZalveRix Log |  version : ", log);
            Assert.Contains("Log started: ", log);
            // The fresh log must not hold the marker, which proves startLog began a new file
            // rather than appending to the old one.
            Assert.DoesNotContain(marker, log);
        }

        [Fact]
        public void EachLineCarriesItsOwnLevelAndCategoryLabels()
        {
            string id = Guid.NewGuid().ToString();

            Logger.writeToLog("info " + id, LogCategory.upgrade, LogLevel.info);
            Logger.writeToLog("trace " + id);
            Logger.writeToLog("debug " + id, LogCategory.hub, LogLevel.debug);
            // traceIn writes "In", then its argument, then the calling method's name, which is
            // this test's name in the expected line below.
            Logger.traceIn("Caller");

            string log = Service.Log();
            // Each level and category label is padded to a fixed width, and the hub category
            // prints as hubComm.
            Assert.Contains("] INFO:      upgrade    : info " + id + "\r\n", log);
            Assert.Contains("] TRACE:     general    : trace " + id + "\r\n", log);
            Assert.Contains("] DEBUG:     hubComm    : debug " + id + "\r\n", log);
            Assert.Contains("] TRACE:     general    : In Caller EachLineCarriesItsOwnLevelAndCategoryLabels\r\n", log);
        }

        [Fact]
        public void ThreadsThatLogAtOnceAllGetTheirLinesWritten()
        {
            string id = Guid.NewGuid().ToString();

            var threads = Enumerable.Range(0, 16).Select(t => new Thread(() =>
            {
                for (int i = 0; i < 50; i++) Logger.writeToLog(id);
            })).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());

            // 16 threads writing 50 lines each should give 800 lines. Count counts occurrences of
            // the id in the whole log, and the id is unique, so any line lost or garbled by a race
            // would show here.
            Assert.Equal(16 * 50, Service.Count(id));
        }
    }
}
