// Stand-in for the CMS host's logging API, written from the add-on's calls: loggers write to the console.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace EPiServer.Logging
{
    /// <summary>
    /// This stub has four levels; the host's Level enum also has Trace and Critical.
    /// </summary>
    public enum Level { Debug, Information, Warning, Error }

    public interface ILogger
    {
        bool IsEnabled(Level level);
        void Log(Level level, string message, Exception exception);
    }

    public static class LogManager
    {
        /// <summary>Messages below this level are not written; "episerver:LogLevel" in appSettings sets it.</summary>
        public static Level MinimumLevel { get; set; }

        static LogManager()
        {
            Level level;
            var configured = System.Configuration.ConfigurationManager.AppSettings["episerver:LogLevel"];
            MinimumLevel = Enum.TryParse(configured, true, out level) ? level : Level.Information;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILogger GetLogger()
        {
            var method = new StackFrame(1, false).GetMethod();
            return new ConsoleLogger(method != null && method.DeclaringType != null ? method.DeclaringType.FullName : "EPiServer");
        }

        public static ILogger GetLogger(string name) { return new ConsoleLogger(name); }
    }

    /// <summary>
    /// Every logger here writes lines to the console, while the host's loggers pass messages to the
    /// logging framework configured for the site.
    /// </summary>
    class ConsoleLogger : ILogger
    {
        static readonly object Lock = new object();
        readonly string _name;
        public ConsoleLogger(string name) { _name = name; }

        public bool IsEnabled(Level level) { return level >= LogManager.MinimumLevel; }

        public void Log(Level level, string message, Exception exception)
        {
            if (!IsEnabled(level)) return;
            lock (Lock)
            {
                Console.Out.WriteLine("{0:HH:mm:ss.fff} {1,-11} {2}: {3}", DateTime.Now, level.ToString().ToUpperInvariant(), _name, message);
                if (exception != null) Console.Out.WriteLine(exception);
            }
        }
    }

    public static class LoggerExtensions
    {
        static void Write(ILogger logger, Level level, string message, Exception exception, object[] args)
        {
            if (!logger.IsEnabled(level)) return;
            if (args != null && args.Length > 0)
            {
                try { message = string.Format(message, args); }
                catch (FormatException) { message = message + " " + string.Join(", ", args); }
            }
            logger.Log(level, message, exception);
        }

        public static void Debug(this ILogger logger, string message) { Write(logger, Level.Debug, message, null, null); }
        public static void Debug(this ILogger logger, string message, Exception exception) { Write(logger, Level.Debug, message, exception, null); }
        public static void Debug(this ILogger logger, string format, params object[] args) { Write(logger, Level.Debug, format, null, args); }
        public static void Information(this ILogger logger, string message) { Write(logger, Level.Information, message, null, null); }
        public static void Information(this ILogger logger, string format, params object[] args) { Write(logger, Level.Information, format, null, args); }
        public static void Warning(this ILogger logger, string message) { Write(logger, Level.Warning, message, null, null); }
        public static void Error(this ILogger logger, string message) { Write(logger, Level.Error, message, null, null); }
        public static void Error(this ILogger logger, string message, Exception exception) { Write(logger, Level.Error, message, exception, null); }
        public static void Error(this ILogger logger, string format, params object[] args) { Write(logger, Level.Error, format, null, args); }
    }
}
