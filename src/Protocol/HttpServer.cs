/*
 * Runs an HTTP endpoint on localhost that lets a browser page list devices, print, scan and bring
 * the app window forward. StartAsync opens an HttpListener and starts ListenAsync on a background
 * task. ListenAsync accepts each connection and hands it to ProcessRequestAsync on its own task.
 * That method answers OPTIONS preflights directly; otherwise it adds CORS headers, routes by exact
 * path and method to a handler, and writes the handler's result as JSON. Handlers resolve
 * PrintScanController from the service provider on every request. StopAsync cancels the shared
 * token source and stops the listener, which ends the accept loop, and Dispose calls it once.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using PrintScan.Client.Models;
using PrintScan.Client.Protocol.Controllers;
using PrintScan.Client.Protocol.Models;

namespace PrintScan.Client.Protocol;

/// <summary>
/// HTTP 服务器
/// 负责接收和处理 HTTP 请求
/// </summary>
public class HttpServer : IDisposable
{
    private readonly ILogger<HttpServer> _logger;
    private readonly IConfiguration _configuration;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Created by StartAsync and null until then, which is why StopAsync and Dispose reach it
    /// through null-conditional calls.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// Linked to the caller's token in StartAsync, so either that token or StopAsync ends the
    /// accept loop; the same token is passed to every request task.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    /// <summary>
    /// The accept loop's task, awaited by StopAsync; per-request tasks are fire-and-forget and are
    /// not tracked here.
    /// </summary>
    private Task? _listenerTask;
    /// <summary>
    /// Set only at the end of Dispose so a second Dispose call returns at once.
    /// </summary>
    private bool _disposed;

    public HttpServer(
        ILogger<HttpServer> logger,
        IConfiguration configuration,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _configuration = configuration;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// 启动 HTTP 服务器
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        var port = _configuration.GetValue<int>("HttpPort", 9527);
        var prefix = $"http://localhost:{port}/";

        _listener = new HttpListener();
        _listener.Prefixes.Add(prefix);

        // Start runs before the loop task is created so that IsListening is already true when
        // ListenAsync first tests its condition.
        _listener.Start();
        _logger.LogInformation("HTTP 服务器已启动，监听地址: {Prefix}", prefix);

        // 在后台线程运行，不阻塞 UI
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // Task.Run keeps the blocking accept loop off the caller's thread; if the token is already
        // cancelled, the loop never starts.
        _listenerTask = Task.Run(() => ListenAsync(_cancellationTokenSource.Token), _cancellationTokenSource.Token);
    }

    /// <summary>
    /// 停止 HTTP 服务器
    /// </summary>
    public async Task StopAsync()
    {
        _logger.LogInformation("正在停止 HTTP 服务器...");

        // Cancel comes first, then Stop; Stop makes the pending GetContextAsync fail, which is the
        // only thing that unblocks it because it takes no token.
        _cancellationTokenSource?.Cancel();
        _listener?.Stop();

        if (_listenerTask != null)
        {
            try
            {
                // Waits until the accept loop has actually left, so nothing touches the listener
                // after this method returns.
                await _listenerTask;
            }
            catch (OperationCanceledException)
            {
                // 正常取消，忽略
            }
        }

        _logger.LogInformation("HTTP 服务器已停止");
    }

    /// <summary>
    /// 监听请求
    /// </summary>
    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        // Both checks are needed: cancellation covers the linked caller token, IsListening covers
        // a listener stopped without cancellation.
        while (!cancellationToken.IsCancellationRequested && _listener?.IsListening == true)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                // Each request runs on its own task so a slow print or scan never delays accepting
                // the next connection; ProcessRequestAsync catches its own exceptions, so nothing
                // escapes unobserved.
                _ = Task.Run(() => ProcessRequestAsync(context, cancellationToken), cancellationToken);
            }
            catch (HttpListenerException ex) when (ex.ErrorCode == 995)
            {
                // Operation aborted, 正常停止
                break;
            }
            catch (Exception ex)
            {
                // Any other accept failure is logged and the loop tries again; if the listener was
                // stopped meanwhile, IsListening ends the loop.
                _logger.LogError(ex, "处理 HTTP 请求时发生异常");
            }
        }
    }

    /// <summary>
    /// 处理单个 HTTP 请求
    /// </summary>
    private async Task ProcessRequestAsync(HttpListenerContext context, CancellationToken cancellationToken)
    {
        // Three layers: the inner try turns handler exceptions into a 500 body, the outer catch
        // covers failures in CORS setup or response writing, and the finally closes the response
        // on every path so the client is never left waiting.
        var request = context.Request;
        var response = context.Response;

        try
        {
            // 处理OPTIONS预检请求（必须在设置CORS头之前处理）
            if (request.HttpMethod == "OPTIONS")
            {
                // HandleCorsPreflight calls SetCorsHeaders itself, so returning here keeps the
                // CORS headers from being added twice; the finally then closes again and ignores
                // any error.
                HandleCorsPreflight(request, response);
                response.Close();
                return;
            }

            // 设置响应头（在发送响应前设置）
            SetCorsHeaders(request, response);

            // AbsolutePath drops the query string, so /ping?x=1 routes as /ping; comparison is
            // exact and case-sensitive, so /ping/ or /PING get 404.
            var path = request.Url?.AbsolutePath ?? "/";
            var method = request.HttpMethod;

            _logger.LogInformation("收到请求: {Method} {Path}", method, path);

            object? result = null;
            // The HTTP status stays 200 whenever a handler returns, even if it returns
            // ApiResponse.Error with 400; only an unknown route (404) or a thrown exception (500)
            // changes it.
            var statusCode = 200;

            try
            {
                // 路由处理
                if (path == "/ping" && method == "GET")
                {
                    result = await HandlePingAsync();
                }
                else if (path == "/v1/devices" && method == "GET")
                {
                    result = await HandleDevicesAsync();
                }
                else if (path == "/v1/print" && method == "POST")
                {
                    result = await HandlePrintAsync(request, cancellationToken);
                }
                else if (path == "/v1/scan" && method == "POST")
                {
                    result = await HandleScanAsync(request, cancellationToken);
                }
                else if (path == "/v1/activate" && method == "GET")
                {
                    result = HandleActivate();
                }
                else
                {
                    // A known path with the wrong method also lands here, e.g. GET /v1/print
                    // returns 404.
                    statusCode = 404;
                    result = ApiResponse.Error("接口不存在", 404);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "处理请求时发生异常: {Path}", path);
                statusCode = 500;
                // The exception's own message is sent back to the client as the response message.
                result = ApiResponse.Error(ex.Message, 500);
            }

            // 发送响应
            await SendResponseAsync(response, result, statusCode);
        }
        catch (Exception ex)
        {
            // Reached when SetCorsHeaders or SendResponseAsync throws; the second send may fail
            // too if output already began, hence the empty catch.
            _logger.LogError(ex, "处理 HTTP 请求时发生未处理的异常");
            try
            {
                response.StatusCode = 500;
                var errorResult = ApiResponse.Error("服务器内部错误", 500);
                await SendResponseAsync(response, errorResult, 500);
            }
            catch
            {
                // 忽略响应发送失败
            }
        }
        finally
        {
            try
            {
                // Runs even after SendResponseAsync closed the output stream; a failing Close is
                // ignored because the request is finished either way.
                response.Close();
            }
            catch
            {
                // 忽略关闭失败
            }
        }
    }

    /// <summary>
    /// 处理 GET /v1/activate：唤起前端窗口
    /// </summary>
    private object HandleActivate()
    {
        try
        {
            // GetService returns null when no notifier is registered; nothing is then activated,
            // yet the reply still reports success, and only an exception from RequestActivate
            // yields the error reply.
            var notifier = _serviceProvider.GetService<UI.IActivateNotifier>();
            notifier?.RequestActivate();
            return ApiResponse.Ok("已唤起", new { ok = true });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "处理唤起请求失败");
            return ApiResponse.Error("唤起失败", 500);
        }
    }

    /// <summary>
    /// 处理 GET /ping（带版本信息）
    /// </summary>
    private async Task<object> HandlePingAsync()
    {
        var controller = _serviceProvider.GetRequiredService<PrintScanController>();
        var result = controller.Ping();
        // Controller 返回的是 ApiResponse(Ok)，Data 为 null 时补上版本信息
        if (result is ApiResponse apiResponse && apiResponse.Data == null)
        {
            // Filled only when the controller left Data null; a controller that supplies its own
            // Data is returned unchanged.
            apiResponse.Data = new
            {
                status = "running",
                version = AppVersion.Current,
                timestamp = DateTime.UtcNow
            };
        }
        // Ping is synchronous; Task.FromResult only fits it to the async handler signature.
        return await Task.FromResult(result);
    }

    /// <summary>
    /// 处理 GET /v1/devices
    /// </summary>
    private async Task<object> HandleDevicesAsync()
    {
        var controller = _serviceProvider.GetRequiredService<PrintScanController>();
        // GetDevices is synchronous and is wrapped the same way as in HandlePingAsync.
        return await Task.FromResult(controller.GetDevices());
    }

    /// <summary>
    /// 处理 POST /v1/print
    /// </summary>
    private async Task<object> HandlePrintAsync(HttpListenerRequest request, CancellationToken cancellationToken)
    {
        // The body is read outside the try, so a read failure takes ProcessRequestAsync's 500 path
        // rather than the 400 reply below.
        var body = await ReadRequestBodyAsync(request);
        try
        {
            // NullValueHandling.Ignore means a JSON null leaves the PrintJob property at its
            // default instead of overwriting it.
            var printJob = JsonConvert.DeserializeObject<PrintJob>(body, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
            // An empty body or the literal JSON null deserializes to null and gets a 400 reply.
            if (printJob == null)
                return ApiResponse.Error("请求参数无效", 400);

            var controller = _serviceProvider.GetRequiredService<PrintScanController>();
            // Exceptions from the controller are not caught here and become a 500 in
            // ProcessRequestAsync.
            return await controller.Print(printJob);
        }
        catch (JsonException ex)
        {
            // JsonException covers malformed JSON and type mismatches, such as text where a number
            // is expected.
            _logger.LogWarning(ex, "JSON 反序列化失败：打印请求参数无效");
            return ApiResponse.Error("请求参数无效", 400);
        }
    }

    /// <summary>
    /// 处理 POST /v1/scan
    /// </summary>
    private async Task<object> HandleScanAsync(HttpListenerRequest request, CancellationToken cancellationToken)
    {
        var body = await ReadRequestBodyAsync(request);
        try
        {
            var scanJob = JsonConvert.DeserializeObject<ScanJob>(body, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
            if (scanJob == null)
                return ApiResponse.Error("请求参数无效", 400);
        
        // 兜底：若 ScanJob 未成功绑定 UploadUrl/AuthToken，从原始 body 解析（兼容前端 camelCase）
        if (string.IsNullOrWhiteSpace(scanJob.UploadUrl) && !string.IsNullOrWhiteSpace(body))
        {
            try
            {
                // Runs only when binding left UploadUrl blank; the body is parsed again and read
                // by the exact keys uploadUrl and authToken, and each value is copied only if
                // non-blank, so an already bound AuthToken survives a body without one.
                var jo = Newtonsoft.Json.Linq.JObject.Parse(body);
                var uploadUrl = jo["uploadUrl"]?.ToString();
                var authToken = jo["authToken"]?.ToString();
                if (!string.IsNullOrWhiteSpace(uploadUrl))
                    scanJob.UploadUrl = uploadUrl;
                if (!string.IsNullOrWhiteSpace(authToken))
                    scanJob.AuthToken = authToken;
                if (!string.IsNullOrWhiteSpace(scanJob.UploadUrl))
                    _logger.LogInformation("已从请求体兜底填充 UploadUrl 与 AuthToken");
            }
            catch (Exception ex)
            {
                // A failure here is only logged at debug level and the request goes on with
                // whatever values were bound.
                _logger.LogDebug(ex, "从请求体兜底解析 uploadUrl 失败");
            }
        }

            var uploadUrlToLog = scanJob.UploadUrl ?? "";
            // A URL over 60 characters is cut, e.g. a 75-character URL logs its first 60 plus
            // "...", and an empty one logs a placeholder; for the token only the length is logged.
            var urlPreview = string.IsNullOrEmpty(uploadUrlToLog) ? "(空)" : (uploadUrlToLog.Length <= 60 ? uploadUrlToLog : uploadUrlToLog.Substring(0, 60) + "...");
            _logger.LogInformation("扫描请求: JobId={JobId}, UploadUrl={UploadUrl}, AuthToken 长度={TokenLen}", scanJob.JobId, urlPreview, scanJob.AuthToken?.Length ?? 0);
            var controller = _serviceProvider.GetRequiredService<PrintScanController>();
            // Exceptions from Scan propagate to ProcessRequestAsync and become a 500.
            return await controller.Scan(scanJob);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "JSON 反序列化失败：扫描请求参数无效");
            return ApiResponse.Error("请求参数无效", 400);
        }
    }

    /// <summary>
    /// 读取请求体
    /// </summary>
    private async Task<string> ReadRequestBodyAsync(HttpListenerRequest request)
    {
        // Without a body the handlers get an empty string, which deserializes to null and gives a
        // 400.
        if (!request.HasEntityBody)
            return string.Empty;

        // Uses the request's declared encoding and falls back to UTF-8 when none is given.
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    /// <summary>
    /// 发送响应
    /// </summary>
    private async Task SendResponseAsync(HttpListenerResponse response, object? result, int statusCode)
    {
        // Status and content type must be set before the first byte is written, because the
        // headers go out with the body.
        response.StatusCode = statusCode;
        response.ContentType = "application/json; charset=utf-8";

        // The camel-case resolver makes ApiResponse appear as code, message and data; a null
        // result gets a substitute object with the given status code.
        var json = JsonConvert.SerializeObject(result ?? new { code = statusCode, message = "未知错误" }, new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Newtonsoft.Json.Formatting.None
        });
        var buffer = Encoding.UTF8.GetBytes(json);

        // The length is the UTF-8 byte count, not the character count: 接口不存在 has 5 characters but
        // 15 bytes.
        response.ContentLength64 = buffer.Length;
        await response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
        response.OutputStream.Flush();
        // Closing the output stream completes the body; ProcessRequestAsync still closes the
        // response afterwards.
        response.OutputStream.Close();
    }

    /// <summary>
    /// 设置CORS响应头
    /// </summary>
    private void SetCorsHeaders(HttpListenerRequest request, HttpListenerResponse response)
    {
        // The allowed list is read from configuration on every request, not cached.
        var allowedOriginsArray = _configuration.GetSection("AllowedOrigins").Get<string[]>();
        var developmentOrigins = new[] { "*.portal.example" };
        var allowedOrigins = allowedOriginsArray?.Length > 0
            ? allowedOriginsArray.Union(developmentOrigins).ToArray()
            : new[] { "http://localhost:3000" }.Union(developmentOrigins).ToArray();

        // A matching Origin is echoed back exactly; a non-matching one gets no Allow-Origin header
        // at all, so the browser will not expose the response to the page.
        var origin = request.Headers["Origin"];
        if (!string.IsNullOrEmpty(origin) && OriginMatchesAny(origin, allowedOrigins))
        {
            response.Headers.Add("Access-Control-Allow-Origin", origin);
        }
        else if (string.IsNullOrEmpty(origin) && allowedOrigins.Length > 0)
        {
            var firstExplicitOrigin = allowedOrigins.FirstOrDefault(o => o != null && !o.StartsWith("*."));
            if (!string.IsNullOrEmpty(firstExplicitOrigin))
                response.Headers.Add("Access-Control-Allow-Origin", firstExplicitOrigin);
        }

        // These headers are added whether or not the origin matched.
        response.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
        response.Headers.Add("Access-Control-Allow-Headers", "Content-Type, Authorization");
        response.Headers.Add("Access-Control-Max-Age", "3600");
        response.Headers.Add("Access-Control-Allow-Private-Network", "true");
    }

    /// <summary>
    /// Origin 是否匹配允许列表（支持 *.域名 判断子域）
    /// </summary>
    private static bool OriginMatchesAny(string origin, string[]? allowedOrigins)
    {
        if (string.IsNullOrEmpty(origin) || allowedOrigins == null) return false;
        try
        {
            // A malformed origin makes the Uri constructor throw, and the empty catch turns that
            // into false; Host excludes scheme and port.
            var uri = new Uri(origin);
            var host = uri.Host;
            foreach (var allowed in allowedOrigins)
            {
                if (string.IsNullOrEmpty(allowed)) continue;
                if (allowed.StartsWith("*."))
                {
                    var suffix = allowed.Substring(1);
                    var baseHost = suffix.TrimStart('.');
                    if (host.Equals(baseHost, StringComparison.OrdinalIgnoreCase) ||
                        host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                else if (string.Equals(origin, allowed, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// 处理CORS预检请求（OPTIONS）
    /// </summary>
    private void HandleCorsPreflight(HttpListenerRequest request, HttpListenerResponse response)
    {
        // 设置CORS头
        SetCorsHeaders(request, response);
        
        // 私有网络访问预检：Chrome会发送 Access-Control-Request-Private-Network: true，必须返回 Allow-Private-Network: true
        if (string.Equals(request.Headers["Access-Control-Request-Private-Network"], "true", StringComparison.OrdinalIgnoreCase))
            response.Headers.Set("Access-Control-Allow-Private-Network", "true");
        
        // 设置状态码
        response.StatusCode = 200;
        // The preflight reply has no body; ProcessRequestAsync closes the response right after
        // this returns.
        response.ContentLength64 = 0;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Blocks until StopAsync finishes, so the accept loop has ended before the listener is
        // closed.
        StopAsync().GetAwaiter().GetResult();

        _listener?.Close();
        // Only the linked source is disposed; the caller's own token is untouched.
        _cancellationTokenSource?.Dispose();

        _disposed = true;
    }
}
