/*
 * Reads and rewrites per-destination trace levels in a TracerX XML config file, and can create a
 * default config file. LogType texts are element names to search for, and LogLevel texts are the
 * strings stored in those elements' value attributes. SetLogLevel and GetLogLevel each load the
 * whole file and act on the first matching element anywhere in the document; SetLogLevel then
 * saves the file back. CreateConfigFile writes the document built by CreateDefaultConfigXML only
 * when no file exists yet, and points both log directories at a Logs folder beside the config.
 */
using System;
using System.Linq;

namespace Solvotec.Logging
{
    /// <summary>
    /// Declared from Off up to Verbose, so the numeric values rise from 0 to 6. The EnumValue texts
    /// are the exact lowercase strings that GetLogLevel matches.
    /// </summary>
    public enum LogLevel
    {
        [EnumValue("off")]
        Off,
        [EnumValue("fatal")]
        Fatal,
        [EnumValue("error")]
        Error,
        [EnumValue("warn")]
        Warn,
        [EnumValue("info")]
        Info,
        [EnumValue("debug")]
        Debug,
        [EnumValue("verbose")]
        Verbose
    };

    /// <summary>
    /// Each text names a trace-level element inside a Logger element. For example, Text maps to
    /// TextFileTraceLevel and EventLog to EventlogTraceLevel, with that exact casing.
    /// </summary>
    public enum LogType
    {
        [EnumValue("BinaryFileTraceLevel")]
        Binary,
        [EnumValue("TextFileTraceLevel")]
        Text,
        [EnumValue("ConsoleTraceLevel")]
        Console,
        [EnumValue("DebugTraceLevel")]
        Debug,
        [EnumValue("EventHandlerTraceLevel")]
        EventHandler,
        [EnumValue("EventlogTraceLevel")]
        EventLog
    };

    public static class LogConfigManager
    {
        /// <summary>
        /// Returns false without touching anything when the file is missing. Otherwise it reads,
        /// edits and rewrites the whole file and returns true.
        /// </summary>
        public static bool SetLogLevel(string configFile, LogType type, LogLevel level)
        {
            if (!System.IO.File.Exists(configFile))
            {
                return false;
            }

            var xdoc = System.Xml.Linq.XDocument.Load(configFile);
            // The LogType text selects the element to edit; for example, LogType.Console looks for
            // ConsoleTraceLevel.
            var cfgtype = EnumString.GetStringValue(type);
            var desc = "";
            desc = cfgtype;
            string newLevel = EnumString.GetStringValue(level);
            // Only the first element with that name in document order is changed. In the default
            // file that is the one under the Root logger, so StandardData's own
            // BinaryFileTraceLevel keeps its value.
            xdoc.Descendants(desc).FirstOrDefault().Attributes("value").FirstOrDefault().Value = newLevel;
            // Writes the edited document back over the same path it was loaded from.
            xdoc.Save(configFile);

            return true;
        }

        /// <summary>
        /// A missing file reads as Off.
        /// </summary>
        public static LogLevel GetLogLevel(string configFile, LogType type)
        {
            if (!System.IO.File.Exists(configFile))
            {
                return LogLevel.Off;
            }

            var xdoc = System.Xml.Linq.XDocument.Load(configFile);
            var cfgtype = EnumString.GetStringValue(type);
            var desc = "";
            desc = cfgtype;

            // Reads the same first matching element that SetLogLevel writes, so a level set there
            // reads back unchanged.
            var val = xdoc.Descendants(desc).FirstOrDefault().Attributes("value").FirstOrDefault().Value;

            // Matching is case-sensitive: a file holding "Info" falls through to the default and
            // yields Off, as does any text outside the seven level strings.
            switch (val)
            {
                case "off":
                    return LogLevel.Off;
                case "fatal":
                    return LogLevel.Fatal;
                case "error":
                    return LogLevel.Error;
                case "warn":
                    return LogLevel.Warn;
                case "info":
                    return LogLevel.Info;
                case "debug":
                    return LogLevel.Debug;
                case "verbose":
                    return LogLevel.Verbose;
                default:
                    return LogLevel.Off;
            }
        }

        /// <summary>
        /// Returns true only when a new file was written. An existing file is left untouched and
        /// yields false, as does any exception.
        /// </summary>
        public static bool CreateConfigFile(string configDir, string configName)
        {
            try
            {
                var configFilePath = System.IO.Path.Combine(configDir, configName);
                if (System.IO.File.Exists(configFilePath))
                {
                    return false;
                }
                // Example: configDir C:\App and configName log.xml give C:\App\log.xml, with both
                // log directories set to C:\App\Logs.
                var defaultXml = CreateDefaultConfigXML(System.IO.Path.Combine(configDir, "Logs"));
                defaultXml.Save(configFilePath);
                return true;
            }
            catch (Exception e)
            {
                // Failure is reported to the Application event log under source "Solvotec" with
                // event id 666; creating the source needs administrative rights, so any error
                // there is swallowed and false is still returned.
                try
                {
                    if (!System.Diagnostics.EventLog.SourceExists("Solvotec"))
                    {
                        System.Diagnostics.EventLog.CreateEventSource("Solvotec", "Application");
                    }
                    System.Diagnostics.EventLog.WriteEntry("Solvotec", e.Message, System.Diagnostics.EventLogEntryType.Error, 666);
                }
                catch { }
            }
            // Reached after the catch block, so every failure path, including a failed event-log
            // write, ends in false.
            return false;
        }

        // CreateDefaultConfigXML
        //    Create the xml definition of a default log config file.
        public static System.Xml.Linq.XDocument CreateDefaultConfigXML(string logFilePath)
        {
            // BinaryFile and TextFile share the size and roll settings (1 MB, Roll), and only
            // BinaryFile sets 10 archives. The Root logger sends info and above to the binary file
            // and turns every other destination off, while the StandardData logger raises only its
            // binary level to verbose.
            var defaultXml =
                new System.Xml.Linq.XDocument(
                    new System.Xml.Linq.XDeclaration("1.0", "utf-8", "yes"),
                    new System.Xml.Linq.XElement("TracerX",
                        new System.Xml.Linq.XElement("BinaryFile",
                            new System.Xml.Linq.XElement("Directory", new System.Xml.Linq.XAttribute("value", logFilePath)),
                            new System.Xml.Linq.XElement("Use_00", new System.Xml.Linq.XAttribute("value", false)),
                            new System.Xml.Linq.XElement("AppendIfSmallerThanMb", new System.Xml.Linq.XAttribute("value", 1)),
                            new System.Xml.Linq.XElement("MaxSizeMb", new System.Xml.Linq.XAttribute("value", 1)),
                            new System.Xml.Linq.XElement("UseKbForSize", new System.Xml.Linq.XAttribute("value", false)),
                            new System.Xml.Linq.XElement("FullFilePolicy", new System.Xml.Linq.XAttribute("value", "Roll")),
                            new System.Xml.Linq.XElement("Archives", new System.Xml.Linq.XAttribute("value", 10)),
                            new System.Xml.Linq.XElement("CircularStartSizeKb", new System.Xml.Linq.XAttribute("value", 0)),
                            new System.Xml.Linq.XElement("CircularStartDelaySeconds", new System.Xml.Linq.XAttribute("value", 0)),
                            new System.Xml.Linq.XElement("AddToListOfRecentlyCreatedFiles", new System.Xml.Linq.XAttribute("value", true))
                        ),
                        new System.Xml.Linq.XElement("TextFile",
                            new System.Xml.Linq.XElement("Directory", new System.Xml.Linq.XAttribute("value", logFilePath)),
                            new System.Xml.Linq.XElement("Use_00", new System.Xml.Linq.XAttribute("value", false)),
                            new System.Xml.Linq.XElement("AppendIfSmallerThanMb", new System.Xml.Linq.XAttribute("value", 1)),
                            new System.Xml.Linq.XElement("MaxSizeMb", new System.Xml.Linq.XAttribute("value", 1)),
                            new System.Xml.Linq.XElement("UseKbForSize", new System.Xml.Linq.XAttribute("value", false)),
                            new System.Xml.Linq.XElement("FullFilePolicy", new System.Xml.Linq.XAttribute("value", "Roll")),
                            new System.Xml.Linq.XElement("CircularStartSizeKb", new System.Xml.Linq.XAttribute("value", 0)),
                            new System.Xml.Linq.XElement("CircularStartDelaySeconds", new System.Xml.Linq.XAttribute("value", 0)),
                            new System.Xml.Linq.XElement("FormatString", new System.Xml.Linq.XAttribute("value", "{time:HH:mm:ss.fff} {level} {thname} {logger}+{method} {ind}{msg}"))
                        ),
                        new System.Xml.Linq.XElement("MaxInternalEventNumber", new System.Xml.Linq.XAttribute("value", 200)),
                        new System.Xml.Linq.XElement("InternalEventOffset", new System.Xml.Linq.XAttribute("value", 1000)),
                        new System.Xml.Linq.XElement("ConsoleFormatString", new System.Xml.Linq.XAttribute("value", "{time:HH:mm:ss.fff} {level} {thname} {logger}+{method} {ind}{msg}")),
                        new System.Xml.Linq.XElement("DebugFormatString", new System.Xml.Linq.XAttribute("value", "{time:HH:mm:ss.fff} {level} {thname} {logger}+{method} {ind}{msg}")),
                        new System.Xml.Linq.XElement("EventLogFormatString", new System.Xml.Linq.XAttribute("value", "{time:HH:mm:ss.fff} {thname} {logger}+{method} {msg}")),
                        // Loggers
                        // Override Root values First
                        new System.Xml.Linq.XElement("Logger",
                            new System.Xml.Linq.XAttribute("name", "Root"),
                            new System.Xml.Linq.XElement("BinaryFileTraceLevel", new System.Xml.Linq.XAttribute("value", "info")),
                            new System.Xml.Linq.XElement("TextFileTraceLevel", new System.Xml.Linq.XAttribute("value", "off")),
                            new System.Xml.Linq.XElement("EventHandlerTraceLevel", new System.Xml.Linq.XAttribute("value", "off")),
                            new System.Xml.Linq.XElement("ConsoleTraceLevel", new System.Xml.Linq.XAttribute("value", "off")),
                            new System.Xml.Linq.XElement("EventlogTraceLevel", new System.Xml.Linq.XAttribute("value", "off")),
                            new System.Xml.Linq.XElement("DebugTraceLevel", new System.Xml.Linq.XAttribute("value", "off"))
                        ),
                        // Override StandardData values
                        new System.Xml.Linq.XElement("Logger",
                            new System.Xml.Linq.XAttribute("name", "StandardData"),
                            new System.Xml.Linq.XElement("BinaryFileTraceLevel", new System.Xml.Linq.XAttribute("value", "verbose"))
                        )
                    )
                );
            // Returned unsaved; CreateConfigFile is the caller here that writes it to disk.
            return defaultXml;
        }

    }
}
