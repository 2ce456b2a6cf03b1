using System;
using System.Runtime.CompilerServices;

namespace Solvotec.Logging
{
    /// <summary>
    /// Logging interface handed out by LoggerFactory, so callers need not reference TracerX
    /// directly.
    /// </summary>
    public interface ILogger
    {
        // Summary:
        //     If log level is <= "info", logs conditional machine, user, process etc. info.
        void LogEnvironmentInfo();
        //
        // Summary:
        //     Log an Information event.
        //
        // Parameters:
        //   message:
        //     The info message.
        //
        void Info(string message);
        //
        // Summary:
        //     Log info output from all the parameters.
        //
        // Parameters:
        //   items:
        //     Parameters to output.
        void Info(params object[] items);
        //
        // Summary:
        //     Log an Warning event.
        //
        // Parameters:
        //   message:
        //     The warning message.
        //
        void Warn(string message);
        //
        // Summary:
        //     Log warn output from all the parameters.
        //
        // Parameters:
        //   items:
        //     Parameters to output.
        void Warn(params object[] items);
        //
        // Summary:
        //     Log an Error event.
        //
        // Parameters:
        //   message:
        //     The error message.
        //
        void Error(string message);
        //
        // Summary:
        //     Log err output from all the parameters.
        //
        // Parameters:
        //   items:
        //     Parameters to output.
        void Error(params object[] items);
        //
        // Summary:
        //     Log a fatal event.
        //
        // Parameters:
        //   message:
        //     The fatal message.
        //
        void Fatal(string message);
        //
        // Summary:
        //     Log fatal output from all the parameters.
        //
        // Parameters:
        //   items:
        //     Parameters to output.
        void Fatal(params object[] items);
        //
        // Summary:
        //     Log an "entering it's scope" info event. Intended use: var traceFn = log.InfoCall()
        IDisposable InfoCall([CallerMemberName] string name = null);
        /// <summary>
        /// Debug-level counterpart of InfoCall; dispose the result to log leaving the scope.
        /// </summary>
        IDisposable DebugCall([CallerMemberName] string name = null);
        /// <summary>
        /// Verbose-level counterpart of InfoCall; dispose the result to log leaving the scope.
        /// </summary>
        IDisposable VerboseCall([CallerMemberName] string name = null);
        /// <summary>
        /// Composite format string and arguments, as in String.Format.
        /// </summary>
        void InfoFormat(string fmt, params object[] parms);
        void WarnFormat(string fmt, params object[] parms);
        void ErrorFormat(string fmt, params object[] parms);
        void FatalFormat(string fmt, params object[] parms);
        void Debug(string message);
        void Debug(params object[] items);
        void DebugFormat(string fmt, params object[] parms);
        void Verbose(string message);
        void Verbose(params object[] items);
        void VerboseFormat(string fmt, params object[] parms);
    }
}
