// NAPS2.Sdk 的替身：扫描得到的页面图像。只实现 Naps2ScanDevice 调用的成员，基于 System.Drawing。
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace NAPS2.Images
{
    /// <summary>
    /// 扫描得到的一页图像
    /// </summary>
    public class ProcessedImage : IDisposable
    {
        private readonly Bitmap _bitmap;

        internal ProcessedImage(Bitmap bitmap)
        {
            _bitmap = bitmap;
        }

        /// <summary>
        /// 按扩展名（.png、.jpg/.jpeg、.bmp）保存到文件
        /// </summary>
        public void Save(string path)
        {
            using var image = Render();
            image.Save(path);
        }

        /// <summary>
        /// 渲染为一张独立的内存图像（调用方负责释放）
        /// </summary>
        public Gdi.GdiImage Render() => new Gdi.GdiImage((Bitmap)_bitmap.Clone());

        public void Dispose() => _bitmap.Dispose();
    }
}

namespace NAPS2.Images.Gdi
{
    /// <summary>
    /// 表示图像由 System.Drawing（GDI+）处理
    /// </summary>
    public class GdiImageContext
    {
    }

    /// <summary>
    /// System.Drawing 内存图像
    /// </summary>
    public sealed class GdiImage : IDisposable
    {
        internal GdiImage(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        internal Bitmap Bitmap { get; }

        /// <summary>
        /// 按扩展名选择格式保存，未知扩展名保存为 PNG
        /// </summary>
        public void Save(string path)
        {
            var format = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => ImageFormat.Jpeg,
                ".bmp" => ImageFormat.Bmp,
                _ => ImageFormat.Png
            };
            Bitmap.Save(path, format);
        }

        public void Dispose() => Bitmap.Dispose();
    }
}
