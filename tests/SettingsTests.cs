/*
 * Checks AppConfig and logging: settings are read for the current projectName, with other values
 * when the project is unknown, and WriteLogTxt skips level-1 entries unless AppConfig.debug is
 * set. Both tests change shared static settings and put them back at the end.
 */
using System;
using System.IO;
using Xunit;

namespace SVNLib.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void InitializeReadsProjectPrefixedSettings()
        {
            TestSetup.Init();

            Assert.Equal("127.0.0.1", AppConfig.serviceHost);
            Assert.Equal("svncore", AppConfig.coreUserName);
            Assert.Equal("127.0.0.1", AppConfig.hostName);
            Assert.False(AppConfig.debug);

            // For an unknown project, the service host changes and the passwords become empty,
            // while hostName keeps its value.
            AppConfig.projectName = "Unknown";
            AppConfig.Initialize();
            Assert.Equal("203.0.113.67", AppConfig.serviceHost);
            Assert.Equal(string.Empty, AppConfig.servicePassword);
            Assert.Equal(string.Empty, AppConfig.corePassword);
            Assert.Equal("127.0.0.1", AppConfig.hostName);
            TestSetup.Init();
        }

        [Fact]
        public void DebugEntriesAreWrittenOnlyWithDebugOn()
        {
            TestSetup.Init();
            string file = AppDomain.CurrentDomain.BaseDirectory + "/Testlogs/log_77.txt";
            File.Delete(file);

            // Level 1 with debug off writes nothing, so the file does not exist yet.
            Utility.WriteLogTxt("调试", 77, 1);
            Assert.False(File.Exists(file));
            Utility.WriteLogTxt("生产", 77, 0);
            AppConfig.debug = true;
            Utility.WriteLogTxt("调试", 77, 1);
            AppConfig.debug = false;

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("：生产", lines[0]);
            Assert.EndsWith("：调试", lines[1]);
        }
    }
}
