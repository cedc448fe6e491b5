/*
 * Sends one log entry to a remote HTTP endpoint as JSON. ReportAsync finds the endpoint in
 * configuration, wraps the entry's fields with client details, adds a bearer token when one is
 * configured, and posts the result through the injected HttpClient. Every outcome, exceptions
 * included, ends in a local log call and is not thrown, so callers can start it without awaiting.
 * LogEntry carries the level, text, exception and optional context that make up the payload.
 */
namespace PrintScan.Client.Services;

public class LogReportService
{
    private readonly ILogger<LogReportService> _logger;
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;
    
    public LogReportService(
        ILogger<LogReportService> logger,
        HttpClient httpClient,
        IConfiguration configuration)
    {
        _logger = logger;
        _httpClient = httpClient;
        _configuration = configuration;
    }
    
    /// <summary>
    /// The endpoint is looked up on every call. Keys are tried in the order RemoteLog:LogReportUrl,
    /// LogReportUrl, ServerUrl, and the first non-null value wins.
    /// </summary>
    public async Task ReportAsync(LogEntry logEntry)
    {
        try
        {
            // 兼容旧配置：LogReportUrl、ServerUrl(后端API根地址)
            var baseUrl = _configuration["RemoteLog:LogReportUrl"]
                          ?? _configuration["LogReportUrl"]
                          ?? _configuration["ServerUrl"];
            
            if (string.IsNullOrEmpty(baseUrl))
            {
                _logger.LogWarning("未配置 RemoteLog:LogReportUrl，无法上报日志");
                return;
            }

            var normalized = baseUrl.TrimEnd('/');

            // 兼容两种配置：
            // 1) ServerUrl = http://host:port            -> 自动拼 /api/client/logs
            // 2) RemoteLog:LogReportUrl = http://host:port/api/client/logs -> 直接使用
            var requestUrl = normalized.EndsWith("/api/client/logs", StringComparison.OrdinalIgnoreCase)
                             || normalized.EndsWith("/client/logs", StringComparison.OrdinalIgnoreCase)
                ? normalized
                : normalized + "/api/client/logs";
            
            // The exception is sent as its full ToString text, stack trace included. createTime is
            // the entry's own timestamp, not the time of sending.
            var payload = new
            {
                logLevel = logEntry.Level.ToString(),
                message = logEntry.Message,
                exception = logEntry.Exception?.ToString(),
                createTime = logEntry.Timestamp,
                clientInfo = new
                {
                    version = AppVersion.Current,
                    hostName = Environment.MachineName,
                    osVersion = Environment.OSVersion.ToString()
                },
                context = logEntry.Context
            };
            
            using var request = new HttpRequestMessage(HttpMethod.Post, requestUrl)
            {
                Content = new StringContent(
                    System.Text.Json.JsonSerializer.Serialize(payload), 
                    System.Text.Encoding.UTF8, 
                    "application/json")
            };
            
            var token = _configuration["AuthToken"];
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            
            // No cancellation token is passed, so the send is bounded only by the HttpClient's own
            // timeout.
            var response = await _httpClient.SendAsync(request);
            
            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("日志上报成功: {LogId}", logEntry.Id);
            }
            else
            {
                _logger.LogWarning("日志上报失败: {StatusCode}", response.StatusCode);
            }
        }
        catch (Exception ex)
        {
            // These errors are logged under this class's category. The loggers made by
            // RemoteLogLoggerProvider refuse to forward that category, so a failing upload does
            // not start another upload.
            _logger.LogError(ex, "日志上报时发生异常");
        }
    }
}

public class LogEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public LogLevel Level { get; set; }
    public string Message { get; set; } = string.Empty;
    public Exception? Exception { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public Dictionary<string, object>? Context { get; set; }
}
