// Stand-in for the EDS detector library's logging hook (ChemiSemSal.Services): the library's messages go to the registered logger.
namespace ChemiSemSal.Services
{
    public interface ILogger
    {
        void Error(string message);

        void Warning(string message);

        void Debug(string message);

        void Info(string message);
    }

    public static class LoggingService
    {
        private static ILogger logger;

        // The last registered logger receives the library's messages.
        public static void RegisterLogger(ILogger newLogger) => logger = newLogger;

        internal static void Error(string message) => logger?.Error(message);

        internal static void Warning(string message) => logger?.Warning(message);

        internal static void Debug(string message) => logger?.Debug(message);

        internal static void Info(string message) => logger?.Info(message);
    }
}
