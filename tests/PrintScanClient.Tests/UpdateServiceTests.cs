/*
 * Points the update service at a manifest served by the local portal and walks it from check to
 * download to the pending-installer query. The Updates folder under the temp path is the shared
 * state between these steps.
 */
using Microsoft.Extensions.DependencyInjection;
using PrintScan.Client.Services;

namespace PrintScan.Client.Tests;

public class UpdateServiceTests
{
    private static readonly string UpdatesDir = Path.Combine(Path.GetTempPath(), "PrintScanClient", "Updates");

    [Fact]
    public async Task ANewerManifestIsOfferedDownloadedAndOfferedAgainOnNextStart()
    {
        // Starts from an empty Updates folder so no earlier installer or version marker affects
        // the checks.
        if (Directory.Exists(UpdatesDir))
            Directory.Delete(UpdatesDir, true);
        using var portal = ClientHost.StartPortal(out var root);
        var manifest = Path.Combine(root, "update.json");
        File.WriteAllText(Path.Combine(root, "setup.exe"), "安装包内容");
        using var client = await ClientHost.StartAsync(("UpdateCheckUrl", portal.BaseUrl + "/files/update.json"));
        var updates = client.Host.Services.GetRequiredService<IUpdateService>();

        var setupUrl = portal.BaseUrl + "/files/setup.exe";
        // Neither a manifest at the current version nor one without downloadUrl may be offered.
        foreach (var stale in new[] { $"{{\"version\": \"{AppVersion.Current}\", \"downloadUrl\": \"{setupUrl}\"}}", "{\"version\": \"9.0.0\"}" })
        {
            File.WriteAllText(manifest, stale);
            Assert.Null(await updates.CheckForUpdateAsync());
        }

        File.WriteAllText(manifest, $"{{\"version\": \"9.1.0\", \"downloadUrl\": \"{setupUrl}\", \"releaseNotes\": \"修复扫描\"}}");
        var update = await updates.CheckForUpdateAsync();
        Assert.Equal("9.1.0", update!.Version);
        Assert.Equal("修复扫描", update.ReleaseNotes);

        var installer = await updates.EnsureInstallerDownloadedAsync(update);
        // The installer name embeds the manifest version, and downloaded-version.txt records that
        // version.
        Assert.Equal(Path.Combine(UpdatesDir, "PrintScanClient-Setup-9.1.0.exe"), installer);
        Assert.Equal("安装包内容", File.ReadAllText(installer));
        Assert.Equal("9.1.0", File.ReadAllText(Path.Combine(UpdatesDir, "downloaded-version.txt")));

        var pending = await updates.GetDownloadedInstallerPathIfNewerAsync();
        Assert.Equal((installer!, "9.1.0"), pending!.Value);
        // Marking the current version as the downloaded one makes the saved installer no longer
        // newer, so nothing is pending.
        File.WriteAllText(Path.Combine(UpdatesDir, "downloaded-version.txt"), AppVersion.Current);
        Assert.Null(await updates.GetDownloadedInstallerPathIfNewerAsync());
        Directory.Delete(UpdatesDir, true);
    }
}
