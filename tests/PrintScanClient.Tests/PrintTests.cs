/*
 * Drives the client's /v1/print endpoint end to end. A local portal serves PDFs, and the client
 * downloads one and prints it through SumatraPDF.exe in the app folder. The success case checks
 * the reply, the spool log line and an emptied temp folder. The error case covers a too-small
 * file, a non-PDF body and a missing executable, each reported in the reply message.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace PrintScan.Client.Tests;

public class PrintTests
{
    private static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;

    [Fact]
    public async Task PrintDownloadsThePdfAndPrintsItThroughSumatra()
    {
        using var portal = ClientHost.StartPortal(out var root);
        WriteTwoPagePdf(Path.Combine(root, "doc.pdf"));
        using var client = await ClientHost.StartAsync();

        var answer = await client.PostAsync("/v1/print", new { jobId = "p1", downloadUrl = portal.BaseUrl + "/files/doc.pdf", printerName = "教室打印机", copies = 2, paperSize = "A4" });

        Assert.Equal("打印成功", (string?)answer["message"]);
        Assert.Equal(2, (int)answer["data"]!["pageCount"]!);
        // Only the last line is checked, since earlier runs may have appended to the same log in
        // the app folder.
        var spooled = File.ReadAllLines(Path.Combine(AppDir, "spool", "print.log")).Last();
        Assert.Contains("打印机: 教室打印机", spooled);
        Assert.Contains("2x,paper=A4", spooled);
        // Temp must be empty afterwards, so the downloaded PDF is expected to be deleted once
        // printed.
        Assert.Empty(Directory.GetFiles(Path.Combine(AppDir, "temp")));
    }

    [Fact]
    public async Task PrintErrorsForSmallFilesNonPdfsAndMissingSumatra()
    {
        using var portal = ClientHost.StartPortal(out var root);
        File.WriteAllText(Path.Combine(root, "small.pdf"), "%PDF-1.4 太小");
        // The body is over 4 KB of HTML, so the rejection is expected to come from the missing PDF
        // header rather than from the size check.
        File.WriteAllText(Path.Combine(root, "page.pdf"), "<html>" + new string('x', 4096) + "</html>");
        WriteTwoPagePdf(Path.Combine(root, "doc.pdf"));
        using var client = await ClientHost.StartAsync();

        var small = await client.PostAsync("/v1/print", new { jobId = "p2", downloadUrl = portal.BaseUrl + "/files/small.pdf" });
        Assert.Contains("【下载失败】", (string?)small["message"]);
        Assert.Contains("过小", (string?)small["message"]);

        var notPdf = await client.PostAsync("/v1/print", new { jobId = "p3", downloadUrl = portal.BaseUrl + "/files/page.pdf" });
        Assert.Contains("【下载失败】", (string?)notPdf["message"]);
        Assert.Contains("PDF 文件头", (string?)notPdf["message"]);

        var sumatra = Path.Combine(AppDir, "SumatraPDF.exe");
        // Renaming the executable hides it for one request, and finally puts it back so other
        // tests still find it.
        File.Move(sumatra, sumatra + ".away");
        try
        {
            var missing = await client.PostAsync("/v1/print", new { jobId = "p4", downloadUrl = portal.BaseUrl + "/files/doc.pdf" });
            Assert.Equal(500, (int)missing["code"]!);
            Assert.Contains("未找到 SumatraPDF.exe", (string?)missing["message"]);
        }
        finally
        {
            File.Move(sumatra + ".away", sumatra);
        }
    }

    private static void WriteTwoPagePdf(string path)
    {
        using var document = new PdfDocument();
        // Uncompressed, the 60 lines drawn on each page keep the file well above the size of
        // small.pdf.
        document.Options.NoCompression = true;
        for (var p = 0; p < 2; p++)
        {
            using var graphics = XGraphics.FromPdfPage(document.AddPage());
            for (var i = 0; i < 60; i++)
                graphics.DrawLine(XPens.Black, 20, 20 + i * 12, 500, 20 + i * 12);
        }
        document.Save(path);
    }
}
