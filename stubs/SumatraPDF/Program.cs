// SumatraPDF 的替身（Windows 上的 PDF 打印引擎，这里没有）。读取 WindowsPrintDevice 传入的参数
// （-print-to "<打印机>" 或 -print-to-default、-print-settings "<份数>x,paper=<纸张>"、-silent、文件），
// 不是 PDF 的文件以非零退出码结束；否则把 PDF 复制到本程序旁的 spool/，在 spool/print.log 追加一行记录并输出该行。
using System;
using System.Drawing.Printing;
using System.IO;
using System.Text;

namespace SumatraPDF;

internal static class Program
{
    private static int Main(string[] args)
    {
        string? printer = null;
        string? file = null;
        var settings = "";
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "-print-to":
                    printer = args[++i];
                    break;
                case "-print-to-default":
                    printer = new PrinterSettings().PrinterName;
                    break;
                case "-print-settings":
                    settings = args[++i];
                    break;
                case "-silent":
                    break;
                default:
                    file = args[i];
                    break;
            }
        }

        if (file == null || !File.Exists(file))
        {
            Console.Error.WriteLine($"文件不存在: {file}");
            return 1;
        }

        var header = new byte[5];
        using (var stream = File.OpenRead(file))
        {
            stream.Read(header, 0, header.Length);
        }
        if (Encoding.ASCII.GetString(header) != "%PDF-")
        {
            Console.Error.WriteLine($"不是有效的 PDF 文件: {file}");
            return 2;
        }

        var spool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spool");
        Directory.CreateDirectory(spool);
        var spooled = Path.Combine(spool, $"{DateTime.Now:yyyyMMdd_HHmmss_fff}_{Path.GetFileName(file)}");
        File.Copy(file, spooled);

        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t打印机: {printer}\t设置: {settings}\t文件: {spooled}";
        File.AppendAllText(Path.Combine(spool, "print.log"), line + Environment.NewLine);
        Console.WriteLine(line);
        return 0;
    }
}
