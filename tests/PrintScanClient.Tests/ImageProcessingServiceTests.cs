/*
 * Processes a 3000×4000 PNG with default settings and expects a JPEG with a _processed suffix
 * beside the input, whose reported size matches the file.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PrintScan.Client.Services;

namespace PrintScan.Client.Tests;

public class ImageProcessingServiceTests
{
    [Fact]
    public async Task ALargeImageIsShrunkBesideTheInputWithinTheDefaultLimits()
    {
        var input = Path.Combine(ClientHost.NewTempDir(), "page.png");
        ClientHost.WriteImage(input, 3000, 4000);
        var service = new ImageProcessingService(NullLogger<ImageProcessingService>.Instance);

        var output = await service.ProcessImageAsync(input);

        Assert.Equal(Path.Combine(Path.GetDirectoryName(input)!, "page_processed.jpg"), output);
        var (width, height, fileSize) = await service.GetImageInfoAsync(output);
        // Width is capped at 2480, and the height keeps the aspect ratio: 4000 × 2480 / 3000 =
        // 3306.67, with the fraction dropped.
        Assert.Equal((2480, 3306), (width, height));
        Assert.Equal(new FileInfo(output).Length, fileSize);
    }
}
