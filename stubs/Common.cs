// Stand-in for the framework's utilities (BrariVan.Utility.Common and its Logging), which are not part
// of this repository: only the members that the FileStorage component calls. Log lines go to standard
// error; debug, trace and timing lines only when the environment variable BRARIVAN_TRACE is set.
using System;
using System.Threading;

namespace BrariVan.Utility.Common
{
    public static class ValueUtility
    {
        public static bool IsEmptyOrNullString(string value)
        {
            return String.IsNullOrEmpty(value);
        }

        public static bool IsNotEmptyOrNullString(string value)
        {
            return !String.IsNullOrEmpty(value);
        }
    }

    public static class SystemUtility
    {
        public static int CurrentThreadId
        {
            get { return Thread.CurrentThread.ManagedThreadId; }
        }

        /// <summary>
        /// The version of the assembly that defines the object's class.
        /// </summary>
        public static string GetAssemblyVersionAsString(object value)
        {
            return value.GetType().Assembly.GetName().Version.ToString();
        }
    }

    /// <summary>
    /// A stopwatch that starts when it is created.
    /// </summary>
    public class Stopwatch : System.Diagnostics.Stopwatch
    {
        public Stopwatch()
        {
            Start();
        }
    }
}

namespace BrariVan.Utility.Common.Logging
{
    /// <summary>
    /// The category that a component's log lines are written under.
    /// </summary>
    public class LoggingCategory
    {
        private readonly string _name;

        public LoggingCategory(string name)
        {
            _name = name;
        }

        public override string ToString()
        {
            return _name;
        }
    }

    public class LoggingMarker
    {
        private readonly string _name;

        public LoggingMarker(string name)
        {
            _name = name;
        }

        public override string ToString()
        {
            return _name;
        }
    }

    public static class Log
    {
        private static readonly bool Tracing = !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("BRARIVAN_TRACE"));

        /// <summary>
        /// Returns a running stopwatch while tracing is on, else null.
        /// </summary>
        public static Stopwatch TraceIn(LoggingCategory category)
        {
            if (!Tracing)
            {
                return null;
            }
            Write("TRACE", category, "in");
            return new Stopwatch();
        }

        public static void TraceOut(LoggingCategory category, Stopwatch stopwatch)
        {
            if (stopwatch != null)
            {
                Write("TRACE", category, "out after " + stopwatch.ElapsedMilliseconds + " ms");
            }
        }

        public static bool IsTimingLoggingEnabledForCategory(LoggingCategory category)
        {
            return Tracing;
        }

        public static void Timing(LoggingMarker marker, LoggingCategory category, Stopwatch stopwatch)
        {
            Write("TIMING", category, marker + " " + stopwatch.ElapsedMilliseconds + " ms");
        }

        public static void Info(string message)
        {
            Write("INFO", null, message);
        }

        public static void InfoForce(LoggingCategory category, string message)
        {
            Write("INFO", category, message);
        }

        public static void Debug(string format, params object[] args)
        {
            if (Tracing)
            {
                Write("DEBUG", null, String.Format(format, args));
            }
        }

        public static void Debug(LoggingCategory category, string message)
        {
            if (Tracing)
            {
                Write("DEBUG", category, message);
            }
        }

        public static void Warn(Exception exception, string format, params object[] args)
        {
            Write("WARN", null, String.Format(format, args) + " (" + exception.Message + ")");
        }

        public static void Warn(LoggingCategory category, string message)
        {
            Write("WARN", category, message);
        }

        internal static void Write(string level, object category, string message)
        {
            Console.Error.WriteLine("{0} {1} [{2}] {3}", DateTime.Now.ToString("HH:mm:ss.fff"), level, category ?? "-", message);
        }
    }

    /// <summary>
    /// Lines about the start and stop of services.
    /// </summary>
    public static class ConfigurationLog
    {
        public static void Info(string message)
        {
            Log.Write("INFO", "Configuration", message);
        }

        public static void Error(Exception exception, string message)
        {
            Log.Write("ERROR", "Configuration", message + ": " + exception);
        }
    }
}
