/*
 * Runs /v1/scan and /v1/devices against scanners defined by folders under NAPS2_DEVICES_DIR, with
 * each sheet stored as a PNG. Scans upload to the local portal. The tests check a multi-page PDF,
 * a JPEG shrunk to maxImageWidth, the errors for a missing upload URL, token or device, and the
 * device list with driver types.
 */
using System.Drawing;
using PdfSharp.Pdf.IO;

namespace PrintScan.Client.Tests;

public class ScanTests
{
    /// <summary>
    /// 扫描仪替身的设备文件夹：Wia/教室扫描仪 里放 sheets 张纸，另有一台空的 Escl 设备
    /// </summary>
    private static string MakeDevices(int sheets)
    {
        var root = ClientHost.NewTempDir();
        var device = Directory.CreateDirectory(Path.Combine(root, "Wia", "教室扫描仪")).FullName;
        Directory.CreateDirectory(Path.Combine(root, "Escl", "网络扫描仪"));
        for (var i = 0; i < sheets; i++)
            ClientHost.WriteImage(Path.Combine(device, $"sheet{i}.png"), 600, 800);
        return root;
    }

    /// <summary>
    /// Image processing is enabled only for jpg, so only that test expects the width limit of 300
    /// to apply; the token defaults to token-1.
    /// </summary>
    private static object Job(string format, string uploadUrl, string authToken = "token-1") =>
        new { jobId = "s-" + format, deviceName = "教室扫描仪", fileFormat = format, enableImageProcessing = format == "jpg", maxImageWidth = 300, uploadUrl, authToken };

    [Fact]
    public async Task ScanToPdfUploadsOneFileWithEveryFedSheet()
    {
        using var portal = ClientHost.StartPortal(out var root);
        using var client = await ClientHost.StartAsync(("NAPS2_DEVICES_DIR", MakeDevices(2)));

        var answer = await client.PostAsync("/v1/scan", Job("pdf", portal.BaseUrl + "/api/files/upload"));

        Assert.Equal("扫描成功", (string?)answer["message"]);
        // As the only upload to this fresh portal, the file is expected to get id 1.
        Assert.Equal(1, (int)answer["data"]!["fileId"]!);
        var uploaded = Directory.GetFiles(Path.Combine(root, "uploads")).Single();
        // The returned URL must carry the stored file name, percent-escaped.
        Assert.Equal(portal.BaseUrl + "/files/uploads/" + Uri.EscapeDataString(Path.GetFileName(uploaded)), (string?)answer["data"]!["fileUrl"]);
        using var pdf = PdfReader.Open(uploaded, PdfDocumentOpenMode.Import);
        // Two fed sheets must become two pages of the one uploaded PDF.
        Assert.Equal(2, pdf.PageCount);
    }

    [Fact]
    public async Task ScanToJpgShrinksThePageWithinMaxImageWidth()
    {
        using var portal = ClientHost.StartPortal(out var root);
        using var client = await ClientHost.StartAsync(("NAPS2_DEVICES_DIR", MakeDevices(1)));

        var answer = await client.PostAsync("/v1/scan", Job("jpg", portal.BaseUrl + "/api/files/upload"));

        Assert.Equal(200, (int)answer["code"]!);
        using var image = Image.FromFile(Directory.GetFiles(Path.Combine(root, "uploads")).Single());
        Assert.True(image.Width <= 300, $"宽度 {image.Width}");
    }

    [Fact]
    public async Task ScanErrorsWithoutUploadUrlDeviceOrToken()
    {
        using var portal = ClientHost.StartPortal(out _);
        using var client = await ClientHost.StartAsync(("NAPS2_DEVICES_DIR", MakeDevices(1)));

        var noUpload = await client.PostAsync("/v1/scan", Job("png", ""));
        Assert.Contains("uploadUrl 为空", (string?)noUpload["message"]);
        // Even without an upload URL, the scan is expected to stay in the app's scans folder under
        // the name scan_<jobId>_.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scans"), "scan_s-png_*"));

        var noToken = await client.PostAsync("/v1/scan", Job("png", portal.BaseUrl + "/api/files/upload", ""));
        Assert.Contains("【上传失败】", (string?)noToken["message"]);
        Assert.Contains("未授权", (string?)noToken["message"]);

        // After startup, pointing the variable at an empty folder is expected to leave no device
        // for the next scan.
        Environment.SetEnvironmentVariable("NAPS2_DEVICES_DIR", ClientHost.NewTempDir());
        var noDevice = await client.PostAsync("/v1/scan", Job("png", portal.BaseUrl + "/api/files/upload"));
        Assert.Contains("未找到可用的扫描仪设备", (string?)noDevice["message"]);
    }

    [Fact]
    public async Task DevicesListsTheScannersWithTheirDriver()
    {
        using var client = await ClientHost.StartAsync(("NAPS2_DEVICES_DIR", MakeDevices(0)));

        var devices = await client.GetAsync("/v1/devices");

        var scanners = devices["data"]!["scanners"]!.Select(s => $"{s["name"]}/{s["driverType"]}");
        // Order is part of the check: the Wia device comes before the Escl one.
        Assert.Equal(new[] { "教室扫描仪/Wia", "网络扫描仪/Escl" }, scanners);
        Assert.True((bool)devices["data"]!["environment"]!["sumatraPdfAvailable"]!);
    }
}
