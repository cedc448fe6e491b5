/*
 * Reads the client's version from the executing assembly and caches it after the first read. It
 * also parses version strings from a server or update file and compares them with that version, so
 * callers can tell whether a newer release exists.
 */
using System;
using System.Reflection;

namespace PrintScan.Client;

/// <summary>
/// 应用版本管理类
/// </summary>
public static class AppVersion
{
    private static string? _current;

    /// <summary>
    /// 获取当前版本号（从程序集版本号动态获取，实现版本号唯一来源）
    /// </summary>
    public static string Current
    {
        get
        {
            // The assembly version cannot change while the process runs, so the formatted string
            // is built once and reused.
            if (_current != null)
                return _current;

            var assembly = Assembly.GetExecutingAssembly();
            var version = assembly.GetName().Version;
            // 只返回主版本号.次版本号.构建号格式（如：1.0.2）
            _current = version != null 
                ? $"{version.Major}.{version.Minor}.{version.Build}" 
                : "1.0.0";
            return _current;
        }
    }

    /// <summary>
    /// 解析服务器/更新文件中的版本号字符串（如 1.0.7、1.0.7.0）
    /// 无法解析时返回 null。
    /// </summary>
    public static Version? ParseVersion(string? versionString)
    {
        if (string.IsNullOrWhiteSpace(versionString))
            return null;

        var raw = (versionString ?? "").Trim();
        if (!Version.TryParse(raw, out var version))
            return null;

        return version;
    }

    /// <summary>
    /// 判断当前版本是否低于远程版本
    /// </summary>
    public static bool IsNewerVersion(string? remoteVersion)
    {
        var current = ParseVersion(Current);
        var latest = ParseVersion(remoteVersion);

        if (current == null || latest == null)
            return false;

        // Components are compared as numbers, so a remote 1.0.10 beats a current 1.0.2, which
        // plain string ordering would get wrong; an unparsable value on either side gives false.
        return latest > current;
    }
}
