/*
 * Carries out a print job in three steps: it downloads the job's PDF through the HTTP service to a
 * local file, hands that file and the job to the print device, and then deletes the file. Failures
 * come back as a PrintResult with Success false and a message for the user, not as an exception.
 * Download errors get their own message, while errors from the device call fall to the outer
 * handler. The local path is kept outside the try so both the normal path and the outer handler
 * can remove the file.
 */
using PrintScan.Client.Devices;
using PrintScan.Client.Models;

namespace PrintScan.Client.Services;

/// <summary>
/// 打印服务实现
/// </summary>
public class PrintService : IPrintService
{
    private readonly ILogger<PrintService> _logger;
    private readonly IPrintDevice _printDevice;
    private readonly IHttpService _httpService;

    public PrintService(
        ILogger<PrintService> logger,
        IPrintDevice printDevice,
        IHttpService httpService)
    {
        _logger = logger;
        _printDevice = printDevice;
        _httpService = httpService;
    }

    public async Task<PrintResult> PrintAsync(PrintJob job, CancellationToken cancellationToken = default)
    {
        // This stays null until the download returns. That lets the outer handler skip cleanup
        // when the failure came before any file existed.
        string? filePath = null;
        try
        {
            _logger.LogInformation("========== 开始打印任务 ==========");
            _logger.LogInformation("任务ID: {JobId}", job.JobId);
            _logger.LogInformation("打印配置 - 打印机: {Printer}, 份数: {Copies}, 纸张: {Paper}", 
                job.PrinterName ?? "默认打印机", 
                job.Copies, 
                job.PaperSize);
            
            // 1. 下载PDF文件
            _logger.LogInformation("正在下载PDF文件: {Url}", job.DownloadUrl);
            // Download errors are caught here so the user sees a message that names the URL, not
            // the generic print-failure text. filePath is still null at this point, so there is
            // nothing to delete.
            try
            {
                filePath = await _httpService.DownloadPdfAsync(job.DownloadUrl, cancellationToken);
                _logger.LogInformation("✓ PDF文件下载成功: {FilePath}", filePath);
            }
            catch (Exception downloadEx)
            {
                var errorMsg = $"【下载失败】无法下载打印文件！\n" +
                              $"下载地址: {job.DownloadUrl}\n" +
                              $"错误原因: {downloadEx.Message}\n" +
                              $"建议: 请检查文件URL是否正确、网络连接是否正常、认证令牌是否有效";
                _logger.LogError(downloadEx, "✗ PDF下载失败: {Url} | 错误: {Error}", 
                    job.DownloadUrl, downloadEx.Message);
                return new PrintResult 
                { 
                    Success = false, 
                    ErrorMessage = errorMsg,
                    CompletedAt = DateTime.UtcNow
                };
            }
            
            // 2. 发送到打印机
            _logger.LogInformation("正在发送到打印机...");
            // The device's PrintResult, with its PageCount and error text, is returned to the
            // caller unchanged.
            var result = await _printDevice.PrintFileAsync(filePath, job, cancellationToken);

            // 3. 清理临时文件
            if (File.Exists(filePath))
            {
                // Deletion is tried whether printing succeeded or failed. A delete error is only
                // logged, so it never turns a successful print into a failure.
                try
                {
                    File.Delete(filePath);
                    _logger.LogInformation("✓ 已清理临时文件: {FilePath}", filePath);
                }
                catch (Exception deleteEx)
                {
                    _logger.LogWarning(deleteEx, "✗ 清理临时文件失败: {FilePath}", filePath);
                }
            }

            if (!result.Success)
            {
                _logger.LogError("✗ 打印失败: {ErrorMessage}", result.ErrorMessage);
            }
            else
            {
                _logger.LogInformation("✓ 打印成功: {JobId}, 页数: {PageCount}", job.JobId, result.PageCount);
            }

            _logger.LogInformation("========== 打印任务完成 ==========");
            return result;
        }
        catch (Exception ex)
        {
            // Reached when the device call or a later step throws, including a cancellation
            // exception. The message carries the exception type name, for example
            // OperationCanceledException, next to its text.
            var errorMsg = $"【打印失败】打印任务执行失败！\n" +
                          $"任务ID: {job.JobId}\n" +
                          $"错误类型: {ex.GetType().Name}\n" +
                          $"错误详情: {ex.Message}";
            _logger.LogError(ex, "✗ 打印任务执行失败: {JobId} | {Error}", job.JobId, ex.Message);
            
            // 清理临时文件
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                try
                {
                    File.Delete(filePath);
                    _logger.LogInformation("✓ 已清理临时文件: {FilePath}", filePath);
                }
                catch (Exception deleteEx)
                {
                    _logger.LogWarning(deleteEx, "✗ 清理临时文件失败: {FilePath}", filePath);
                }
            }
            
            return new PrintResult
            {
                Success = false,
                ErrorMessage = errorMsg,
                CompletedAt = DateTime.UtcNow
            };
        }
    }
}
