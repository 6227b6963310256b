// Stand-in for the host application's logging service (Maps.LoggingService): keeps the log in memory, where the
// tests read it.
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
        public LogEntry(LogLevel level, Type source, string message, string methodName)
        {
            Level = level;
            Source = source;
            Message = message;
            MethodName = methodName;
        }

        public LogLevel Level { get; }
        public Type Source { get; }
        public string Message { get; }
        public string MethodName { get; }
    }

    public class MemoryLoggingService : IMixedLoggingService
    {
        private readonly List<LogEntry> entries = new();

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
            Add(new LogEntry(LogLevel.Trace, source, message, methodName));

        public void LogInfo(Type source, string message, string methodName = null) =>
            Add(new LogEntry(LogLevel.Info, source, message, methodName));

        public void LogWarning(Type source, string message, Exception exception = null, string methodName = null) =>
            Add(new LogEntry(LogLevel.Warning, source, message, methodName));

        public void LogError(Type source, string message, Exception exception = null, string methodName = null) =>
            Add(new LogEntry(LogLevel.Error, source, message, methodName));

        private void Add(LogEntry entry)
        {
            lock (entries)
            {
                entries.Add(entry);
            }
        }
    }
}
