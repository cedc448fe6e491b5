namespace PrintScan.Client.Services;

/// <summary>
/// HTTP服务接口（下载打印文件、上传扫描文件）
/// </summary>
public interface IHttpService
{
    /// <summary>
    /// 下载 PDF 到临时目录，返回本地路径
    /// </summary>
    Task<string> DownloadPdfAsync(string url, CancellationToken cancellationToken = default);

    /// <summary>
    /// 上传文件，返回服务器的文件ID与文件URL
    /// </summary>
    Task<(long fileId, string fileUrl)> UploadFileAsync(string filePath, string uploadUrl, string authToken, CancellationToken cancellationToken = default);
}
