/*
 * Moves files between this client and a server over the shared HttpClient. DownloadPdfAsync saves
 * a server response into a temp folder next to the executable and keeps it only if it looks like a
 * real PDF. UploadFileAsync posts a local file as multipart form data with a bearer token and
 * reads a file id and URL back from a JSON envelope. Both methods log each stage and rethrow
 * failures: the download wraps them in a plain Exception whose message names the URL, while the
 * upload passes the caught exception on unchanged.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PrintScan.Client.Protocol.Models;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace PrintScan.Client.Services
{
    /// <summary>
    /// HTTP服务实现
    /// </summary>
    public class HttpService : IHttpService
    {
        private readonly ILogger<HttpService> _logger;
        /// <summary>
        /// Used for both the download GET and the upload POST. No per-request timeout is set here,
        /// so the client's own settings apply.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly IConfiguration _configuration;

        public HttpService(
            ILogger<HttpService> logger,
            HttpClient httpClient,
            IConfiguration configuration)
        {
            _logger = logger;
            _httpClient = httpClient;
            _configuration = configuration;
        }

        /// <summary>
        /// Returns the full path of a validated PDF in the temp folder. Nothing here deletes that
        /// file on success, so the caller owns it. Files rejected by the size or header checks are
        /// deleted before the exception is thrown.
        /// </summary>
        public async Task<string> DownloadPdfAsync(string url, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("开始下载PDF: {Url}", url);

                // 创建临时目录
                var tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "temp");
                // The folder is created on first use and reused by every later download. Nothing
                // in this method clears it, so files from earlier calls stay beside new ones.
                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                    _logger.LogDebug("创建临时目录: {TempPath}", tempDir);
                }

                // 生成临时文件名（添加时间戳和GUID确保唯一性）
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // A second-resolution timestamp plus the first 8 hex digits of a GUID gives names
                // shaped like print_yyyyMMdd_HHmmss_<8 hex>.pdf. Two downloads within the same
                // second therefore still get different files.
                var uniqueId = Guid.NewGuid().ToString("N").Substring(0, 8);
                var fileName = $"print_{timestamp}_{uniqueId}.pdf";
                var destinationPath = Path.Combine(tempDir, fileName);
                _logger.LogDebug("临时文件路径: {FilePath}", destinationPath);

                _logger.LogInformation("正在从服务器下载: {Url}", url);

                // With no completion option given, GetAsync waits until the body is fully read, so
                // the token applies to that whole transfer.
                using var response = await _httpClient.GetAsync(url, cancellationToken);

                // Any non-2xx status becomes an HttpRequestException carrying the numeric code and
                // reason phrase, e.g. "HTTP 502: Bad Gateway". No file has been created at this
                // point, and the catch below reports it as a network error.
                if (!response.IsSuccessStatusCode)
                {
                    var errorMessage = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}";
                    throw new HttpRequestException($"服务器返回错误状态码: {errorMessage}");
                }

                // Both streams are closed before the file is measured and reopened, so FileInfo
                // sees the full written length.
                using (var contentStream = await response.Content.ReadAsStreamAsync())
                using (var fileStream = File.Create(destinationPath))
                {
                    await contentStream.CopyToAsync(fileStream);
                }

                var fileInfo = new FileInfo(destinationPath);
                _logger.LogInformation("PDF下载完成: {FilePath} (大小: {Size} KB)", destinationPath, (fileInfo.Length / 1024.0).ToString("F2"));

                // 校验：小于 2KB 视为失败（转 PDF 错误时常返回极小或错误页）
                const int minPdfSizeBytes = 2 * 1024;
                // A body under 2048 bytes is rejected; a 1,500-byte response fails here even if it
                // starts with %PDF-. Errors from the delete are ignored, so the caller sees the
                // InvalidDataException.
                if (fileInfo.Length < minPdfSizeBytes)
                {
                    try { File.Delete(destinationPath); } catch { }
                    throw new InvalidDataException($"下载的文件过小（{fileInfo.Length} 字节），可能转 PDF 失败或返回了错误页。请检查转 PDF 服务是否正常，或稍后重试。");
                }

                // 校验：必须以 %PDF 开头，否则返回的可能是文本/HTML 错误信息
                var header = new byte[5];
                using (var fs = File.OpenRead(destinationPath))
                {
                    // Compares the first five bytes with the ASCII signature %PDF-, so HTML or
                    // JSON error bodies fail here. A short read also counts as a failure.
                    if (fs.Read(header, 0, 5) < 5 ||
                        header[0] != (byte)'%' || header[1] != (byte)'P' || header[2] != (byte)'D' || header[3] != (byte)'F' || header[4] != (byte)'-')
                    {
                        try { File.Delete(destinationPath); } catch { }
                        throw new InvalidDataException("下载的文件不是有效的 PDF 格式（缺少 PDF 文件头），可能转 PDF 失败。请检查转 PDF 服务是否正常。");
                    }
                }

                _logger.LogInformation("PDF校验通过: {FilePath} (大小: {Size} KB)", destinationPath, (fileInfo.Length / 1024.0).ToString("F2"));
                return destinationPath;
            }
            catch (HttpRequestException ex)
            {
                _logger.LogError(ex, "HTTP请求失败: {Url} | 错误: {Error}", url, ex.Message);
                // Covers both transport errors and the status-code exception thrown above; the
                // caught exception is kept as the inner exception.
                throw new Exception($"文件下载失败（网络错误）: {url}\n原因: {ex.Message}", ex);
            }
            catch (TaskCanceledException)
            {
                // TaskCanceledException comes from the token and also from an HttpClient timeout,
                // so both are reported as a cancellation. This wrapper carries no inner exception.
                _logger.LogWarning("下载被取消: {Url}", url);
                throw new Exception($"文件下载被取消: {url}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "PDF下载失败: {Url} | 错误类型: {Type}", url, ex.GetType().Name);
                // Catches the InvalidDataException from the checks above and any file-system
                // error. Each one is re-wrapped, so every failure leaves this method as a plain
                // Exception whose message includes the URL.
                throw new Exception($"文件下载失败: {url}\n错误: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Posts filePath to uploadUrl and returns the server-assigned id and URL. The HTTP status
        /// is not checked; only the Code field of the JSON body decides success.
        /// </summary>
        public async Task<(long fileId, string fileUrl)> UploadFileAsync(string filePath, string uploadUrl, string authToken, CancellationToken cancellationToken = default)
        {
            try
            {
                _logger.LogInformation("开始上传文件: {FilePath}", filePath);

                // Checked first, so a missing file fails with FileNotFoundException before any
                // network request is made.
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException($"文件不存在: {filePath}");
                }

                // 读取本地文件
                var fileBytes = File.ReadAllBytes(filePath);

                // 创建MultipartFormDataContent
                using (var form = new MultipartFormDataContent())
                {
                    // The whole file is already in memory, so memory use grows with file size. It
                    // is sent with a generic binary content type under the form field name file,
                    // carrying the local file name.
                    using (var fileContent = new ByteArrayContent(fileBytes))
                    {
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        form.Add(fileContent, "file", Path.GetFileName(filePath));

                        // 创建请求消息
                        using (var request = new HttpRequestMessage(HttpMethod.Post, uploadUrl))
                        {
                            // Use Authorization header
                            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authToken);
                            request.Content = form;

                            _logger.LogInformation("上传到服务端，使用认证令牌识别机构");

                            using (var response = await _httpClient.SendAsync(request, cancellationToken))
                            {
                                // 解析JSON
                                var responseJson = await response.Content.ReadAsStringAsync();
                                // Case-insensitive matching lets code, message and data bind
                                // whatever their JSON casing. Malformed JSON throws JsonException,
                                // which the catch below logs and rethrows.
                                var apiResponse = JsonSerializer.Deserialize<ApiResponse>(responseJson, new JsonSerializerOptions
                                {
                                    PropertyNameCaseInsensitive = true
                                });

                                // Success means Code is exactly 200. A literal JSON null body
                                // gives a null apiResponse and takes the failure branch with an
                                // empty message.
                                if (apiResponse?.Code == 200)
                                {
                                    // data是一个对象 {fileId, fileName, fileUrl, size}
                                    long fileId = 0;
                                    string fileUrl = string.Empty;
                                    
                                    // Missing or mistyped fields do not fail the upload. fileId
                                    // stays 0 unless it is an integer that fits in a long, and
                                    // fileUrl stays empty unless it is a JSON string.
                                    if (apiResponse.Data is JsonElement dataElement)
                                    {
                                        // 从 data 对象中提取 fileId 和 fileUrl
                                        if (dataElement.TryGetProperty("fileId", out var fileIdProp) && fileIdProp.TryGetInt64(out var fileIdValue))
                                        {
                                            fileId = fileIdValue;
                                        }
                                        
                                        if (dataElement.TryGetProperty("fileUrl", out var fileUrlProp) && fileUrlProp.ValueKind == JsonValueKind.String)
                                        {
                                            fileUrl = fileUrlProp.GetString() ?? string.Empty;
                                        }
                                    }
                                    
                                    _logger.LogInformation("文件上传成功: {FileId}, {FileUrl}", fileId, fileUrl);
                                    return (fileId, fileUrl);
                                }
                                else
                                {
                                    throw new Exception($"上传失败: {apiResponse?.Message}");
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "文件上传失败: {FilePath}", filePath);
                // A bare throw keeps the exception type and stack trace, unlike DownloadPdfAsync,
                // which wraps.
                throw;
            }
        }
    }
}
