/*
 * Shrinks an image into a JPEG that fits within a pixel box and, where possible, under a byte
 * limit. The image is loaded once and scaled down proportionally only when it exceeds the box. It
 * is then saved at the requested quality. If the file is still over the limit, it is re-encoded in
 * a binary search over qualities from 50 up to the requested one. A convenience overload derives
 * an output path and delegates, and GetImageInfoAsync reports dimensions and file size.
 */
using Microsoft.Extensions.Logging;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.IO;
using System.Threading.Tasks;

namespace PrintScan.Client.Services
{
    /// <summary>
    /// 图像处理服务实现
    /// </summary>
    public class ImageProcessingService : IImageProcessingService
    {
        private readonly ILogger<ImageProcessingService> _logger;
        private const int DefaultMaxWidth = 2480;   // A4 @ 300 DPI
        private const int DefaultMaxHeight = 3508;  // A4 @ 300 DPI
        private const int DefaultQuality = 75;      // JPEG 质量 1-100
        /// <summary>
        /// Byte limit for the quality search: 1048576 bytes, matching the /1048576.0 conversions
        /// used in the log messages.
        /// </summary>
        private const long DefaultMaxFileSizeBytes = 1048576; // 1MB

        public ImageProcessingService(ILogger<ImageProcessingService> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// Returns outputPath once the JPEG is written there. maxFileSize is a target rather than a
        /// guarantee, because quality is never searched below 50.
        /// </summary>
        public async Task<string> ProcessImageAsync(
            string inputPath,
            string outputPath,
            int maxWidth = DefaultMaxWidth,
            int maxHeight = DefaultMaxHeight,
            int quality = DefaultQuality,
            long maxFileSize = DefaultMaxFileSizeBytes)
        {
            try
            {
                _logger.LogInformation("开始处理图像: {InputPath}", inputPath);

                if (!File.Exists(inputPath))
                    throw new FileNotFoundException($"输入文件不存在: {inputPath}");

                // 加载图像
                using (var image = await Image.LoadAsync(inputPath))
                {
                    var originalSize = new FileInfo(inputPath).Length;
                    _logger.LogInformation("原始图像: {Width}x{Height}, 文件大小: {Size:F2} MB", image.Width, image.Height, originalSize / 1048576.0);

                    // 调整尺寸（保持比例）
                    int targetWidth = image.Width;
                    int targetHeight = image.Height;

                    // The smaller of the two ratios is used so both sides fit. A 4000x3000 image
                    // against 2480x3508 gives ratios 0.62 and about 1.17, so 0.62 is used and the
                    // result is 2480x1860. Images already inside the box are never enlarged.
                    if (image.Width > maxWidth || image.Height > maxHeight)
                    {
                        var widthRatio = (double)maxWidth / image.Width;
                        var heightRatio = (double)maxHeight / image.Height;
                        var ratio = Math.Min(widthRatio, heightRatio);

                        // The cast truncates, so a side can come out up to one pixel smaller than
                        // the exact product.
                        targetWidth = (int)(image.Width * ratio);
                        targetHeight = (int)(image.Height * ratio);

                        _logger.LogInformation("调整尺寸: {Width}x{Height} -> {TargetWidth}x{TargetHeight}", image.Width, image.Height, targetWidth, targetHeight);
                    }

                    if (targetWidth != image.Width || targetHeight != image.Height)
                    {
                        image.Mutate(x => x.Resize(targetWidth, targetHeight));
                    }

                    // 保存为 JPEG（带压缩）
                    var encoder = new JpegEncoder { Quality = quality };
                    await image.SaveAsync(outputPath, encoder);

                    var compressedSize = new FileInfo(outputPath).Length;
                    _logger.LogInformation("第一次压缩后大小: {Size:F2} MB (质量: {Quality})", compressedSize / 1048576.0, quality);

                    // 如果还是太大，再降低质量
                    if (compressedSize > maxFileSize && quality > 50)
                    {
                        _logger.LogWarning("文件大小 {Size:F2} MB 超过限制 {MaxSize:F2} MB，降低质量重新压缩", compressedSize / 1048576.0, maxFileSize / 1048576.0);

                        // 二分查找最优质量
                        int minQuality = 50;
                        int maxQuality = quality;
                        int bestQuality = quality;
                        long bestSize = compressedSize;

                        // Each step saves to outputPath and measures the result, keeping the
                        // highest quality whose size fit. With quality 75, it tries 62 first; if
                        // that fits, 69 comes next, otherwise 56, and so on until the range is
                        // empty. The 50–75 range needs about five encodes.
                        while (minQuality <= maxQuality)
                        {
                            int midQuality = (minQuality + maxQuality) / 2;
                            encoder.Quality = midQuality;

                            await image.SaveAsync(outputPath, encoder);
                            long midSize = new FileInfo(outputPath).Length;

                            _logger.LogInformation("尝试质量 {Quality}: {Size:F2} MB", midQuality, midSize / 1048576.0);

                            if (midSize <= maxFileSize)
                            {
                                bestQuality = midQuality;
                                bestSize = midSize;
                                minQuality = midQuality + 1;
                            }
                            else
                            {
                                maxQuality = midQuality - 1;
                            }
                        }

                        // The last encode in the loop may have been one that did not fit, so the
                        // best fitting quality is written again. If no tried quality fit,
                        // bestQuality still equals quality, this re-save is skipped, and the file
                        // holds the last attempt's output.
                        if (bestQuality != quality)
                        {
                            encoder.Quality = bestQuality;
                            await image.SaveAsync(outputPath, encoder);
                            _logger.LogInformation("使用质量 {Quality}，最终大小: {Size:F2} MB", bestQuality, bestSize / 1048576.0);
                        }
                    }

                    var finalSize = new FileInfo(outputPath).Length;
                    // Percentage saved relative to the input file. It is negative when the JPEG
                    // ends up larger than the input.
                    var compressionRatio = (1 - (double)finalSize / originalSize) * 100;

                    _logger.LogInformation(
                        "图像处理完成: {Width}x{Height}, " +
                        "原始大小: {OriginalSize:F2} MB -> 最终大小: {FinalSize:F2} MB " +
                        "(压缩率: {CompressionRatio:F1}%)",
                        targetWidth, targetHeight, originalSize / 1048576.0, finalSize / 1048576.0, compressionRatio);

                    return outputPath;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "图像处理失败: {InputPath}", inputPath);
                throw;
            }
        }

        /// <summary>
        /// Writes next to the input as &lt;name&gt;_processed.jpg, so scans/page.png becomes
        /// scans/page_processed.jpg. The temp folder is used only when GetDirectoryName returns
        /// null, such as for a root path.
        /// </summary>
        public async Task<string> ProcessImageAsync(
            string inputPath,
            int maxWidth = DefaultMaxWidth,
            int maxHeight = DefaultMaxHeight,
            int quality = DefaultQuality,
            long maxFileSize = DefaultMaxFileSizeBytes)
        {
            var dir = Path.GetDirectoryName(inputPath) ?? Path.GetTempPath();
            var filename = Path.GetFileNameWithoutExtension(inputPath);
            var outputPath = Path.Combine(dir, $"{filename}_processed.jpg");

            return await ProcessImageAsync(inputPath, outputPath, maxWidth, maxHeight, quality, maxFileSize);
        }

        /// <summary>
        /// Decodes the full image just to read its dimensions; the size comes from the file on
        /// disk.
        /// </summary>
        public async Task<(int width, int height, long fileSize)> GetImageInfoAsync(string imagePath)
        {
            using (var image = await Image.LoadAsync(imagePath))
            {
                var fileSize = new FileInfo(imagePath).Length;
                return (image.Width, image.Height, fileSize);
            }
        }
    }
}
