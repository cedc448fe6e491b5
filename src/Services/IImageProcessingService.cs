namespace PrintScan.Client.Services;

/// <summary>
/// 图像处理服务接口（缩放与压缩）
/// </summary>
public interface IImageProcessingService
{
    /// <summary>
    /// 处理图像并保存到指定路径
    /// </summary>
    Task<string> ProcessImageAsync(string inputPath, string outputPath, int maxWidth, int maxHeight, int quality, long maxFileSize);

    /// <summary>
    /// 处理图像并保存到输入文件旁（name_processed.jpg）
    /// </summary>
    Task<string> ProcessImageAsync(string inputPath, int maxWidth, int maxHeight, int quality, long maxFileSize);

    /// <summary>
    /// 获取图像尺寸和文件大小
    /// </summary>
    Task<(int width, int height, long fileSize)> GetImageInfoAsync(string imagePath);
}
