/*
 * Hands out ILogger wrappers around TracerX loggers, one wrapper per name, and configures TracerX
 * from an XML file. GetLogger caches wrappers by name, and the generic form builds the name
 * through Extensions.GetLogger. Setup and SetupTextLogging both name the calling thread, attach an
 * Application event log source named after the config file, and watch the config file. Setup then
 * opens the default binary file and SetupTextLogging the default text file, and each returns the
 * result of that Open call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Solvotec.Logging
{
    public static class LoggerFactory
    {
        /// <summary>
        /// Cache of one wrapper per logger name, locked so that concurrent first calls for a name
        /// get the same wrapper.
        /// </summary>
        static readonly Dictionary<string, ILogger> loggers = new Dictionary<string, ILogger>();
        public static ILogger GetLogger(string name) {
            lock (loggers)
            {
                ILogger log;
                // Names compare case-sensitively, so "App.Foo" and "app.foo" get separate
                // wrappers.
                if (loggers.TryGetValue(name, out log))
                {
                    return log;
                }
                log = new PritanorLogger(TracerX.Logger.GetLogger(name));
                loggers.Add(name, log);
                return log;
            }
        }

        public static ILogger GetLogger<T>()
        {
            return Extensions.GetLogger(typeof(T), true);
        }

        public static bool Setup(string configDir, string configName)
        {
            try {
                // A thread's Name can be set only once, so a repeat call on an already named
                // thread lands in the empty catch.
                Thread.CurrentThread.Name = "MainThread";
            }
            catch (System.InvalidOperationException){ }
            TracerX.Logger.EventLogging.EventLog = new System.Diagnostics.EventLog("Application", ".", configName);
            TracerX.Logger.Xml.ConfigureAndWatch(new FileInfo(Path.Combine(configDir, configName)));
            TracerX.Logger.DefaultBinaryFile.Name = configName;
            return TracerX.Logger.DefaultBinaryFile.Open();
        }

        public static bool SetupTextLogging(string configDir, string configName, string logFileName)
        {
            try {
                Thread.CurrentThread.Name = "MainThread";
            }
            catch (System.InvalidOperationException){ }
            TracerX.Logger.EventLogging.EventLog = new System.Diagnostics.EventLog("Application", ".", configName);
            TracerX.Logger.Xml.ConfigureAndWatch(new FileInfo(Path.Combine(configDir, configName)));
            TracerX.Logger.DefaultTextFile.Name = logFileName;
            return TracerX.Logger.DefaultTextFile.Open();
        }
    }
}
