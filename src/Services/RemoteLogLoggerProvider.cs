/*
 * Connects remote reporting to the Microsoft.Extensions.Logging pipeline. The provider reads a
 * minimum level once, and each logger it creates turns qualifying log calls into LogEntry objects.
 * These are handed to LogReportService without waiting for the upload. The loggers share the
 * provider's disposed flag through a delegate, so disposing the provider also silences loggers
 * that were already created.
 */
using Microsoft.Extensions.Logging;

namespace PrintScan.Client.Services;

public sealed class RemoteLogLoggerProvider : ILoggerProvider
{
    private readonly LogReportService _logReportService;
    private readonly LogLevel _minLevel;
    private bool _disposed;

    public RemoteLogLoggerProvider(
        LogReportService logReportService,
        IConfiguration configuration)
    {
        _logReportService = logReportService;

        var minLevelText = configuration["RemoteLog:MinLevel"];
        // Parsing ignores case, so "warning" yields Warning. A missing or unrecognised value falls
        // back to Information.
        _minLevel = Enum.TryParse<LogLevel>(minLevelText, true, out var minLevel)
            ? minLevel
            : LogLevel.Information;
    }

    public ILogger CreateLogger(string categoryName)
    {
        return new RemoteLogLogger(categoryName, _logReportService, _minLevel, () => _disposed);
    }

    public void Dispose()
    {
        _disposed = true;
    }

    private sealed class RemoteLogLogger : ILogger
    {
        private readonly string _categoryName;
        private readonly LogReportService _logReportService;
        private readonly LogLevel _minLevel;
        private readonly Func<bool> _isDisposed;

        public RemoteLogLogger(
            string categoryName,
            LogReportService logReportService,
            LogLevel minLevel,
            Func<bool> isDisposed)
        {
            _categoryName = categoryName;
            _logReportService = logReportService;
            _minLevel = minLevel;
            _isDisposed = isDisposed;
        }

        /// <summary>
        /// Scopes are accepted but ignored, so scope data never reaches the report.
        /// </summary>
        public IDisposable BeginScope<TState>(TState state) => NullScope.Instance;

        /// <summary>
        /// None is rejected explicitly because its numeric value is above every real level and
        /// would pass any minimum. Example: with a Warning minimum, Error passes and Information
        /// does not.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel)
        {
            if (_isDisposed()) return false;
            if (logLevel == LogLevel.None) return false;
            return logLevel >= _minLevel;
        }

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }

            // 避免日志上传流程自身再次触发上传，进入递归循环
            if (_categoryName.StartsWith("PrintScan.Client.Services.LogReportService", StringComparison.Ordinal))
            {
                return;
            }

            // The formatter is used when one is supplied, and the state's own text otherwise. An
            // entry with blank text and no exception is dropped.
            var message = formatter?.Invoke(state, exception) ?? state?.ToString();
            if (string.IsNullOrWhiteSpace(message) && exception == null)
            {
                return;
            }

            var entry = new LogEntry
            {
                Level = logLevel,
                Message = message ?? string.Empty,
                Exception = exception,
                Timestamp = DateTime.UtcNow,
                Context = new Dictionary<string, object>
                {
                    ["category"] = _categoryName,
                    ["eventId"] = eventId.Id,
                    ["eventName"] = eventId.Name ?? string.Empty
                }
            };

            // The returned task is discarded, so logging never waits on the network. ReportAsync
            // catches all of its own exceptions, so this task does not fault.
            _ = _logReportService.ReportAsync(entry);
        }

        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new();
            public void Dispose()
            {
            }
        }
    }
}
