/*
 * Sets up RennevexLogger with a rolling file path and an INFO threshold. It then checks that a
 * tagged INFO line reaches that day's file under the application base directory and that a DEBUG
 * line does not.
 */
using Rennevex.Common.Util;
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Rennevex.Launcher.Tests.Common
{
    public class RennevexLoggerTests
    {
        [Fact]
        public void Init_WritesDailyFileUnderBaseDirectory()
        {
            string marker = Guid.NewGuid().ToString("N");

            // The "-" before ".log" receives the day's date, which gives app-yyyyMMdd.log, the
            // path built below.
            RennevexLogger.Init("logs/app-.log", RennevexLogger.RennevexLoggerLevel.INFO);
            RennevexLogger.DebugLog("below level " + marker);
            RennevexLogger.InfoLog("info " + marker, "tag");

            // Read while the logger still holds the file, as a tester watching the log would.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", $"app-{DateTime.Now:yyyyMMdd}.log");
            string text;
            // FileShare.ReadWrite is required because the logger still holds the file open for
            // writing.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            // The tag appears in square brackets in front of the message text.
            Assert.Contains("[tag] info " + marker, text);
            // DEBUG is below the INFO minimum given to Init.
            Assert.DoesNotContain("below level " + marker, text);
        }
    }
}
