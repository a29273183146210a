/*
 * Checks the level filter of Logger. Each run writes one Error, one Info and one Debug line to a
 * temporary file and reads back the bracketed level of each line. At Error only the error line
 * appears; at Debug all three appear in writing order.
 */
using System;
using System.IO;
using DranoNia.AutoUpdate.Logging;
using Xunit;

namespace DranoNia.AutoUpdate.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void LoggerWritesItsOwnLevelAndThoseAbove()
        {
            Assert.Equal(new[] { "[Error]" }, WriteAll(Logger.LoggingLevel.Error));
            Assert.Equal(new[] { "[Error]", "[Info]", "[Debug]" }, WriteAll(Logger.LoggingLevel.Debug));
        }

        /// <summary>
        /// Logs as ServerClient does, a thrown exception from a catch block first, and answers the
        /// level of each line written.
        /// </summary>
        private static string[] WriteAll(Logger.LoggingLevel level)
        {
            string path = Path.GetTempFileName();
            Logger logger = new Logger(path, level);

            try
            {
                throw new InvalidOperationException("Feed nicht lesbar");
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
            logger.Info("Feed geladen.");
            logger.Debug("Feed-URL: https://downloads.example/feed");

            string[] lines = File.ReadAllLines(path);
            File.Delete(path);
            // Each line begins with a date and a time separated by a space, so the third token is
            // the level, such as "[Info]".
            return Array.ConvertAll(lines, line => line.Split(' ')[2]);
        }
    }
}
