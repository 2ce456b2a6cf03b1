// Replacement for the TracerX logger, which NuGet does not serve here: only the members that
// Solvotec.Logging calls. It reads the Root logger's levels from the XML config and writes real
// text and binary log files and the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;

namespace TracerX
{
    /// <summary>
    /// Levels from least to most output; the names are the ones written in the XML config.
    /// </summary>
    public enum TraceLevel
    {
        Off,
        Fatal,
        Error,
        Warn,
        Info,
        Debug,
        Verbose
    }

    /// <summary>
    /// A named logger; each line goes to every opened output whose configured level admits it.
    /// </summary>
    public class Logger
    {
        static readonly Dictionary<string, Logger> loggers = new Dictionary<string, Logger>();
        static readonly object sync = new object();

        readonly string name;

        public static TextFile DefaultTextFile { get; } = new TextFile();
        public static BinaryFile DefaultBinaryFile { get; } = new BinaryFile();

        Logger(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Returns the one logger of that name, creating it on first use.
        /// </summary>
        public static Logger GetLogger(string name)
        {
            lock (sync)
            {
                Logger logger;
                if (!loggers.TryGetValue(name, out logger))
                {
                    logger = new Logger(name);
                    loggers.Add(name, logger);
                }
                return logger;
            }
        }

        public void Fatal(params object[] items) => Write(TraceLevel.Fatal, string.Concat(items));
        public void Error(params object[] items) => Write(TraceLevel.Error, string.Concat(items));
        public void Warn(params object[] items) => Write(TraceLevel.Warn, string.Concat(items));
        public void Info(params object[] items) => Write(TraceLevel.Info, string.Concat(items));
        public void Debug(params object[] items) => Write(TraceLevel.Debug, string.Concat(items));
        public void Verbose(params object[] items) => Write(TraceLevel.Verbose, string.Concat(items));

        public void FatalFormat(string fmt, params object[] parms) => Write(TraceLevel.Fatal, string.Format(fmt, parms));
        public void ErrorFormat(string fmt, params object[] parms) => Write(TraceLevel.Error, string.Format(fmt, parms));
        public void WarnFormat(string fmt, params object[] parms) => Write(TraceLevel.Warn, string.Format(fmt, parms));
        public void InfoFormat(string fmt, params object[] parms) => Write(TraceLevel.Info, string.Format(fmt, parms));
        public void DebugFormat(string fmt, params object[] parms) => Write(TraceLevel.Debug, string.Format(fmt, parms));
        public void VerboseFormat(string fmt, params object[] parms) => Write(TraceLevel.Verbose, string.Format(fmt, parms));

        /// <summary>
        /// Logs entering the scope now and leaving it when the result is disposed.
        /// </summary>
        public IDisposable InfoCall(string name) => new CallScope(this, TraceLevel.Info, name);
        public IDisposable DebugCall(string name) => new CallScope(this, TraceLevel.Debug, name);
        public IDisposable VerboseCall(string name) => new CallScope(this, TraceLevel.Verbose, name);

        public void LogEnvironmentInfo()
        {
            Info("Machine: ", Environment.MachineName);
            Info("User: ", Environment.UserDomainName, "\\", Environment.UserName);
            Info("OS: ", Environment.OSVersion.VersionString);
            Info("Process: ", System.Diagnostics.Process.GetCurrentProcess().ProcessName, " (", Environment.CommandLine, ")");
        }

        void Write(TraceLevel level, string message)
        {
            var time = DateTime.Now;
            var thread = Thread.CurrentThread.Name ?? Thread.CurrentThread.ManagedThreadId.ToString();
            lock (sync)
            {
                Xml.Refresh();
                var line = $"{time:yyyy-MM-dd HH:mm:ss.fff} {level} {thread} {name} {message}";
                if (level <= Xml.TextLevel)
                {
                    try
                    {
                        DefaultTextFile.Write(line);
                    }
                    catch (IOException)
                    {
                        // A line that cannot be written is dropped: a logging call must not throw.
                    }
                }
                if (level <= Xml.BinaryLevel)
                {
                    try
                    {
                        DefaultBinaryFile.Write(time, level, thread, name, message);
                    }
                    catch (IOException)
                    {
                        // A line that cannot be written is dropped: a logging call must not throw.
                    }
                }
                if (level <= Xml.ConsoleLevel)
                {
                    Console.WriteLine(line);
                }
            }
        }

        sealed class CallScope : IDisposable
        {
            readonly Logger logger;
            readonly TraceLevel level;
            readonly string name;

            public CallScope(Logger logger, TraceLevel level, string name)
            {
                this.logger = logger;
                this.level = level;
                this.name = name;
                logger.Write(level, $"{name} entered");
            }

            public void Dispose()
            {
                logger.Write(level, $"{name} exiting");
            }
        }

        /// <summary>
        /// The XML config: the Root logger's levels and the file directories. A change saved to
        /// the file applies from the next line logged; no file turns every output off.
        /// </summary>
        public static class Xml
        {
            static FileInfo configFile;
            static DateTime stamp;
            static long length;

            internal static TraceLevel TextLevel { get; private set; }
            internal static TraceLevel BinaryLevel { get; private set; }
            internal static TraceLevel ConsoleLevel { get; private set; }
            internal static string TextDirectory { get; private set; }
            internal static string BinaryDirectory { get; private set; }
            internal static string ConfigDirectory => configFile?.DirectoryName ?? Environment.CurrentDirectory;

            public static void ConfigureAndWatch(FileInfo file)
            {
                lock (sync)
                {
                    configFile = file;
                    stamp = DateTime.MinValue;
                    length = -1;
                    Refresh();
                }
            }

            /// <summary>
            /// Reads the file again when its time or size changed since it was last read.
            /// </summary>
            internal static void Refresh()
            {
                if (configFile == null)
                {
                    return;
                }
                configFile.Refresh();
                var newStamp = configFile.Exists ? configFile.LastWriteTimeUtc : DateTime.MinValue;
                var newLength = configFile.Exists ? configFile.Length : 0;
                if (newStamp == stamp && newLength == length)
                {
                    return;
                }

                XElement root = null;
                try
                {
                    root = configFile.Exists ? XDocument.Load(configFile.FullName).Root : null;
                }
                catch (Exception)
                {
                    // Caught while the file is being saved: keep the old levels and read it again
                    // on the next line.
                    return;
                }
                stamp = newStamp;
                length = newLength;

                var rootLogger = root?.Elements("Logger").FirstOrDefault(x => (string)x.Attribute("name") == "Root");
                TextLevel = Level(rootLogger, "TextFileTraceLevel");
                BinaryLevel = Level(rootLogger, "BinaryFileTraceLevel");
                ConsoleLevel = Level(rootLogger, "ConsoleTraceLevel");
                TextDirectory = (string)root?.Element("TextFile")?.Element("Directory")?.Attribute("value");
                BinaryDirectory = (string)root?.Element("BinaryFile")?.Element("Directory")?.Attribute("value");
            }

            static TraceLevel Level(XElement logger, string output)
            {
                TraceLevel level;
                var value = (string)logger?.Element(output)?.Attribute("value");
                return Enum.TryParse(value, true, out level) ? level : TraceLevel.Off;
            }
        }

        public static class EventLogging
        {
            public static System.Diagnostics.EventLog EventLog { get; set; }
        }
    }

    /// <summary>
    /// A log file in the configured directory, else beside the config file; it takes lines only
    /// once Open has succeeded.
    /// </summary>
    public abstract class LogFile
    {
        protected string FullPath { get; private set; }

        public string Name { get; set; }

        protected abstract string Extension { get; }

        internal abstract string ConfiguredDirectory { get; }

        /// <summary>
        /// Creates the file or appends to it; false when it can't.
        /// </summary>
        public bool Open()
        {
            try
            {
                var dir = string.IsNullOrEmpty(ConfiguredDirectory)
                    ? Logger.Xml.ConfigDirectory
                    : Path.Combine(Logger.Xml.ConfigDirectory, ConfiguredDirectory);
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, Path.ChangeExtension(Name, Extension));
                using (new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { }
                FullPath = path;
                return true;
            }
            catch (Exception)
            {
                FullPath = null;
                return false;
            }
        }
    }

    public class TextFile : LogFile
    {
        protected override string Extension => ".txt";

        internal override string ConfiguredDirectory => Logger.Xml.TextDirectory;

        internal void Write(string line)
        {
            if (FullPath != null)
            {
                File.AppendAllText(FullPath, line + Environment.NewLine);
            }
        }
    }

    /// <summary>
    /// The replacement's own binary format: per line the time in ticks, the level as a byte, then
    /// the thread, logger and message as length-prefixed strings.
    /// </summary>
    public class BinaryFile : LogFile
    {
        protected override string Extension => ".tx1";

        internal override string ConfiguredDirectory => Logger.Xml.BinaryDirectory;

        internal void Write(DateTime time, TraceLevel level, string thread, string logger, string message)
        {
            if (FullPath == null)
            {
                return;
            }
            using (var writer = new BinaryWriter(new FileStream(FullPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)))
            {
                writer.Write(time.Ticks);
                writer.Write((byte)level);
                writer.Write(thread);
                writer.Write(logger);
                writer.Write(message);
            }
        }
    }
}
