using System;
using System.IO;

namespace Solvotec.Logging.Example
{
    /// <summary>
    /// Solvotec.Logging as a caller uses it: makes the log config in a folder (the first argument,
    /// else the current one), sets the text file to info, then logs through LoggerFactory.
    /// </summary>
    class Program
    {
        const string CONFIG_NAME = "Example.LogSettings.xml";
        const string LOG_FILE_NAME = "Example.Log.txt";

        static void Main(string[] args)
        {
            var dir = Directory.CreateDirectory(args.Length > 0 ? args[0] : Environment.CurrentDirectory).FullName;
            var configFile = Path.Combine(dir, CONFIG_NAME);

            Console.WriteLine(LogConfigManager.CreateConfigFile(dir, CONFIG_NAME) ? $"Created {configFile}" : $"Using {configFile}");
            LogConfigManager.SetLogLevel(configFile, LogType.Text, LogLevel.Info);
            Console.WriteLine($"Text log level: {LogConfigManager.GetLogLevel(configFile, LogType.Text)}");

            if (!LoggerFactory.SetupTextLogging(dir, CONFIG_NAME, LOG_FILE_NAME))
            {
                Console.WriteLine("The log file could not be opened");
                return;
            }
            new Program().Run();

            // CreateConfigFile points the log files at the Logs folder beside the config.
            Console.WriteLine($"Log written to {Path.Combine(dir, "Logs", LOG_FILE_NAME)}");
        }

        void Run()
        {
            var logger = this.GetLogger();
            logger.Info("Example started");
            using (logger.InfoCall())
            {
                logger.InfoFormat("Logging from {0}", Environment.MachineName);
                logger.Debug("Left out: the text file is at info");
            }
            LoggerFactory.GetLogger("Example").Info("Example done");
        }
    }
}
