using Serilog;
using Serilog.Events;

namespace CaldaVia
{
    /// <summary>
    /// Thin wrapper over Serilog. Filtering is done by the LogLevel property, not by the sinks.
    /// </summary>
    public static class Logger
    {
        private static readonly ILogger CoreLogger;

        public static LogLevel LogLevel { get; set; } = LogLevel.InfoLevel;

        private const string LOGFILE_NAME = "./log/caldavia_log.txt";

        static Logger()
        {
            // Both sinks accept every level. The file rolls daily and also when it reaches
            // 1024*1024*1024 bytes (1 GiB), and 31 files are kept.
            CoreLogger = new LoggerConfiguration().MinimumLevel.Verbose().WriteTo.Console(
                                                      restrictedToMinimumLevel: LogEventLevel.Verbose,
                                                      outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"
                                                  )
                                                  .WriteTo.File(
                                                      LOGFILE_NAME,
                                                      restrictedToMinimumLevel: LogEventLevel.Verbose,
                                                      rollingInterval: RollingInterval.Day,
                                                      retainedFileCountLimit: 31,
                                                      rollOnFileSizeLimit: true,
                                                      fileSizeLimitBytes: 1024 * 1024 * 1024,
                                                      outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}"
                                                  ).CreateLogger();
        }

        /// <summary>
        /// Log a verbose message into the log.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void Verbose(string message)
        {
            // Relies on LogLevel values rising with severity; a message is logged only when the
            // configured level is at or below its own.
            if (LogLevel <= LogLevel.Trace) CoreLogger.Verbose(message);
        }

        /// <summary>
        /// Logs an information message into the log.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void Info(string message)
        {
            if (LogLevel <= LogLevel.InfoLevel) CoreLogger.Information(message);
        }

        /// <summary>
        /// Logs a warning message into the log.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void Warning(string message)
        {
            if (LogLevel <= LogLevel.WarningLevel) CoreLogger.Warning(message);
        }

        /// <summary>
        /// Logs an error into the log.
        /// </summary>
        /// <param name="message">The error to log.</param>
        public static void Error(string message)
        {
            // Errors ignore LogLevel and are always written.
            CoreLogger.Error(message);
        }
    }
}
