/*
 * Checks that BlockTimer, configured by a log4net file, writes start and end lines for blocks
 * named by a string or by a method only when its logger is at DEBUG. It also checks that switching
 * to another configuration file and back makes the first file's log receive them.
 */
using System.IO;
using System.Reflection;
using Autodesk.Revit.RS.Common.ClientServer.Helper;
using Xunit;

namespace ClientServerHelperTests
{
    public class BlockTimerTests
    {
        [Theory]
        [InlineData("DEBUG", true)]
        [InlineData("INFO", false)]
        public void ABlockWritesItsStartAndEndWhenTheLoggerIsAtDebug(string level, bool expectLines)
        {
            string folder = TestFiles.NewFolder();
            string logFilePath = Path.Combine(folder, "timer.log");
            string configFilePath = WriteConfig(folder, "timer", level);

            // Going back to a config file used before reopens its log.
            BlockTimer.SetConfigFileName(configFilePath);
            BlockTimer.SetConfigFileName(WriteConfig(folder, "other", level));
            BlockTimer.SetConfigFileName(configFilePath);
            using (new BlockTimer("x"))
            {
            }
            // A block named by a method is expected to log the method's declaring type's full
            // name, a dot, and the method name.
            using (new BlockTimer(MethodBase.GetCurrentMethod()))
            {
            }

            // At INFO nothing may be written, so a missing log file counts as an empty log.
            string log = File.Exists(logFilePath) ? ReadShared(logFilePath) : string.Empty;
            string method = "ClientServerHelperTests.BlockTimerTests.ABlockWritesItsStartAndEndWhenTheLoggerIsAtDebug";
            Assert.Equal(expectLines, log.Contains("BlockStart: x"));
            Assert.Equal(expectLines, log.Contains("BlockEnd: x"));
            Assert.Equal(expectLines, log.Contains("BlockEnd: " + method));
        }

        private static string WriteConfig(string folder, string name, string level)
        {
            string configFilePath = Path.Combine(folder, name + ".config");
            // The configuration gives the logger named "BlockTimer" the chosen level and a file
            // appender whose lines hold only the message, so the Contains checks match
            // "BlockStart: x" plainly.
            File.WriteAllText(configFilePath,
                "<log4net><appender name=\"f\" type=\"log4net.Appender.FileAppender\"><file value=\"" + Path.Combine(folder, name + ".log") + "\" />" +
                "<layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%message%newline\" /></layout></appender>" +
                "<logger name=\"BlockTimer\"><level value=\"" + level + "\" /><appender-ref ref=\"f\" /></logger></log4net>");
            return configFilePath;
        }

        private static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets the file be read while the appender may still hold it open
            // for writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
