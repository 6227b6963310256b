/*
 * Adapts the ChemiSemSal library's logger interface to the application's mixed logging service.
 * InitializeLogging builds one instance and registers it with the library's LoggingService. Errors
 * and warnings are always forwarded. Debug and info messages are forwarded only when diagnostic
 * logging is on, and both are written as traces. Every message is prefixed with the library name
 * and tagged with its level.
 */
using ChemiSemSal.Services;
using Maps.LoggingService;

namespace Maps.Plugin.ChemiSem.Manager
{
    public class ChemiSemSalLogger : ILogger
    {
        private readonly IMixedLoggingService loggingService;
        private readonly bool diagnosticLogging;

        public static void InitializeLogging(IMixedLoggingService loggingService, bool diagnosticLogging)
        {
            ChemiSemSal.Services.LoggingService.RegisterLogger(new ChemiSemSalLogger(loggingService, diagnosticLogging));
        }

        /// <summary>
        /// The constructor is private, so instances are created only through InitializeLogging.
        /// </summary>
        private ChemiSemSalLogger(IMixedLoggingService loggingService, bool diagnosticLogging)
        {
            this.loggingService = loggingService;
            this.diagnosticLogging = diagnosticLogging;
        }

        public void Error(string message)
        {
            loggingService.LogError(typeof(ChemiSemSalLogger), LogMessage(message), null, "Error");
        }

        public void Warning(string message)
        {
            loggingService.LogWarning(typeof(ChemiSemSalLogger), LogMessage(message), null, "Warning");
        }

        public void Debug(string message)
        {
            if (diagnosticLogging)
            {
                loggingService.LogTrace(typeof(ChemiSemSalLogger), LogMessage(message), null, "Debug");
            }
        }

        public void Info(string message)
        {
            if (diagnosticLogging)
            {
                // Info is logged at trace level, like Debug. Only the tag string tells the two
                // apart.
                loggingService.LogTrace(typeof(ChemiSemSalLogger), LogMessage(message), null, "Info");
            }
        }

        private string LogMessage(string message)
        {
            // nameof yields the literal identifier, so "done" becomes "ChemiSemSal: done".
            return $"{nameof(ChemiSemSal)}: {message}";
        }
    }

}
