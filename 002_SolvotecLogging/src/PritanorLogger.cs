/*
 * Adapts one TracerX.Logger to the ILogger interface by forwarding each call, with its arguments
 * unchanged, to the wrapped logger. The class does no level checks or formatting of its own.
 * Within the code shown, instances are created only in LoggerFactory.GetLogger, whose cache keeps
 * one wrapper per logger name. The class and its constructor are both internal, so code outside
 * the assembly reaches it only through ILogger.
 */
using System;
using System.Runtime.CompilerServices;
using TracerX;

namespace Solvotec.Logging
{
    class PritanorLogger : ILogger
    {
        /// <summary>
        /// Set once at construction and used by every call on this wrapper.
        /// </summary>
        readonly TracerX.Logger logger;

        internal PritanorLogger(TracerX.Logger realLogger)
        {
            this.logger = realLogger;
        }

        public void LogEnvironmentInfo()
        {
            logger.LogEnvironmentInfo();
        }

        public void Info(string message)
        {
            logger.Info(message);
        }

        public void Info(params object[] items)
        {
            logger.Info(items);
        }

        public void InfoFormat(string fmt, params object[] parms)
        {
            // The format string and arguments go through untouched, so TracerX does the
            // formatting.
            logger.InfoFormat(fmt, parms);
        }

        public void Warn(string message)
        {
            logger.Warn(message);
        }

        public void Warn(params object[] items)
        {
            logger.Warn(items);
        }

        public void WarnFormat(string fmt, params object[] parms)
        {
            logger.WarnFormat(fmt, parms);
        }

        public void Error(string message)
        {
            logger.Error(message);
        }

        public void Error(params object[] items)
        {
            logger.Error(items);
        }

        public void ErrorFormat(string fmt, params object[] parms)
        {
            logger.ErrorFormat(fmt, parms);
        }

        public void Fatal(string message)
        {
            logger.Fatal(message);
        }

        public void Fatal(params object[] items)
        {
            logger.Fatal(items);
        }

        public void FatalFormat(string fmt, params object[] parms)
        {
            logger.FatalFormat(fmt, parms);
        }

        public void Debug(string message)
        {
            logger.Debug(message);
        }

        public void Debug(params object[] items)
        {
            logger.Debug(items);
        }

        public void DebugFormat(string fmt, params object[] parms)
        {
            logger.DebugFormat(fmt, parms);
        }

        public void Verbose(string message)
        {
            logger.Verbose(message);
        }

        public void Verbose(params object[] items)
        {
            logger.Verbose(items);
        }

        public void VerboseFormat(string fmt, params object[] parms)
        {
            logger.VerboseFormat(fmt, parms);
        }

        /// <summary>
        /// [CallerMemberName] fills name with the calling member's name when the caller leaves it
        /// out. That name is passed on, and the IDisposable returned is TracerX's own object, so
        /// disposing it is handled there.
        /// </summary>
        public IDisposable InfoCall([CallerMemberName] string name = null)
        {
            return logger.InfoCall(name);
        }

        public IDisposable DebugCall([CallerMemberName] string name = null)
        {
            // Same pattern as InfoCall, forwarded to TracerX at debug level.
            return logger.DebugCall(name);
        }

        public IDisposable VerboseCall([CallerMemberName] string name = null)
        {
            // Same pattern as InfoCall, forwarded to TracerX at verbose level.
            return logger.VerboseCall(name);
        }
    }
}
