using PrintScan.Client.Models;
using PrintScan.Client.Protocol.Models;
using PrintScan.Client.Services;

namespace PrintScan.Client.Devices;

/// <summary>
/// 打印设备接口
/// </summary>
public interface IPrintDevice
{
    /// <summary>
    /// 获取系统打印机列表
    /// </summary>
    List<PrinterInfo> GetPrinters();

    /// <summary>
    /// 打印本地 PDF 文件
    /// </summary>
    Task<PrintResult> PrintFileAsync(string filePath, PrintJob job, CancellationToken cancellationToken = default);
}
