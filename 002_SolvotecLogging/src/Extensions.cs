/*
 * Builds a logger name from an object's runtime type, or from the object itself when it is a Type,
 * and fetches the cached logger for that name from LoggerFactory.
 */
using System;
using System.Diagnostics;

namespace Solvotec.Logging
{
    public static class Extensions
    {
        public static ILogger GetLogger(this object _this, bool useProcName = true)
        {
            Type t;
            if (_this is Type)
            {
                t = _this as Type;
            }
            else
            {
                t = _this.GetType();
            }
            if (!useProcName)
            {
                return LoggerFactory.GetLogger(t.FullName);
            }
            // Example: process "MyApp.vshost" and type Other.Foo give "MyApp.Other.Foo". A type
            // whose namespace is exactly "MyApp" keeps its plain full name.
            String curProc = Process.GetCurrentProcess().ProcessName.Replace(".exe", "").Replace(".vshost", "");
            if (String.Equals(t.Namespace, curProc, StringComparison.InvariantCulture))
            {
                return LoggerFactory.GetLogger(t.FullName);
            }
            else
            {
                return LoggerFactory.GetLogger(String.Format("{0}.{1}", curProc, t.FullName));
            }
        }
    }
}
