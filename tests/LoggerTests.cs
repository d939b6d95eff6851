/*
 * Checks that Logger writes one line for each message its level allows, into the file named by
 * putting today's yyyy-MM-dd date in its pattern. The second tab-separated field of each line is
 * the kind, and a missing file counts as no lines.
 */
using System;
using System.IO;
using Xunit;

namespace com.cydalix.authprovider.tests
{
    public class LoggerTests
    {
        [Theory]
        [InlineData(LoggingLevel.Debug, "Error|Info|Debug")]
        [InlineData(LoggingLevel.Info, "Error|Info")]
        [InlineData(LoggingLevel.None, "")]
        public void LoggerWritesTheKindsItsLevelAllowsIntoItsDatedFile(LoggingLevel level, string expected)
        {
            string pattern = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-{0}.log");
            string file = string.Format(pattern, DateTime.Now.ToString("yyyy-MM-dd"));
            Logger logger = new Logger(pattern, level);

            logger.LogError("e {0}", 1);
            logger.LogInfo("i {0}", 2);
            logger.LogDebug("d {0}", 3);

            string[] kinds = File.Exists(file) ? File.ReadAllLines(file) : new string[0];
            File.Delete(file);
            Assert.Equal(expected, string.Join("|", Array.ConvertAll(kinds, line => line.Split('\t')[1])));
        }
    }
}
