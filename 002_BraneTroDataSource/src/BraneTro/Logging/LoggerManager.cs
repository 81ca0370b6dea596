/*
 * Loggers of the library. GetLogger hands out a logger of the Factory that the host sets (none
 * logs until then); the helpers take composite-format messages ("{0}") and exceptions.
 */
using System;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BraneTro.Logging
{
    public static class LoggerManager
    {
        /// <summary>
        /// The default NullLoggerFactory makes every logger write nothing until the host assigns a
        /// factory.
        /// </summary>
        public static ILoggerFactory Factory { get; set; } = NullLoggerFactory.Instance;

        public static ILogger GetLogger<T>()
        {
            // Each call makes a new wrapper whose category is the type's full name; the wrapper
            // looks up Factory on each use.
            return new FactoryLogger(typeof(T).FullName);
        }

        /// <summary>
        /// Debug and DebugFormat, like the other Format pairs, do the same thing.
        /// </summary>
        public static void Debug(this ILogger log, string message, params object[] args) => Write(log, LogLevel.Debug, null, message, args);

        public static void DebugFormat(this ILogger log, string message, params object[] args) => Write(log, LogLevel.Debug, null, message, args);

        /// <summary>
        /// Info and InfoFormat are not extension methods, so they are called as
        /// LoggerManager.Info(log, ...).
        /// </summary>
        public static void Info(ILogger log, string message, params object[] args) => Write(log, LogLevel.Information, null, message, args);

        public static void InfoFormat(ILogger log, string message, params object[] args) => Write(log, LogLevel.Information, null, message, args);

        public static void Warn(this ILogger log, string message, params object[] args) => Write(log, LogLevel.Warning, null, message, args);

        public static void WarnFormat(this ILogger log, string message, params object[] args) => Write(log, LogLevel.Warning, null, message, args);

        public static void Warn(ILogger log, Exception exception) => Write(log, LogLevel.Warning, exception, exception?.Message);

        public static void Error(this ILogger log, string message, params object[] args) => Write(log, LogLevel.Error, null, message, args);

        public static void Error(this ILogger log, Exception exception) => Write(log, LogLevel.Error, exception, exception?.Message);

        public static void Error(ILogger log, Exception exception, string message, params object[] args) => Write(log, LogLevel.Error, exception, message, args);

        /// <summary>
        /// A call with a string and an Exception binds here rather than to the params overload,
        /// because C# prefers the exact match; the message is then not formatted.
        /// </summary>
        public static void Error(this ILogger log, string message, Exception exception) => Write(log, LogLevel.Error, exception, message);

        public static void Debug(this ILogger log, string message, Exception exception) => Write(log, LogLevel.Debug, exception, message);

        private static void Write(ILogger log, LogLevel level, Exception exception, string message, params object[] args)
        {
            // Returning first means a null logger or a disabled level skips formatting.
            if (log == null || !log.IsEnabled(level))
                return;
            // Formatting happens only when arguments are given, so braces in a message without
            // arguments are kept as written. Example: "{0} failed" with "Load" writes "Load
            // failed".
            var text = args == null || args.Length == 0 ? message : string.Format(message, args);
            // The state is the finished text and the formatter returns it unchanged; the event id
            // is always 0.
            log.Log(level, 0, text, exception, (state, e) => state);
        }

        /// <summary>
        /// Asks the current Factory on each write, so loggers made in static initialisers follow a
        /// factory the host sets later.
        /// </summary>
        private sealed class FactoryLogger : ILogger
        {
            private readonly string m_category;

            public FactoryLogger(string category)
            {
                m_category = category;
            }

            /// <summary>
            /// Each access calls CreateLogger, so one Write asks the factory twice, once in
            /// IsEnabled and once in Log.
            /// </summary>
            private ILogger Current => Factory.CreateLogger(m_category);

            public IDisposable BeginScope<TState>(TState state) where TState : notnull => Current.BeginScope(state);

            public bool IsEnabled(LogLevel logLevel) => Current.IsEnabled(logLevel);

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
                => Current.Log(logLevel, eventId, state, exception, formatter);
        }
    }
}
