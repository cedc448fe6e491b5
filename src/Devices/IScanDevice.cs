using PrintScan.Client.Models;
using PrintScan.Client.Protocol.Models;

namespace PrintScan.Client.Devices;

/// <summary>
/// 扫描设备接口
/// </summary>
public interface IScanDevice : IDisposable
{
    /// <summary>
    /// 获取可用扫描仪列表
    /// </summary>
    List<ScannerInfo> GetScanners();

    /// <summary>
    /// 获取当前使用的扫描驱动
    /// </summary>
    string GetCurrentScanDriver();

    /// <summary>
    /// 执行扫描并保存为文件，返回文件路径
    /// </summary>
    Task<string> ScanToFileAsync(ScanJob job, CancellationToken cancellationToken = default);
}
