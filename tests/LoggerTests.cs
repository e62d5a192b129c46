/*
 * Checks that a line written through Logger appears, after Close, in today's log under the local
 * app data Presenter folder, after a bracketed numeric date and time.
 */
using System;
using System.IO;
using PresenterDownloadDriver.Model;
using Xunit;

namespace PresenterDownloadDriver.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WriteLineLandsStampedInTodaysLog()
        {
            // The Guid makes sure the match finds this run's line and not an older one in the same
            // daily file.
            string message = "logger test " + Guid.NewGuid();
            Logger logger = new Logger();
            logger.WriteLine(message);
            logger.Close();

            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Presenter", "download_logs", DateTime.Now.ToString("yyyyMMdd") + ".log");
            Assert.Matches(@"\[\d+/\d+ \d+:\d\d:\d\d\] " + message, File.ReadAllText(log));
        }
    }
}
