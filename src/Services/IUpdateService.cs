namespace PrintScan.Client.Services;

/// <summary>
/// 更新检查与下载服务接口
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// 检查是否有新版本，没有时返回 null
    /// </summary>
    Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 下载安装包，失败时返回 null
    /// </summary>
    Task<string?> DownloadInstallerAsync(string downloadUrl, CancellationToken cancellationToken = default);

    /// <summary>
    /// 已下载且版本更新的安装包路径与版本，没有时返回 null
    /// </summary>
    Task<(string Path, string Version)?> GetDownloadedInstallerPathIfNewerAsync();

    /// <summary>
    /// 确保指定版本的安装包已下载（已缓存则直接返回），失败时返回 null
    /// </summary>
    Task<string?> EnsureInstallerDownloadedAsync(UpdateInfo update, CancellationToken cancellationToken = default);
}
