/*
 * Runs one logger session end to end. Two entries with anonymous data objects are flushed and read
 * back as two lines ending in level, message and JSON. An entry logged after Shutdown never
 * reaches the file.
 */
using System;
using System.IO;
using Xunit;

namespace galrador.Tests
{
    public class IxrevikLoggerTests
    {
        [Fact]
        public void Flush_WritesLevelMessageAndJsonData_AndNothingAfterShutdown()
        {
            IxrevikLogger.Init();
            // Rebuilds the path that Init uses from the user profile and SessionId.
            string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ixrevik", "logs", IxrevikLogger.SessionId + ".log");
            try
            {
                IxrevikLogger.Info("App started", new { MACHINE = "box", BUILD = 7 });
                IxrevikLogger.Fatal("Unhandled UI exception", new { MSG = "Grüße \"x\"" });
                IxrevikLogger.Flush();

                string[] lines = File.ReadAllLines(logPath);
                Assert.Equal(2, lines.Length);
                Assert.EndsWith("[INFO] App started {\"MACHINE\":\"box\",\"BUILD\":7}", lines[0]);
                Assert.EndsWith("[FATAL] Unhandled UI exception {\"MSG\":\"Grüße \\\"x\\\"\"}", lines[1]);

                IxrevikLogger.Shutdown();
                IxrevikLogger.Fatal("Unhandled domain exception");
                IxrevikLogger.Flush();
                Assert.Equal(2, File.ReadAllLines(logPath).Length);
            }
            finally
            {
                // A second Shutdown does nothing, since the writer is already null. Calling it in
                // finally still releases the file before deletion if an assertion failed earlier.
                IxrevikLogger.Shutdown();
                File.Delete(logPath);
            }
        }
    }
}
