/*
 * Checks that the log level decides which lines reach ElreVan.log, with the application data
 * folder pointed at a fresh random temporary folder.
 */
using System;
using System.IO;
using ElreVan;
using Xunit;

namespace ElreVan.Tests
{
    public class LogManagerTests
    {
        [Fact]
        public void WritesOnlyLinesAtOrUnderTheLevelSet()
        {
            // The application data folder follows XDG_CONFIG_HOME under Mono.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
            try
            {
                // Level 1 lets through CRASH (0) and ERROR (1), while WARNING (2) and the INFO
                // default (3) are dropped.
                LogManager.Instance.SetLogLevel(1);
                LogManager.Instance.WriteLogLine("receiver lost", LogLevel.ERROR);
                LogManager.Instance.WriteLogLine("server unreachable", LogLevel.WARNING);
                LogManager.Instance.WriteLogLine("plug-in");

                string log = File.ReadAllText(EnvironmentHelper.ElrevanAppDataPath() + "\\ElreVan.log");
                Assert.Contains("receiver lost", log);
                Assert.DoesNotContain("server unreachable", log);
                Assert.DoesNotContain("plug-in", log);
            }
            finally
            {
                // The environment variable and the singleton outlive this test, so both are reset
                // to leave crash-only logging for later tests.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
                LogManager.Instance.SetLogLevel(0);
                Directory.Delete(folder, true);
            }
        }
    }
}
