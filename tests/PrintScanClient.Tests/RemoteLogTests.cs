/*
 * Sends three log calls through the remote log provider and expects exactly one entry at the
 * portal. That entry is the warning from an ordinary category, carrying the bearer token, the
 * formatted message, the level and the client version.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using PrintScan.Client.Services;

namespace PrintScan.Client.Tests;

public class RemoteLogTests
{
    [Fact]
    public async Task WarningsAreReportedWithTokenButNotInformationOrTheReporterItself()
    {
        using var portal = ClientHost.StartPortal(out var root);
        using var client = await ClientHost.StartAsync(("ServerUrl", portal.BaseUrl), ("AuthToken", "org-token"));
        var factory = client.Host.Services.GetRequiredService<ILoggerFactory>();
        // The provider is added to the factory by hand, so loggers created from it report
        // remotely.
        factory.AddProvider(client.Host.Services.GetRequiredService<RemoteLogLoggerProvider>());

        // Its category is the reporter's own, which is expected to be skipped.
        factory.CreateLogger("PrintScan.Client.Services.LogReportService").LogWarning("上报器自身的告警");
        factory.CreateLogger("Tests").LogInformation("普通信息");
        factory.CreateLogger("Tests").LogWarning("打印机缺纸: {Printer}", "教室打印机");

        var logFile = Path.Combine(root, PortalServer.PortalServer.LogFileName);
        // Polls up to 50 × 100 ms = 5 s for the first entry, then waits 500 ms more so any extra
        // entry would arrive before Single checks there is only one.
        for (var i = 0; i < 50 && !File.Exists(logFile); i++)
            await Task.Delay(100);
        await Task.Delay(500);
        var entry = JObject.Parse(File.ReadAllLines(logFile).Single());
        Assert.Equal("Bearer org-token", (string?)entry["authorization"]);
        Assert.Equal("打印机缺纸: 教室打印机", (string?)entry["body"]!["message"]);
        Assert.Equal("Warning", (string?)entry["body"]!["logLevel"]);
        Assert.Equal(AppVersion.Current, (string?)entry["body"]!["clientInfo"]!["version"]);
    }
}
