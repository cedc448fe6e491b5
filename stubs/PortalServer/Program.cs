// 学校服务器替身的启动入口：PortalServer.exe <端口> <文件夹>
using System;
using System.Threading;

namespace PortalServer;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length < 2 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("用法: PortalServer.exe <端口> <文件夹>");
            return 1;
        }

        using var server = new PortalServer(port, args[1]);
        Console.WriteLine($"学校服务器替身已启动: {server.BaseUrl}，目录: {args[1]}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
