// NAPS2.Sdk 的替身：扫描上下文、扫描控制器与扫描选项。只实现 Naps2ScanDevice 调用的成员；
// 设备本身由 FolderScanner（扫描仪替身）提供。
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using NAPS2.Images;
using NAPS2.Images.Gdi;

namespace NAPS2.Scan
{
    /// <summary>
    /// 扫描上下文
    /// </summary>
    public class ScanningContext : IDisposable
    {
        public ScanningContext(GdiImageContext imageContext)
        {
        }

        /// <summary>
        /// 临时文件夹
        /// </summary>
        public string TempFolderPath { get; set; } = string.Empty;

        /// <summary>
        /// 这里没有 Win32 工作进程（TWAIN 在 Windows 上才有），只记下调用
        /// </summary>
        public void SetUpWin32Worker()
        {
            Trace.WriteLine("NAPS2 替身：SetUpWin32Worker 已调用（无工作进程）");
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// 扫描驱动
    /// </summary>
    public enum Driver
    {
        Wia,
        Twain,
        Escl
    }

    /// <summary>
    /// 扫描设备
    /// </summary>
    public class ScanDevice
    {
        public ScanDevice(Driver driver, string name)
        {
            Driver = driver;
            Name = name;
        }

        public Driver Driver { get; }

        public string Name { get; }
    }

    /// <summary>
    /// 位深度（色彩模式）
    /// </summary>
    public enum BitDepth
    {
        Color,
        Grayscale,
        BlackAndWhite
    }

    /// <summary>
    /// 纸张来源
    /// </summary>
    public enum PaperSource
    {
        Auto,
        Flatbed,
        Feeder,
        Duplex
    }

    /// <summary>
    /// 纸张大小（毫米）
    /// </summary>
    public class PageSize
    {
        public static readonly PageSize A3 = new(297, 420);
        public static readonly PageSize A4 = new(210, 297);
        public static readonly PageSize Letter = new(215.9, 279.4);
        public static readonly PageSize Legal = new(215.9, 355.6);

        public PageSize(double widthMm, double heightMm)
        {
            WidthMm = widthMm;
            HeightMm = heightMm;
        }

        public double WidthMm { get; }

        public double HeightMm { get; }
    }

    /// <summary>
    /// 扫描选项
    /// </summary>
    public class ScanOptions
    {
        public ScanDevice? Device { get; set; }
        public PaperSource PaperSource { get; set; }
        public int Dpi { get; set; }
        public BitDepth BitDepth { get; set; }
        public PageSize? PageSize { get; set; }
        public int Brightness { get; set; }
        public int Contrast { get; set; }
        public int Quality { get; set; }
        public bool AutoDeskew { get; set; }
        public bool UseNativeUI { get; set; }
    }

    /// <summary>
    /// 设备能力
    /// </summary>
    public class ScanCaps
    {
        public PaperSourceCaps? PaperSourceCaps { get; set; }
    }

    /// <summary>
    /// 纸张来源能力
    /// </summary>
    public class PaperSourceCaps
    {
        public bool SupportsFlatbed { get; set; }
        public bool SupportsFeeder { get; set; }
        public bool SupportsDuplex { get; set; }
        public bool CanCheckIfFeederHasPaper { get; set; }
    }

    /// <summary>
    /// 扫描控制器：枚举设备、查询能力、执行扫描
    /// </summary>
    public class ScanController
    {
        public ScanController(ScanningContext scanningContext)
        {
        }

        /// <summary>
        /// 所有驱动的设备
        /// </summary>
        public Task<List<ScanDevice>> GetDeviceList() => Task.Run(() => FolderScanner.ListDevices(null));

        /// <summary>
        /// 指定驱动的设备
        /// </summary>
        public Task<List<ScanDevice>> GetDeviceList(Driver driver) => Task.Run(() => FolderScanner.ListDevices(driver));

        /// <summary>
        /// 每台设备都支持平板和输稿器，不支持双面
        /// </summary>
        public Task<ScanCaps> GetCaps(ScanOptions options) => Task.FromResult(new ScanCaps
        {
            PaperSourceCaps = new PaperSourceCaps { SupportsFlatbed = true, SupportsFeeder = true }
        });

        /// <summary>
        /// 扫描：输稿器每张纸一页（没有纸则没有页），其他来源扫第一张纸（没有纸则是一张白页）
        /// </summary>
        public async IAsyncEnumerable<ProcessedImage> Scan(ScanOptions options, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var device = options.Device ?? throw new ArgumentException("未选择扫描设备");
            var sheets = FolderScanner.SheetFiles(device);
            var pages = options.PaperSource == PaperSource.Feeder ? sheets : new List<string?> { sheets.FirstOrDefault() };
            foreach (var sheet in pages)
            {
                cancellationToken.ThrowIfCancellationRequested();
                yield return new ProcessedImage(await Task.Run(() => FolderScanner.ScanPage(sheet, options), cancellationToken));
            }
        }
    }
}
