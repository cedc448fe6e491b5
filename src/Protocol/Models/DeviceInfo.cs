namespace PrintScan.Client.Protocol.Models;

/// <summary>
/// 设备信息模型
/// </summary>
public class DeviceInfo
{
    /// <summary>
    /// 打印机列表
    /// </summary>
    public List<PrinterInfo> Printers { get; set; } = new();

    /// <summary>
    /// 扫描仪列表
    /// </summary>
    public List<ScannerInfo> Scanners { get; set; } = new();

    /// <summary>
    /// 环境状态
    /// </summary>
    public EnvironmentStatus Environment { get; set; } = new();
}

/// <summary>
/// 打印机信息
/// </summary>
public class PrinterInfo
{
    /// <summary>
    /// 打印机名称
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 是否为默认打印机
    /// </summary>
    public bool IsDefault { get; set; }

    /// <summary>
    /// 打印机状态
    /// </summary>
    public string Status { get; set; } = "Unknown";
}

/// <summary>
/// 扫描仪信息
/// </summary>
public class ScannerInfo
{
    /// <summary>
    /// 扫描仪名称（设备显示名称）
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// 驱动类型
    /// </summary>
    public string DriverType { get; set; } = string.Empty;

    /// <summary>
    /// 是否支持ADF
    /// </summary>
    public bool SupportsAdf { get; set; }

    /// <summary>
    /// 扫描仪状态
    /// </summary>
    public string Status { get; set; } = "Unknown";
}
