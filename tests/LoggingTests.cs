/*
 * Checks the logging library the way a caller uses it. A settings file is made and changed through
 * LogConfigManager, and logging is set up from it through LoggerFactory. The tests then read back
 * what lands under the Logs folder of a fresh temporary directory, which is removed in Dispose.
 */
using Solvotec.Logging;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FlashGordon.Tests
{
    /// <summary>
    /// Solvotec.Logging as a caller uses it: config through LogConfigManager, then LoggerFactory.
    /// </summary>
    [Collection("Environment")]
    public class LoggingTests : IDisposable
    {
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void TextLoggingFollowsTheConfiguredLevel()
        {
            var config = Path.Combine(dir, "Test.LogSettings.xml");
            Assert.True(LogConfigManager.CreateConfigFile(dir, "Test.LogSettings.xml"));
            Assert.True(LogConfigManager.SetLogLevel(config, LogType.Text, LogLevel.Info));

            // The text log goes to Logs/Test.Log.txt under the same folder; at Info level the
            // Debug line must be left out.
            Assert.True(LoggerFactory.SetupTextLogging(dir, "Test.LogSettings.xml", "Test.Log.txt"));
            // Taken from this object, so the written line must carry the class name.
            var logger = this.GetLogger();
            logger.Info("info line one");
            logger.Debug("debug line one");

            var logFile = Path.Combine(dir, "Logs", "Test.Log.txt");
            var text = File.ReadAllText(logFile);
            Assert.Contains("info line one", text);
            Assert.Contains("LoggingTests", text);
            Assert.DoesNotContain("debug line one", text);

            // Raising the level in the file, with no new setup, must let a Debug line from another
            // logger through.
            Assert.True(LogConfigManager.SetLogLevel(config, LogType.Text, LogLevel.Debug));
            LoggerFactory.GetLogger("Other").Debug("debug line two");
            Assert.Contains("debug line two", File.ReadAllText(logFile));
        }

        [Fact]
        public void ThreadsAskingForANewNameAtOnceGetOneLogger()
        {
            for (var round = 0; round < 200; round++)
            {
                var name = $"Parallel{round}.{Guid.NewGuid()}";
                // Each round, the barrier releases eight tasks at once on a new name; LongRunning
                // gives each its own thread, so the barrier never waits on a busy thread pool.
                var start = new Barrier(8);
                var loggers = Enumerable.Range(0, 8).Select(x => Task.Factory.StartNew(() =>
                {
                    start.SignalAndWait();
                    return LoggerFactory.GetLogger(name);
                }, TaskCreationOptions.LongRunning)).ToArray();

                // All eight must get one and the same logger.
                Assert.Single(loggers.Select(x => x.Result).Distinct());
            }
        }

        [Fact]
        public void SetupWritesTheBinaryFileNamedAfterTheConfig()
        {
            LogConfigManager.CreateConfigFile(dir, "Bin.LogSettings.xml");

            Assert.True(LoggerFactory.Setup(dir, "Bin.LogSettings.xml"));
            LoggerFactory.GetLogger("Bin").Info("binary line");

            // The binary file takes the settings file's name with .tx1 in place of .xml, and its
            // UTF-8 text must hold the line.
            var binary = File.ReadAllBytes(Path.Combine(dir, "Logs", "Bin.LogSettings.tx1"));
            Assert.Contains("binary line", System.Text.Encoding.UTF8.GetString(binary));
        }

        [Fact]
        public void ConfigFileIsCreatedOnceWithTheDefaultLevels()
        {
            var config = Path.Combine(dir, "New.xml");

            Assert.True(LogConfigManager.CreateConfigFile(dir, "New.xml"));
            // A second create on an existing file returns false; the new file holds Info for
            // binary and Off for text.
            Assert.False(LogConfigManager.CreateConfigFile(dir, "New.xml"));
            Assert.Equal(LogLevel.Info, LogConfigManager.GetLogLevel(config, LogType.Binary));
            Assert.Equal(LogLevel.Off, LogConfigManager.GetLogLevel(config, LogType.Text));

            var missing = Path.Combine(dir, "Missing.xml");
            // A missing file can't be set and reads as Off.
            Assert.False(LogConfigManager.SetLogLevel(missing, LogType.Text, LogLevel.Info));
            Assert.Equal(LogLevel.Off, LogConfigManager.GetLogLevel(missing, LogType.Text));
        }
    }
}
