using PrintScan.Client.Models;

namespace PrintScan.Client.Services;

/// <summary>
/// 打印服务接口
/// </summary>
public interface IPrintService
{
    /// <summary>
    /// 执行打印任务
    /// </summary>
    Task<PrintResult> PrintAsync(PrintJob job, CancellationToken cancellationToken = default);
}

/// <summary>
/// 打印结果
/// </summary>
public class PrintResult
{
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// 错误消息
    /// </summary>
    public string? ErrorMessage { get; set; }
    
    /// <summary>
    /// 打印页数
    /// </summary>
    public int PageCount { get; set; }
    
    /// <summary>
    /// 完成时间
    /// </summary>
    public DateTime CompletedAt { get; set; } = DateTime.UtcNow;
}
