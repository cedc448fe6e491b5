/*
 * Checks a JSON manifest at the configured UpdateCheckUrl and downloads newer installers into a
 * folder under the system temp directory. CheckForUpdateAsync returns an UpdateInfo only when the
 * manifest names a newer version. EnsureInstallerDownloadedAsync reuses a non-empty installer
 * cached under its version-specific name, or calls DownloadInstallerToVersionedPathAsync. That
 * method writes a marker file naming the version last cached, which
 * GetDownloadedInstallerPathIfNewerAsync reads to find a ready installer later.
 * DownloadInstallerAsync uses a single fixed file name and never touches the marker. Every network
 * step retries a fixed number of times and returns null instead of throwing once attempts run out.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace PrintScan.Client.Services;

/// <summary>
/// 更新检查与下载服务
/// </summary>
public class UpdateService : IUpdateService
{
    /// <summary>
    /// Total attempts, not retries: 2 means one retry after the first failure.
    /// </summary>
    private const int MaxCheckAttempts = 2;
    private const int MaxDownloadAttempts = 2;
    private const string UpdatesSubdir = "PrintScanClient";
    private const string UpdatesFolder = "Updates";
    /// <summary>
    /// Written last by DownloadInstallerToVersionedPathAsync and read by
    /// GetDownloadedInstallerPathIfNewerAsync; it holds the trimmed version string.
    /// </summary>
    private const string DownloadedVersionFileName = "downloaded-version.txt";
    private readonly ILogger<UpdateService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;

    /// <summary>
    /// Creates the directory on every call so callers can write into it at once.
    /// </summary>
    private static string GetUpdatesDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), UpdatesSubdir, UpdatesFolder);
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>按版本号的安装包路径，便于多版本并存、不重复下载</summary>
    private static string GetVersionedInstallerPath(string version)
    {
        // Splits on characters not allowed in file names and joins the pieces with "_": 1.2.3
        // stays 1.2.3, 1.2/3 becomes 1.2_3, and null or an all-invalid value becomes unknown.
        var safe = string.Join("_", version?.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>());
        if (string.IsNullOrEmpty(safe)) safe = "unknown";
        return Path.Combine(GetUpdatesDir(), "PrintScanClient-Setup-" + safe + ".exe");
    }

    public UpdateService(
        ILogger<UpdateService> logger,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
    }

    /// <summary>安装包只从 https 地址下载（本机回环地址除外），明文下载的安装包可能在传输中被篡改；其他地址记录后拒绝</summary>
    private bool IsSecureDownloadUrl(string downloadUrl)
    {
        if (Uri.TryCreate(downloadUrl.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            return true;
        _logger.LogWarning("下载地址不是 https，已拒绝：{Url}", downloadUrl);
        return false;
    }

    /// <summary>
    /// Case-insensitive matching lets Version or VERSION bind as well as the names set by
    /// JsonPropertyName.
    /// </summary>
    private static readonly JsonSerializerOptions UpdateManifestJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    private class UpdateManifestDto
    {
        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string? DownloadUrl { get; set; }

        [JsonPropertyName("releaseNotes")]
        public string? ReleaseNotes { get; set; }
    }

    /// <summary>
    /// Returns null when no URL is configured, when the manifest lacks a version or download URL,
    /// when the version is not newer, or after every attempt failed; only thrown exceptions lead to
    /// another attempt.
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken = default)
    {
        var checkUrl = _configuration["UpdateCheckUrl"]?.Trim();
        var currentVersion = AppVersion.Current;

        if (string.IsNullOrEmpty(checkUrl))
        {
            _logger.LogDebug("未配置 UpdateCheckUrl，跳过更新检查");
            return null;
        }

        Exception? lastException = null;
        for (var attempt = 1; attempt <= MaxCheckAttempts; attempt++)
        {
            try
            {
                using var client = _httpClientFactory.CreateClient();
                // Each attempt builds a new client with a 15-second timeout.
                client.Timeout = TimeSpan.FromSeconds(15);
                var response = await client.GetAsync(checkUrl, cancellationToken);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                var manifest = JsonSerializer.Deserialize<UpdateManifestDto>(json, UpdateManifestJsonOptions);

                if (manifest?.Version == null || string.IsNullOrWhiteSpace(manifest.DownloadUrl))
                {
                    _logger.LogWarning("更新 manifest 格式无效：缺少 version 或 downloadUrl");
                    return null;
                }

                var remoteVersion = manifest.Version.Trim();
                // Whether the remote version is newer than the running one is decided by
                // AppVersion.IsNewerVersion.
                if (!AppVersion.IsNewerVersion(remoteVersion))
                {
                    _logger.LogInformation("当前已是最新版本 {Version}", currentVersion);
                    return null;
                }

                _logger.LogInformation("发现新版本 {Remote}，当前 {Current}", remoteVersion, currentVersion);
                return new UpdateInfo
                {
                    Version = remoteVersion,
                    DownloadUrl = (manifest.DownloadUrl ?? "").Trim(),
                    ReleaseNotes = manifest.ReleaseNotes?.Trim()
                };
            }
            catch (Exception ex)
            {
                lastException = ex;
                _logger.LogWarning(ex, "检查更新失败，尝试 {Attempt}/{Max}", attempt, MaxCheckAttempts);
                // The half-second pause happens only between attempts, never after the last one.
                if (attempt < MaxCheckAttempts)
                    await Task.Delay(500, cancellationToken);
            }
        }

        _logger.LogError(lastException, "检查更新在 {Max} 次尝试后放弃，避免重复重试", MaxCheckAttempts);
        return null;
    }

    public async Task<string?> DownloadInstallerAsync(string downloadUrl, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl))
        {
            _logger.LogWarning("下载地址为空");
            return null;
        }
        if (!IsSecureDownloadUrl(downloadUrl))
            return null;

        // Same folder that GetUpdatesDir returns.
        var updatesDir = Path.Combine(Path.GetTempPath(), UpdatesSubdir, UpdatesFolder);
        if (!Directory.Exists(updatesDir))
            Directory.CreateDirectory(updatesDir);

        // Every call overwrites this one fixed file, so only one installer exists under this name
        // at a time.
        var fileName = "PrintScanClient-Setup.exe";
        var localPath = Path.Combine(updatesDir, fileName);
        Exception? lastException = null;

        for (var attempt = 1; attempt <= MaxDownloadAttempts; attempt++)
        {
            try
            {
                using var client = _httpClientFactory.CreateClient();
                client.Timeout = TimeSpan.FromMinutes(5);
                _logger.LogInformation("正在下载安装包，尝试 {Attempt}/{Max}：{Url}", attempt, MaxDownloadAttempts, downloadUrl);
                var response = await client.GetAsync(downloadUrl, cancellationToken);
                response.EnsureSuccessStatusCode();

                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    using (var fileStream = File.Create(localPath))
                    {
                        await stream.CopyToAsync(fileStream);
                    }
                }

                // A missing or zero-length file counts as a failure and is retried like a network
                // error.
                if (!File.Exists(localPath) || new FileInfo(localPath).Length == 0)
                    throw new InvalidOperationException("下载文件为空或未写入成功");

                _logger.LogInformation("安装包已下载：{Path}", localPath);
                return localPath;
            }
            catch (Exception ex)
            {
                lastException = ex;
                _logger.LogWarning(ex, "下载安装包失败，尝试 {Attempt}/{Max}", attempt, MaxDownloadAttempts);
                // Removes whatever a failed attempt wrote, so no partial file is left under the
                // final name.
                if (File.Exists(localPath))
                {
                    try { File.Delete(localPath); } catch { }
                }
                if (attempt < MaxDownloadAttempts)
                    await Task.Delay(1000, cancellationToken);
            }
        }

        _logger.LogError(lastException, "下载安装包在 {Max} 次尝试后放弃", MaxDownloadAttempts);
        return null;
    }

    /// <summary>
    /// Returns a path only when the marker exists, its version is newer than the running one, and
    /// the matching installer file is non-empty; any I/O error yields null. The work is synchronous
    /// and only wrapped in a Task.
    /// </summary>
    public Task<(string Path, string Version)?> GetDownloadedInstallerPathIfNewerAsync()
    {
        var versionFile = Path.Combine(GetUpdatesDir(), DownloadedVersionFileName);
        if (!File.Exists(versionFile))
            return Task.FromResult<(string, string)?>(null);
        try
        {
            var version = File.ReadAllText(versionFile).Trim();
            if (string.IsNullOrEmpty(version) || !AppVersion.IsNewerVersion(version))
                return Task.FromResult<(string, string)?>(null);
            var localPath = GetVersionedInstallerPath(version);
            if (!File.Exists(localPath) || new FileInfo(localPath).Length == 0)
                return Task.FromResult<(string, string)?>(null);
            return Task.FromResult<(string, string)?>((localPath, version));
        }
        catch { return Task.FromResult<(string, string)?>(null); }
    }

    public async Task<string?> EnsureInstallerDownloadedAsync(UpdateInfo update, CancellationToken cancellationToken = default)
    {
        if (update == null || string.IsNullOrWhiteSpace(update.Version) || string.IsNullOrWhiteSpace(update.DownloadUrl))
            return null;
        var version = update.Version.Trim();
        var localPath = GetVersionedInstallerPath(version);
        // A cache hit needs no network and leaves the marker as it was; e.g. version " 2.0.1 " is
        // trimmed and looks for PrintScanClient-Setup-2.0.1.exe.
        if (File.Exists(localPath) && new FileInfo(localPath).Length > 0)
        {
            _logger.LogInformation("使用已缓存的安装包：{Path}", localPath);
            return localPath;
        }
        return await DownloadInstallerToVersionedPathAsync(update.DownloadUrl, version, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Order matters: write the .part file, check that it is non-empty, replace the final file,
    /// then write the marker, so the marker only ever names a version whose installer is fully in
    /// place.
    /// </summary>
    private async Task<string?> DownloadInstallerToVersionedPathAsync(string downloadUrl, string version, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(downloadUrl) || string.IsNullOrWhiteSpace(version))
            return null;
        if (!IsSecureDownloadUrl(downloadUrl))
            return null;
        var updatesDir = GetUpdatesDir();
        var localPath = GetVersionedInstallerPath(version);
        // 先写到临时文件，完整写完后再改名，中断时不会留下被当作已缓存的半截安装包
        var partialPath = localPath + ".part";
        var versionFile = Path.Combine(updatesDir, DownloadedVersionFileName);
        Exception? lastException = null;
        for (var attempt = 1; attempt <= MaxDownloadAttempts; attempt++)
        {
            try
            {
                using var client = _httpClientFactory.CreateClient();
                client.Timeout = TimeSpan.FromMinutes(5);
                _logger.LogInformation("正在下载安装包，尝试 {Attempt}/{Max}：{Url}", attempt, MaxDownloadAttempts, downloadUrl);
                // ConfigureAwait(false) lets the continuations run on the thread pool instead of
                // the caller's context.
                var response = await client.GetAsync(downloadUrl, cancellationToken).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    using (var fileStream = File.Create(partialPath))
                    {
                        await stream.CopyToAsync(fileStream).ConfigureAwait(false);
                    }
                }
                if (!File.Exists(partialPath) || new FileInfo(partialPath).Length == 0)
                    throw new InvalidOperationException("下载文件为空或未写入成功");
                // File.Delete does nothing when the file is absent, and the delete is needed
                // because File.Move fails if the target exists.
                File.Delete(localPath);
                File.Move(partialPath, localPath);
                File.WriteAllText(versionFile, version);
                _logger.LogInformation("安装包已下载并缓存：{Path}", localPath);
                return localPath;
            }
            catch (Exception ex)
            {
                lastException = ex;
                _logger.LogWarning(ex, "下载安装包失败，尝试 {Attempt}/{Max}", attempt, MaxDownloadAttempts);
                // A failed attempt's .part file is removed; the earlier cached installer and
                // marker stay untouched.
                if (File.Exists(partialPath))
                {
                    try { File.Delete(partialPath); } catch { }
                }
                if (attempt < MaxDownloadAttempts)
                    await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
            }
        }
        // All attempts failed; callers see null and keep any earlier cached installer.
        _logger.LogError(lastException, "下载安装包在 {Max} 次尝试后放弃", MaxDownloadAttempts);
        return null;
    }
}
