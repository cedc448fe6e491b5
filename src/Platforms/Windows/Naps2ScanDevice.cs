/*
 * Wraps the NAPS2 scanning library as a scan device. One scanning context is built in the
 * constructor and shared by every scan, every device listing, the PDF exporter and the final
 * disposal. A job goes through ScanToFileAsync, which lists devices and builds options: DPI, bit
 * depth, page size, the chosen device and a paper source taken from the device's capabilities. It
 * then collects the scanned pages and saves them as one PDF or as one file per page under a
 * "scans" folder beside the application. If the job asks for it, each saved file is reprocessed in
 * place, and the first saved path is returned. GetScanners separately lists WIA, TWAIN and ESCL
 * devices by blocking on each driver in turn.
 */
using Microsoft.Extensions.Logging;
using NAPS2.Images;
using NAPS2.Images.Gdi;
using NAPS2.Scan;
using PrintScan.Client.Devices;
using PrintScan.Client.Models;
using PrintScan.Client.Protocol.Models;
using PrintScan.Client.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PrintScan.Client.Platforms.Windows;

/// <summary>
/// NAPS2 扫描设备实现
/// 基于 NAPS2 的完整扫描功能，支持多种驱动和自动纸张检测
/// </summary>
public class Naps2ScanDevice : IScanDevice
{
    private readonly ILogger<Naps2ScanDevice> _logger;
    /// <summary>
    /// Created once per device instance and reused by every ScanController and exporter here; it is
    /// released only in Dispose.
    /// </summary>
    private readonly ScanningContext _scanningContext;
    /// <summary>
    /// Used only after a cast to the concrete ImageProcessingService in ProcessAllImagesAsync;
    /// other implementations cause processing to be skipped.
    /// </summary>
    private readonly IImageProcessingService _imageProcessingService;

    public Naps2ScanDevice(ILogger<Naps2ScanDevice> logger, IImageProcessingService imageProcessingService)
    {
        _logger = logger;
        _imageProcessingService = imageProcessingService;
        // The logger must be assigned before this call, because InitializeNaps2 logs through
        // _logger and would hit a null field otherwise.
        _scanningContext = InitializeNaps2();
    }

    /// <summary>
    /// 初始化 NAPS2 扫描上下文
    /// </summary>
    private ScanningContext InitializeNaps2()
    {
        // Any failure in creating the folder or setting up the worker is wrapped and rethrown, so
        // the constructor fails outright instead of keeping a half-built context.
        try
        {
            _logger.LogInformation("初始化 NAPS2 扫描上下文...");

            // 创建扫描上下文
            var context = new ScanningContext(new GdiImageContext())
            {
                // 设置临时文件夹路径
                TempFolderPath = Path.Combine(Path.GetTempPath(), "naps2")
            };

            // 确保临时文件夹存在
            Directory.CreateDirectory(context.TempFolderPath);

            // 设置 Win32 Worker（必须在扫描之前调用）
            // 这会初始化 TWAIN 和 WIA 驱动支持
            context.SetUpWin32Worker();

            _logger.LogInformation("✓ NAPS2 扫描上下文初始化成功");
            _logger.LogInformation("工作目录: {Path}", context.TempFolderPath);
            _logger.LogInformation("已启用 Win32 Worker（支持 TWAIN）");

            return context;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "✗ NAPS2 初始化失败");
            throw new Exception("NAPS2 初始化失败，请确保已正确安装 NAPS2.Sdk 和 NAPS2.Sdk.Worker.Win32", ex);
        }
    }

    /// <summary>
    /// 执行扫描并保存为文件
    /// </summary>
    public async Task<string> ScanToFileAsync(ScanJob job, CancellationToken cancellationToken = default)
    {
        // Declared outside the try so that the finally block can dispose whatever pages arrived,
        // even when scanning or saving fails partway.
        var scanResults = new List<ProcessedImage>();
        try
        {
            _logger.LogInformation("开始 NAPS2 扫描任务: {JobId}", job.JobId);

            // 创建扫描控制器
            var controller = new ScanController(_scanningContext);

            // 获取可用的扫描设备
            var devices = await controller.GetDeviceList();
            // An empty list is treated the same as null. This guarantees that the First() calls in
            // CreateScanOptions always have a device to return.
            if (devices == null || !devices.Any())
            {
                throw new Exception("未找到可用的扫描仪设备");
            }

            // 根据任务配置创建扫描选项
            var scanOptions = await CreateScanOptions(job, devices, controller);

            // 执行扫描
            _logger.LogInformation("调用 NAPS2 扫描器...");

            // Pages stream in one at a time as the scanner delivers them. The cancellation token
            // is passed only here, so device listing, saving and processing are not cancellable.
            await foreach (var result in controller.Scan(scanOptions, cancellationToken))
            {
                scanResults.Add(result);
                _logger.LogInformation("已扫描第 {Count} 页", scanResults.Count);
            }

            // A scan that ends without error but yields no pages still counts as a failure.
            if (scanResults.Count == 0)
            {
                throw new Exception("扫描未返回任何图像");
            }

            _logger.LogInformation("扫描完成，共 {Count} 页", scanResults.Count);

            // 生成文件路径 - 使用基础目录的绝对路径
            var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Output goes under the application's base directory, not under the NAPS2 temp folder
            // used by the context.
            var scansDir = Path.Combine(baseDirectory, "scans");
            Directory.CreateDirectory(scansDir);

            // 生成带时间戳和GUID的文件名，确保唯一性
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            // The "N" format gives 32 hex digits without hyphens. Keeping the first 8 separates
            // two scans of the same job that start within the same second.
            var guid = Guid.NewGuid().ToString("N").Substring(0, 8);
            // ToLower uses the current culture. "PDF" gives pdf, "JPEG" or "jpg" gives jpg, and
            // null or anything else, such as "tiff", falls back to png.
            var extension = job.FileFormat?.ToLower() switch
            {
                "pdf" => "pdf",
                "jpg" => "jpg",
                "jpeg" => "jpg",
                _ => "png"
            };
            // The name follows the pattern scan_{JobId}_{yyyyMMdd_HHmmss}_{8 hex}.{ext}. For
            // images with several pages, SaveImagesAsync inserts a page suffix before the
            // extension.
            var baseFilePath = Path.Combine(scansDir, $"scan_{job.JobId}_{timestamp}_{guid}.{extension}");

            // 使用 NAPS2 的图像导出功能保存文件
            var savedFiles = await SaveImagesAsync(scanResults, baseFilePath, extension);

            // 验证至少有一个文件被保存
            if (savedFiles.Count == 0)
            {
                _logger.LogError("✗ 文件保存失败，未找到任何输出文件");
                throw new Exception("扫描文件保存失败：没有文件被保存");
            }

            // 如果启用了图像处理，处理所有扫描的图像
            if (job.EnableImageProcessing)
            {
                _logger.LogInformation("开始处理所有扫描的图像...");
                // Every saved path is passed on, whatever the format. Files are overwritten in
                // place, and individual failures are only logged.
                await ProcessAllImagesAsync(savedFiles, job);
            }

            // 返回第一个文件路径（向后兼容）
            var outputPath = savedFiles[0];

            // savedFiles[0] is the single PDF, the single image, or page _p0 when several image
            // pages were saved.
            _logger.LogInformation("✓ 扫描完成: {FilePath}", outputPath);
            if (savedFiles.Count > 1)
            {
                _logger.LogInformation("  共扫描 {Count} 页，已处理所有图片", savedFiles.Count);
            }
            // The size is read after any in-place processing, so it reflects the final file on
            // disk.
            var fileInfo = new FileInfo(outputPath);
            _logger.LogInformation("  文件大小: {Size} bytes", fileInfo.Length);

            return outputPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "✗ NAPS2 扫描失败");
            // Every failure is rewrapped with this prefix, including ones already wrapped by
            // SaveImagesAsync or a missing-device error; the original stays as the inner
            // exception.
            throw new Exception($"NAPS2 扫描失败: {ex.Message}", ex);
        }
        finally
        {
            // 页面图像占用内存与临时存储，保存后（或失败时）释放
            foreach (var image in scanResults)
                image.Dispose();
        }
    }

    /// <summary>
    /// 根据任务配置创建 NAPS2 扫描选项
    /// </summary>
    private async Task<ScanOptions> CreateScanOptions(ScanJob job, IList<ScanDevice> availableDevices, ScanController controller)
    {
        // A resolution of zero or less falls back to 200 DPI. Brightness and contrast are always
        // fixed at 0, and native driver UI is turned off so the scan runs unattended.
        var options = new ScanOptions
        {
            // 分辨率设置
            Dpi = job.Resolution > 0 ? job.Resolution : 200,

            // 色彩模式设置
            BitDepth = GetBitDepth(job.ColorMode),

            // 纸张大小设置
            PageSize = GetPageSize(job.PageSize),

            // 亮度和对比度
            Brightness = 0,
            Contrast = 0,

            // 图像质量
            Quality = job.ImageQuality,

            // 启用自动纠偏
            AutoDeskew = true,

            // 不显示 UI（后台扫描）
            UseNativeUI = false
        };

        // === 设备选择 ===
        ScanDevice selectedDevice;
        // Matching is a case-insensitive substring test, and the first device in list order wins.
        // For example, "office" matches a device named "Office Scanner 2".
        if (!string.IsNullOrEmpty(job.DeviceName))
        {
            // 使用指定的设备名称
            selectedDevice = availableDevices.FirstOrDefault(d =>
                d.Name.IndexOf(job.DeviceName, StringComparison.OrdinalIgnoreCase) >= 0);

            if (selectedDevice == null)
            {
                _logger.LogWarning("未找到指定的扫描仪 '{Name}'，使用默认设备", job.DeviceName);
                // First() cannot throw here because ScanToFileAsync already rejects an empty
                // device list.
                selectedDevice = availableDevices.First();
            }
        }
        else
        {
            // 使用第一个可用设备
            selectedDevice = availableDevices.First();
        }

        // The device must be set before ConfigurePaperSource, because the capability query reads
        // it from these options.
        options.Device = selectedDevice;
        _logger.LogInformation("使用扫描仪: {Name}", selectedDevice.Name);

        // === 纸张来源配置（自动检测设备能力）===
        await ConfigurePaperSource(options, selectedDevice, controller);

        // === 记录完整配置 ===
        _logger.LogInformation("NAPS2 扫描配置:");
        _logger.LogInformation("  设备: {Device}", options.Device.Name);
        _logger.LogInformation("  驱动: {Driver}", options.Device.Driver);
        _logger.LogInformation("  分辨率: {DPI} DPI", options.Dpi);
        _logger.LogInformation("  色彩模式: {ColorMode}", job.ColorMode);
        _logger.LogInformation("  纸张大小: {PageSize}", job.PageSize);
        // This logs the paper source after ConfigurePaperSource has set it, so it shows the final
        // choice.
        _logger.LogInformation("  纸张来源: {PaperSource}", GetPaperSourceDescription(options.PaperSource));

        return options;
    }

    /// <summary>
    /// 自动配置纸张来源（检测并选择最佳扫描模式）
    /// </summary>
    private async Task ConfigurePaperSource(ScanOptions options, ScanDevice device, ScanController controller)
    {
        // Any failure during the capability query falls back to Auto, so capability problems never
        // abort the scan.
        try
        {
            // 获取设备能力
            var caps = await controller.GetCaps(options);

            // Null capabilities, or capabilities without paper-source data, both lead to Auto.
            if (caps?.PaperSourceCaps != null)
            {
                var paperCaps = caps.PaperSourceCaps;

                _logger.LogInformation("设备能力检测:");
                _logger.LogInformation("  支持平板扫描: {SupportsFlatbed}", paperCaps.SupportsFlatbed);
                _logger.LogInformation("  支持输稿器(ADF): {SupportsFeeder}", paperCaps.SupportsFeeder);
                _logger.LogInformation("  支持双面扫描: {SupportsDuplex}", paperCaps.SupportsDuplex);
                _logger.LogInformation("  可检测ADF有纸: {CanCheckIfFeederHasPaper}", paperCaps.CanCheckIfFeederHasPaper);

                // 优先级：ADF > 平板 > 自动
                if (paperCaps.SupportsFeeder)
                {
                    // The feeder is chosen whenever it is supported, even if a flatbed is also
                    // available. Duplex support is logged but never selected here.
                    options.PaperSource = PaperSource.Feeder;
                    _logger.LogInformation("✓ 已启用输稿器（ADF）扫描模式 - 支持多页连续扫描");
                }
                else if (paperCaps.SupportsFlatbed)
                {
                    options.PaperSource = PaperSource.Flatbed;
                    _logger.LogInformation("✓ 使用平板扫描模式（设备不支持输稿器）");
                }
                else
                {
                    // 如果设备信息不完整，让 NAPS2 自动检测
                    options.PaperSource = PaperSource.Auto;
                    _logger.LogInformation("✓ 使用自动模式（让扫描仪自动选择）");
                }
            }
            else
            {
                // 设备信息获取失败，使用自动模式
                options.PaperSource = PaperSource.Auto;
                _logger.LogInformation("无法检测设备能力，使用自动扫描模式");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "检测设备能力失败，使用自动扫描模式");
            options.PaperSource = PaperSource.Auto;
        }
    }

    /// <summary>
    /// 获取纸张来源的描述
    /// </summary>
    private string GetPaperSourceDescription(PaperSource paperSource)
    {
        // Values outside the four listed ones are reported as "未知".
        return paperSource switch
        {
            PaperSource.Flatbed => "平板扫描",
            PaperSource.Feeder => "输稿器(ADF)",
            PaperSource.Duplex => "双面扫描",
            PaperSource.Auto => "自动选择",
            _ => "未知"
        };
    }

    /// <summary>
    /// 获取位深度
    /// </summary>
    private BitDepth GetBitDepth(string colorMode)
    {
        // Matching is exact after lowercasing. "RGB" gives Color, but "color", null or any unknown
        // value gives Grayscale.
        return colorMode?.ToLowerInvariant() switch
        {
            "blackwhite" => BitDepth.BlackAndWhite,
            "grayscale" => BitDepth.Grayscale,
            "rgb" => BitDepth.Color,
            _ => BitDepth.Grayscale
        };
    }

    /// <summary>
    /// 获取纸张大小
    /// </summary>
    private PageSize GetPageSize(string pageSize)
    {
        // "letter" gives Letter. Null or any unlisted size, such as "B5", gives A4.
        return pageSize?.ToUpperInvariant() switch
        {
            "A3" => PageSize.A3,
            "A4" => PageSize.A4,
            "LETTER" => PageSize.Letter,
            "LEGAL" => PageSize.Legal,
            _ => PageSize.A4
        };
    }

    /// <summary>
    /// 处理所有扫描的图像
    /// 对每张图像进行图像处理（调整大小和压缩）
    /// </summary>
    private async Task ProcessAllImagesAsync(
        List<string> imageFiles,
        ScanJob job)
    {
        _logger.LogInformation("开始处理 {Count} 张扫描的图像...", imageFiles.Count);

        var successCount = 0;
        var processedFiles = new List<string>();

        // 确保有图像处理服务
        var imageProcessor = _imageProcessingService as ImageProcessingService;
        // If the injected service is any other implementation, no file is touched. The method
        // returns normally, so the scan still succeeds.
        if (imageProcessor == null)
        {
            _logger.LogWarning("图像处理服务类型不正确，无法覆盖原文件");
            return;
        }

        for (int i = 0; i < imageFiles.Count; i++)
        {
            var imagePath = imageFiles[i];

            _logger.LogDebug("处理第 {Page}/{Total} 页: {FilePath}",
                i + 1, imageFiles.Count, imagePath);

            try
            {
                // inputPath 和 outputPath 相同表示覆盖原文件
                await imageProcessor.ProcessImageAsync(
                    imagePath,
                    imagePath,
                    job.MaxImageWidth,
                    job.MaxImageHeight,
                    job.ImageQuality,
                    job.MaxFileSizeBytes);

                successCount++;
                processedFiles.Add(imagePath);

                _logger.LogDebug("✓ 第 {Page} 页处理完成: {FilePath}",
                    i + 1, imagePath);
            }
            catch (Exception ex)
            {
                // 处理失败不影响其他文件，继续处理
                _logger.LogError(ex, "✗ 第 {Page} 页处理失败: {FilePath}",
                    i + 1, imagePath);
            }
        }

        // successCount always equals processedFiles.Count; both grow only when ProcessImageAsync
        // returns without throwing.
        _logger.LogInformation(
            "图像处理完成: 成功 {SuccessCount}/{TotalCount}",
            successCount,
            imageFiles.Count);

        // 记录处理结果
        if (processedFiles.Count > 0)
        {
            _logger.LogInformation("已处理的文件:");
            foreach (var file in processedFiles)
            {
                _logger.LogInformation("  - {Path}", file);
            }
        }
    }

    /// <summary>
    /// 保存扫描的图像
    /// 使用 NAPS2 的图像导出功能
    /// </summary>
    private async Task<List<string>> SaveImagesAsync(
        IList<ProcessedImage> images,
        string baseFilePath,
        string extension)
    {
        // Task.Run moves the blocking Save and export work off the caller's thread. The async
        // lambda's Task<List<string>> is unwrapped, so awaiting gives the list directly.
        return await Task.Run(async () =>
        {
            try
            {
                _logger.LogInformation("开始保存扫描结果: {Count} 页, 格式: {Extension}",
                    images.Count, extension);

                var savedPaths = new List<string>();

                // The extension has already been normalized by ScanToFileAsync to exactly "pdf",
                // "jpg" or "png".
                if (extension == "pdf")
                {
                    // PDF 格式：所有页面保存到一个文件
                    if (images.Count > 1)
                    {
                        _logger.LogInformation("正在生成多页 PDF...");
                    }
                    else
                    {
                        _logger.LogInformation("正在生成单页 PDF...");
                    }

                    var pdfExporter = new NAPS2.Pdf.PdfExporter(_scanningContext);
                    // All pages go into one file at baseFilePath, in scan order.
                    await pdfExporter.Export(baseFilePath, images);

                    // 验证 PDF 文件是否成功保存
                    if (File.Exists(baseFilePath))
                    {
                        var fileInfo = new FileInfo(baseFilePath);
                        if (images.Count > 1)
                        {
                            _logger.LogInformation(
                                "✓ PDF 保存成功: {FilePath}, 大小: {Size} bytes, 页数: {Count}",
                                baseFilePath, fileInfo.Length, images.Count);
                        }
                        else
                        {
                            _logger.LogInformation(
                                "✓ PDF 保存成功: {FilePath}, 大小: {Size} bytes",
                                baseFilePath, fileInfo.Length);
                        }
                        savedPaths.Add(baseFilePath);
                    }
                    else
                    {
                        throw new Exception($"PDF 文件保存失败: {baseFilePath}");
                    }
                }
                else
                {
                    // JPG/PNG 格式：每页保存为单独文件
                    for (int i = 0; i < images.Count; i++)
                    {
                        // 如果是单页，使用原始文件名；多页则加后缀
                        var pagePath = images.Count == 1
                            ? baseFilePath
                            : baseFilePath.Replace($".{extension}", $"_p{i}.{extension}");

                        _logger.LogDebug("正在保存第 {Page} 页到: {FilePath}", i + 1, pagePath);

                        // 确保目录存在
                        try
                        {
                            // ScanToFileAsync already creates the scans folder, so this check
                            // normally finds the directory present.
                            var directory = Path.GetDirectoryName(pagePath);
                            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                            {
                                Directory.CreateDirectory(directory);
                                _logger.LogDebug("创建目录: {Dir}", directory);
                            }

                            // NAPS2会根据文件扩展名自动推断格式
                            images[i].Save(pagePath);

                            // 等待文件系统操作完成
                            await Task.Delay(100);

                            // After Save and a 100 ms pause, a missing file triggers a second
                            // attempt that renders the page to an in-memory image and saves that
                            // instead.
                            if (File.Exists(pagePath))
                            {
                                var fileInfo = new FileInfo(pagePath);
                                _logger.LogDebug(
                                    "✓ 第 {Page} 页保存成功: {FilePath}, 大小: {Size} bytes",
                                    i + 1, pagePath, fileInfo.Length);
                                savedPaths.Add(pagePath);
                            }
                            else
                            {
                                _logger.LogError(
                                    "✗ 第 {Page} 页保存失败: {FilePath} (文件不存在)",
                                    i + 1, pagePath);

                                // 尝试使用替代方法保存：先渲染为内存图像
                                _logger.LogInformation("尝试使用替代方法保存...");
                                try
                                {
                                    // Render returns a disposable image, and the using block frees
                                    // it once it has been written.
                                    using (var memoryImage = images[i].Render())
                                    {
                                        memoryImage.Save(pagePath);
                                    }

                                    // The page is recorded only if the file now exists. If this
                                    // save returns without error but still leaves no file, the
                                    // page is left out of the result with no exception.
                                    if (File.Exists(pagePath))
                                    {
                                        var fileInfo = new FileInfo(pagePath);
                                        _logger.LogInformation(
                                            "✓ 第 {Page} 页使用替代方法保存成功: {FilePath}, 大小: {Size} bytes",
                                            i + 1, pagePath, fileInfo.Length);
                                        savedPaths.Add(pagePath);
                                    }
                                }
                                catch (Exception saveEx)
                                {
                                    _logger.LogError(saveEx,
                                        "✗ 第 {Page} 页使用替代方法保存也失败", i + 1);
                                    // This exception reaches the outer per-page catch, which logs
                                    // it again and rethrows, ending the whole save. Pages already
                                    // written stay on disk.
                                    throw new Exception($"第 {i + 1} 页图像保存失败: {pagePath}", saveEx);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "✗ 保存第 {Page} 页时发生错误: {FilePath}",
                                i + 1, pagePath);
                            throw;
                        }
                    }

                    _logger.LogInformation(
                        "✓ 图像保存成功: 共 {Count} 页", images.Count);
                    if (savedPaths.Count > 0)
                    {
                        _logger.LogInformation("保存的文件:");
                        foreach (var path in savedPaths)
                        {
                            _logger.LogInformation("  - {Path}", path);
                        }
                    }
                }

                // For images this list can be shorter than the page count; for a PDF it holds
                // exactly one path.
                return savedPaths;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "保存图像失败");
                // The exception is rethrown unchanged to ScanToFileAsync, which wraps it once
                // more.
                throw;
            }
        });
    }

    /// <summary>
    /// 获取所有可用的扫描设备
    /// 包括 WIA、TWAIN 和 ESCL 设备
    /// </summary>
    public List<ScannerInfo> GetScanners()
    {
        var scanners = new List<ScannerInfo>();

        try
        {
            _logger.LogInformation("获取 NAPS2 扫描仪列表...");

            // 创建临时扫描控制器
            var controller = new ScanController(_scanningContext);

            // 枚举不同驱动的设备
            var drivers = new[] { Driver.Wia, Driver.Twain, Driver.Escl };

            // Drivers are queried in the order WIA, TWAIN, ESCL. A device reachable through two
            // drivers appears once for each.
            foreach (var driver in drivers)
            {
                try
                {
                    // .Result blocks until the list arrives. Any failure, wrapped in an
                    // AggregateException, is caught per driver so the other drivers are still
                    // tried.
                    var deviceList = controller.GetDeviceList(driver).Result;
                    if (deviceList != null)
                    {
                        foreach (var device in deviceList)
                        {
                            // 按设备能力报告是否支持输稿器；能力查询失败时仍按支持报告
                            var supportsAdf = true;
                            // Feeder support defaults to true. A thrown query, null capabilities
                            // or null paper-source caps all leave it true, and only an explicit
                            // false from the device clears it.
                            try { supportsAdf = controller.GetCaps(new ScanOptions { Device = device }).Result?.PaperSourceCaps?.SupportsFeeder ?? true; }
                            catch (Exception ex) { _logger.LogDebug(ex, "获取扫描仪能力失败: {Name}", device.Name); }
                            // Status is always "Online" for every listed device; no state is
                            // actually checked.
                            scanners.Add(new ScannerInfo
                            {
                                Name = device.Name,
                                DriverType = driver.ToString(),
                                SupportsAdf = supportsAdf,
                                Status = "Online"
                            });

                            _logger.LogInformation("找到扫描仪: {Name} ({Driver})",
                                device.Name, driver);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "获取 {Driver} 设备列表失败", driver);
                    // 继续尝试其他驱动
                }
            }

            _logger.LogInformation("共找到 {Count} 台扫描仪", scanners.Count);
        }
        catch (Exception ex)
        {
            // This outer catch means the method never throws. It returns whatever was collected
            // before the failure, possibly an empty list.
            _logger.LogError(ex, "获取扫描仪列表失败");
        }

        return scanners;
    }

    /// <summary>
    /// 获取当前使用的扫描驱动
    /// </summary>
    public string GetCurrentScanDriver()
    {
        // A fixed label that does not depend on which driver a scan actually used.
        return "NAPS2 (WIA/TWAIN/ESCL)";
    }

    /// <summary>
    /// 释放 NAPS2 资源
    /// </summary>
    public void Dispose()
    {
        try
        {
            // This releases the shared context used by every scan and listing, so call it only
            // after the last use. Errors during disposal are logged as warnings and swallowed.
            _scanningContext?.Dispose();
            _logger.LogInformation("NAPS2 扫描上下文已释放");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "释放 NAPS2 资源时发生错误");
        }
    }
}
