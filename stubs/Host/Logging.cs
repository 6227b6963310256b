// Stand-in for the host application's logging service (Maps.LoggingService): keeps the log in memory and
// optionally writes it to the console, so the example can show it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Maps.LoggingService
{
    public enum LogLevel
    {
        Trace,
        Info,
        Warning,
        Error
    }

    public interface IMixedLoggingService
    {
        void LogTrace(Type source, string message, Exception exception = null, string methodName = null);
        void LogInfo(Type source, string message, string methodName = null);
        void LogWarning(Type source, string message, Exception exception = null, string methodName = null);
        void LogError(Type source, string message, Exception exception = null, string methodName = null);
    }

    public class LogEntry
    {
        public LogEntry(LogLevel level, Type source, string message, Exception exception, string methodName)
        {
            Level = level;
            Source = source;
            Message = message;
            Exception = exception;
            MethodName = methodName;
        }

        public LogLevel Level { get; }
        public Type Source { get; }
        public string Message { get; }
        public Exception Exception { get; }
        public string MethodName { get; }

        public override string ToString() =>
            $"{Level,-7} {Source?.Name}{(MethodName != null ? "." + MethodName : "")}: {Message}{(Exception != null ? " (" + Exception.Message + ")" : "")}";
    }

    public class MemoryLoggingService : IMixedLoggingService
    {
        private readonly List<LogEntry> entries = new();

        // Entries of this level and above are also written to the console; null writes none.
        public LogLevel? ConsoleLevel { get; set; }

        public IReadOnlyList<LogEntry> Entries
        {
            get
            {
                lock (entries)
                {
                    return entries.ToList();
                }
            }
        }

        public void LogTrace(Type source, string message, Exception exception = null, string methodName = null) =>
            Add(new LogEntry(LogLevel.Trace, source, message, exception, methodName));

        public void LogInfo(Type source, string message, string methodName = null) =>
            Add(new LogEntry(LogLevel.Info, source, message, null, methodName));

        public void LogWarning(Type source, string message, Exception exception = null, string methodName = null) =>
            Add(new LogEntry(LogLevel.Warning, source, message, exception, methodName));

        public void LogError(Type source, string message, Exception exception = null, string methodName = null) =>
            Add(new LogEntry(LogLevel.Error, source, message, exception, methodName));

        private void Add(LogEntry entry)
        {
            lock (entries)
            {
                entries.Add(entry);
                if (entry.Level >= ConsoleLevel)
                {
                    Console.WriteLine(entry);
                }
            }
        }
    }
}
