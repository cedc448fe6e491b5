using System.Security.Cryptography;
using System.Text.Json;
using PrintScan.Client.Models;

namespace PrintScan.Client.Services;

/// <summary>
/// 扫描服务接口
/// </summary>
public interface IScanService
{
    /// <summary>
    /// 执行扫描任务
    /// </summary>
    Task<ScanResult> ScanAsync(ScanJob job, CancellationToken cancellationToken = default);
}

/// <summary>
/// 扫描结果
/// </summary>
public class ScanResult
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
    /// 本地文件路径
    /// </summary>
    public string? LocalFilePath { get; set; }
    
    /// <summary>
    /// 服务器返回的文件ID
    /// </summary>
    public long? FileId { get; set; }
    
    /// <summary>
    /// 服务器返回的文件URL
    /// </summary>
    public string? FileUrl { get; set; }
    
    /// <summary>
    /// 完成时间
    /// </summary>
    public DateTime CompletedAt { get; set; } = DateTime.UtcNow;
}
