/*
 * Runs a scan job from start to finish. The scan device writes the scanned document to a local
 * file, which is then uploaded to the job's UploadUrl with the job's auth token through the HTTP
 * service. Outcomes come back as a ScanResult, with separate messages for a missing upload
 * address, a failed upload and any other failure. The temporary file is removed after a successful
 * or failed upload and on unexpected errors, but it is kept when no upload address was given.
 */
using System.Security.Cryptography;
using System.Text.Json;
using PrintScan.Client.Devices;
using PrintScan.Client.Models;

namespace PrintScan.Client.Services;

/// <summary>
/// 扫描服务实现
/// </summary>
public class ScanService : IScanService
{
    private readonly ILogger<ScanService> _logger;
    private readonly IScanDevice _scanDevice;
    private readonly IHttpService _httpService;
    private readonly IImageProcessingService _imageProcessingService;

    public ScanService(
        ILogger<ScanService> logger,
        IScanDevice scanDevice,
        IHttpService httpService,
        IImageProcessingService imageProcessingService)
    {
        _logger = logger;
        _scanDevice = scanDevice;
        _httpService = httpService;
        _imageProcessingService = imageProcessingService;
    }

    public async Task<ScanResult> ScanAsync(ScanJob job, CancellationToken cancellationToken = default)
    {
        // Declared outside the try so the outer handler can delete whatever the device already
        // wrote. It stays null if the scan itself throws, and cleanup then skips it.
        string? scannedFilePath = null;
        
        try
        {
            _logger.LogInformation("========== 开始扫描任务 ==========");
            _logger.LogInformation("任务ID: {JobId}", job.JobId);
            _logger.LogInformation("扫描配置 - 分辨率: {Resolution} DPI, 颜色: {Color}, 纸张: {Page}, 格式: {Format}", 
                job.Resolution, 
                job.ColorMode, 
                job.PageSize, 
                job.FileFormat);
            
            // 1. 执行扫描，保存到临时文件
            scannedFilePath = await _scanDevice.ScanToFileAsync(job, cancellationToken);
            _logger.LogInformation("✓ 扫描完成: {FilePath}", scannedFilePath);
            
            // 2. 上传到服务器（不做任何处理，直接上传扫描结果）
            if (string.IsNullOrWhiteSpace(job.UploadUrl))
            {
                // An address made only of whitespace counts as missing. In this branch the scanned
                // file is not deleted, and its path is logged so it can be found on disk.
                _logger.LogWarning("未收到上传地址（UploadUrl 为空），请检查前端是否传入 uploadUrl 且客户端已重新编译");
                _logger.LogInformation("本地文件已保存: {FilePath}", scannedFilePath);
                return new ScanResult
                {
                    Success = false,
                    ErrorMessage = "未配置上传地址：请求中 uploadUrl 为空。请确认前端已传入上传地址并重新启动云印智能打印扫描客户端。",
                    CompletedAt = DateTime.UtcNow
                };
            }

            _logger.LogInformation("正在上传文件到服务器...");
            _logger.LogInformation("上传地址: {Url}", job.UploadUrl);
            // For a token longer than 8 characters, only the first 8 are logged, followed by an
            // ellipsis. A token of 8 or fewer characters, or a null token, is logged as it is.
            _logger.LogInformation("认证令牌: {Token} (前8位)", job.AuthToken?.Length > 8 ? job.AuthToken.Substring(0, 8) + "..." : job.AuthToken);
            
            try
            {
                // The null fallbacks only satisfy the parameter types. UploadUrl was already
                // checked as non-blank, while a null AuthToken is sent as an empty string.
                var (fileId, fileUrl) = await _httpService.UploadFileAsync(
                    scannedFilePath, 
                    job.UploadUrl ?? "", 
                    job.AuthToken ?? "", // 传递认证令牌
                    cancellationToken);
                
                _logger.LogInformation("✓ 文件上传成功: FileId={FileId}, FileUrl={Url}", fileId, fileUrl);
                
                // 清理临时文件
                CleanupTempFiles(scannedFilePath);
                
                _logger.LogInformation("========== 扫描任务完成 ==========");
                // LocalFilePath still reports where the scan was written, even though that file
                // was deleted just above.
                return new ScanResult
                {
                    Success = true,
                    LocalFilePath = scannedFilePath,
                    FileId = fileId,
                    FileUrl = fileUrl,
                    CompletedAt = DateTime.UtcNow
                };
            }
            catch (Exception uploadEx)
            {
                // 上传失败时也要清理临时文件
                CleanupTempFiles(scannedFilePath);
                
                // 提供详细的错误信息
                var errorMsg = $"【上传失败】文件上传到服务器失败！\n" +
                              $"上传地址: {job.UploadUrl}\n" +
                              $"错误原因: {uploadEx.Message}\n" +
                              $"建议: 请检查服务器地址是否正确、网络连接是否正常、认证令牌是否有效";
                _logger.LogError(uploadEx, "✗ 文件上传失败");
                return new ScanResult
                {
                    Success = false,
                    ErrorMessage = errorMsg,
                    CompletedAt = DateTime.UtcNow
                };
            }
        }
        catch (Exception ex)
        {
            // 发生任何异常时都要清理临时文件
            CleanupTempFiles(scannedFilePath);
            
            // Covers scan-device failures and any exception outside the upload block, for example
            // a cancellation exception thrown by the device. The type name is included so a
            // cancellation can be told apart from a device error.
            var errorMsg = $"【扫描失败】扫描任务执行失败！\n" +
                          $"任务ID: {job.JobId}\n" +
                          $"错误类型: {ex.GetType().Name}\n" +
                          $"错误详情: {ex.Message}";
            _logger.LogError(ex, "✗ 扫描任务执行失败");
            return new ScanResult
            {
                Success = false,
                ErrorMessage = errorMsg,
                CompletedAt = DateTime.UtcNow
            };
        }
    }
    
    /// <summary>
    /// 清理临时文件
    /// </summary>
    /// <param name="filePaths">要清理的文件路径列表</param>
    private void CleanupTempFiles(params string[] filePaths)
    {
        foreach (var filePath in filePaths)
        {
            // Null or empty entries and paths that no longer exist are skipped, so calling this
            // twice, or before any file exists, does nothing. A delete error is logged, and the
            // remaining paths are still handled.
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                    _logger.LogInformation("已清理临时文件: {FilePath}", filePath);
                }
                catch (Exception deleteEx)
                {
                    _logger.LogWarning(deleteEx, "清理临时文件失败: {FilePath}", filePath);
                }
            }
        }
    }
}
