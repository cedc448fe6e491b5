// 扫描仪替身：设备是文件夹。环境变量 NAPS2_DEVICES_DIR 指向的文件夹下，<驱动>/<设备名>/ 是一台设备，
// 其中的图像文件（按文件名排序）就是输稿器里的纸。每页按请求的纸张大小、DPI 和位深度输出。
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace NAPS2.Scan
{
    internal static class FolderScanner
    {
        internal const string DevicesDirVariable = "NAPS2_DEVICES_DIR";

        private static readonly string[] SheetExtensions = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff" };

        /// <summary>
        /// 未设置或不存在的文件夹表示没有设备
        /// </summary>
        internal static List<ScanDevice> ListDevices(Driver? driver)
        {
            var root = Environment.GetEnvironmentVariable(DevicesDirVariable);
            var devices = new List<ScanDevice>();
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                return devices;

            foreach (var driverDir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal))
            {
                if (!Enum.TryParse<Driver>(Path.GetFileName(driverDir), true, out var dirDriver) || (driver != null && dirDriver != driver))
                    continue;
                devices.AddRange(Directory.GetDirectories(driverDir).OrderBy(d => d, StringComparer.Ordinal)
                    .Select(d => new ScanDevice(dirDriver, Path.GetFileName(d))));
            }
            return devices;
        }

        internal static List<string?> SheetFiles(ScanDevice device)
        {
            var dir = Path.Combine(Environment.GetEnvironmentVariable(DevicesDirVariable) ?? "", device.Driver.ToString(), device.Name);
            if (!Directory.Exists(dir))
                throw new IOException($"扫描仪不可用: {device.Name}");
            return Directory.GetFiles(dir)
                .Where(f => SheetExtensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToList<string?>();
        }

        /// <summary>
        /// 把一张纸（null 为白页）铺满请求的纸张大小，再转换为请求的位深度
        /// </summary>
        internal static Bitmap ScanPage(string? sheet, ScanOptions options)
        {
            var size = options.PageSize ?? PageSize.A4;
            var width = (int)Math.Round(size.WidthMm / 25.4 * options.Dpi);
            var height = (int)Math.Round(size.HeightMm / 25.4 * options.Dpi);
            var page = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            page.SetResolution(options.Dpi, options.Dpi);
            using (var graphics = Graphics.FromImage(page))
            {
                graphics.Clear(Color.White);
                if (sheet != null)
                {
                    using var image = Image.FromFile(sheet);
                    graphics.DrawImage(image, 0, 0, width, height);
                }
            }
            if (options.BitDepth != BitDepth.Color)
                ToGray(page, options.BitDepth == BitDepth.BlackAndWhite);
            return page;
        }

        private static void ToGray(Bitmap page, bool blackAndWhite)
        {
            var rect = new Rectangle(0, 0, page.Width, page.Height);
            var data = page.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            try
            {
                var bytes = new byte[data.Stride * data.Height];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                for (var y = 0; y < data.Height; y++)
                {
                    for (var x = 0; x < data.Width; x++)
                    {
                        var i = y * data.Stride + x * 3;
                        var gray = (bytes[i] * 114 + bytes[i + 1] * 587 + bytes[i + 2] * 299) / 1000;
                        if (blackAndWhite)
                            gray = gray >= 128 ? 255 : 0;
                        bytes[i] = bytes[i + 1] = bytes[i + 2] = (byte)gray;
                    }
                }
                Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            }
            finally
            {
                page.UnlockBits(data);
            }
        }
    }
}
