// NAPS2.Sdk 的替身：把扫描页面导出为一个 PDF（每页一张图像），PDF 由 PDFsharp 写出。
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using NAPS2.Images;
using NAPS2.Scan;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace NAPS2.Pdf
{
    /// <summary>
    /// PDF 导出
    /// </summary>
    public class PdfExporter
    {
        public PdfExporter(ScanningContext scanningContext)
        {
        }

        /// <summary>
        /// 导出为一个 PDF，每张图像一页，页面大小取图像尺寸与分辨率
        /// </summary>
        public Task<bool> Export(string path, IEnumerable<ProcessedImage> images) => Task.Run(() =>
        {
            using var document = new PdfDocument();
            foreach (var image in images)
            {
                using var rendered = image.Render();
                var bitmap = rendered.Bitmap;
                var page = document.AddPage();
                page.Width = XUnit.FromInch(bitmap.Width / bitmap.HorizontalResolution);
                page.Height = XUnit.FromInch(bitmap.Height / bitmap.VerticalResolution);

                using var stream = new MemoryStream();
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                using var pdfImage = XImage.FromStream(stream);
                using var graphics = XGraphics.FromPdfPage(page);
                graphics.DrawImage(pdfImage, 0, 0, page.Width.Point, page.Height.Point);
            }
            document.Save(path);
            return true;
        });
    }
}
