namespace PrintScan.Client.Models;

/// <summary>
/// 扫描任务（由前端 POST /v1/scan 传入，camelCase JSON）
/// 默认值与 Naps2ScanDevice、ImageProcessingService 的兜底值一致
/// </summary>
public class ScanJob
{
    /// <summary>
    /// 任务ID
    /// </summary>
    public string JobId { get; set; } = string.Empty;

    /// <summary>
    /// 扫描仪名称（为空或未匹配时使用第一台设备）
    /// </summary>
    public string? DeviceName { get; set; }

    /// <summary>
    /// 分辨率（DPI）
    /// </summary>
    public int Resolution { get; set; } = 200;

    /// <summary>
    /// 色彩模式：blackwhite / grayscale / rgb
    /// </summary>
    public string ColorMode { get; set; } = "grayscale";

    /// <summary>
    /// 纸张大小：A3 / A4 / Letter / Legal
    /// </summary>
    public string PageSize { get; set; } = "A4";

    /// <summary>
    /// 文件格式：pdf / jpg / png
    /// </summary>
    public string FileFormat { get; set; } = "png";

    /// <summary>
    /// 是否启用图像处理（缩放和压缩）
    /// </summary>
    public bool EnableImageProcessing { get; set; }

    /// <summary>
    /// 图像质量（JPEG 质量 1-100）
    /// </summary>
    public int ImageQuality { get; set; } = 75;

    /// <summary>
    /// 图像最大宽度（像素）
    /// </summary>
    public int MaxImageWidth { get; set; } = 2480;

    /// <summary>
    /// 图像最大高度（像素）
    /// </summary>
    public int MaxImageHeight { get; set; } = 3508;

    /// <summary>
    /// 单个文件最大字节数
    /// </summary>
    public long MaxFileSizeBytes { get; set; } = 1048576;

    /// <summary>
    /// 上传地址
    /// </summary>
    public string? UploadUrl { get; set; }

    /// <summary>
    /// 上传认证令牌
    /// </summary>
    public string? AuthToken { get; set; }
}
