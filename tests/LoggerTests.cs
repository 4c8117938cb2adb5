/*
 * Checks that Logger writes only between init plus enable and close, and that LogWriter adds the
 * class name.
 */
using System.IO;
using Xunit;

namespace LogonDisplayControl.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void Logger_WritesOnlyOnceInitAndEnabled_AndUntilClosed()
        {
            // Closing first drops any writer and level that earlier tests left in the static
            // Logger.
            Logger.close();
            Logger.log_info("before init", "LoggerTests", "Test");

            // The folder is missing, as the forced debug folder usually is.
            string folder = Path.Combine(Support.NewFolder(), "missing");
            Logger.init("rules", folder);
            Logger.log_info("before enable", "LoggerTests", "Test");
            // -1 sets every level bit.
            Logger.enable(-1);
            LogWriter<LoggerTests>.log_error("failure", unchecked((int)0x80004005), "Test");
            Logger.close();
            Logger.log_info("after close", "LoggerTests", "Test");

            string text = File.ReadAllText(Path.Combine(folder, "rules.log"));
            // Only the error line is in the file, with the HRESULT printed as eight hex digits.
            Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[ERROR 0x80004005\] LoggerTests\.Test : failure\r?\n$", text);
        }
    }
}
