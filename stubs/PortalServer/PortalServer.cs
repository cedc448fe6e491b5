// 学校服务器的替身（真实服务器这里没有）。在 127.0.0.1 上用 HttpListener 服务一个文件夹：
//   GET  /files/<路径>       文件夹中的文件（打印用 PDF、更新清单、安装包、已上传的文件）
//   POST /api/files/upload   multipart 字段 file，需要非空 Bearer 令牌，保存到 uploads/，fileId 从 1 递增
//   POST /api/client/logs    把令牌与 JSON 正文作为一行追加到 client-logs.jsonl
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PortalServer;

public sealed class PortalServer : IDisposable
{
    public const string LogFileName = "client-logs.jsonl";

    private readonly HttpListener _listener = new();
    private readonly string _root;
    private readonly object _logLock = new();
    private int _lastFileId;

    public PortalServer(int port, string root)
    {
        _root = Path.GetFullPath(root);
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    public string BaseUrl { get; }

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path.StartsWith("/files/"))
                await ServeFileAsync(Uri.UnescapeDataString(path.Substring("/files/".Length)), response);
            else if (request.HttpMethod == "POST" && path == "/api/files/upload")
                await UploadAsync(request, response);
            else if (request.HttpMethod == "POST" && path == "/api/client/logs")
                await AppendLogAsync(request, response);
            else
                await WriteJsonAsync(response, 404, new { code = 404, message = "接口不存在" });
        }
        catch (Exception ex)
        {
            await WriteJsonAsync(response, 500, new { code = 500, message = ex.Message });
        }
        finally
        {
            response.Close();
        }
    }

    private async Task ServeFileAsync(string relativePath, HttpListenerResponse response)
    {
        var file = Path.Combine(_root, relativePath);
        if (!File.Exists(file))
        {
            await WriteJsonAsync(response, 404, new { code = 404, message = "文件不存在" });
            return;
        }

        response.ContentType = Path.GetExtension(file).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".json" => "application/json; charset=utf-8",
            _ => "application/octet-stream"
        };
        using var stream = File.OpenRead(file);
        response.ContentLength64 = stream.Length;
        await stream.CopyToAsync(response.OutputStream);
    }

    private async Task UploadAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var authorization = request.Headers["Authorization"] ?? "";
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || authorization.Substring(7).Trim().Length == 0)
        {
            await WriteJsonAsync(response, 401, new { code = 401, message = "未授权" });
            return;
        }

        var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value;
        var reader = new MultipartReader(boundary, request.InputStream);
        for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
        {
            if (!ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition)
                || HeaderUtilities.RemoveQuotes(disposition.Name).Value != "file")
                continue;

            var fileName = Path.GetFileName(HeaderUtilities.RemoveQuotes(disposition.FileName).Value);
            var fileId = Interlocked.Increment(ref _lastFileId);
            var savedName = $"{fileId}_{fileName}";
            var uploads = Path.Combine(_root, "uploads");
            Directory.CreateDirectory(uploads);
            var savedPath = Path.Combine(uploads, savedName);
            using (var file = File.Create(savedPath))
            {
                await section.Body.CopyToAsync(file);
            }

            await WriteJsonAsync(response, 200, new
            {
                code = 200,
                message = "上传成功",
                data = new
                {
                    fileId,
                    fileName,
                    fileUrl = $"{BaseUrl}/files/uploads/{Uri.EscapeDataString(savedName)}",
                    size = new FileInfo(savedPath).Length
                }
            });
            return;
        }

        await WriteJsonAsync(response, 400, new { code = 400, message = "缺少文件字段 file" });
    }

    private async Task AppendLogAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
        {
            body = await reader.ReadToEndAsync();
        }

        var line = JsonConvert.SerializeObject(new { authorization = request.Headers["Authorization"], body = JToken.Parse(body) });
        lock (_logLock)
        {
            File.AppendAllText(Path.Combine(_root, LogFileName), line + Environment.NewLine);
        }
        await WriteJsonAsync(response, 200, new { code = 200, message = "OK" });
    }

    private static async Task WriteJsonAsync(HttpListenerResponse response, int statusCode, object value)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        response.StatusCode = statusCode;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }

    public void Dispose()
    {
        _listener.Stop();
        _listener.Close();
    }
}
