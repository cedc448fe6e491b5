namespace PrintScan.Client.Models;

/// <summary>
/// 打印任务（由前端 POST /v1/print 传入，camelCase JSON）
/// </summary>
public class PrintJob
{
    /// <summary>
    /// 任务ID
    /// </summary>
    public string JobId { get; set; } = string.Empty;

    /// <summary>
    /// PDF 下载地址
    /// </summary>
    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>
    /// 打印机名称（为空时使用默认打印机）
    /// </summary>
    public string? PrinterName { get; set; }

    /// <summary>
    /// 打印份数
    /// </summary>
    public int Copies { get; set; } = 1;

    /// <summary>
    /// 纸张大小（如 A4）
    /// </summary>
    public string PaperSize { get; set; } = "A4";
}
