/*
 * Writes and checks a per-user registry entry under HKCU\Software\Classes that maps a custom URL
 * scheme to this executable, so opening such a link starts the client with the link as its
 * argument. IsRegistered compares the stored command with the current exe path. Both public
 * methods depend on GetExecutablePath and return false on any exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace PrintScan.Client;

/// <summary>
/// 自定义 URL 协议（paperexercisescan://）注册工具
/// 程序启动时若未注册则补注册
/// </summary>
public static class UrlSchemeRegistration
{
    private const string ProtocolName = "paperexercisescan";
    private const string ProtocolDescription = "URL:Paper Exercise Scan Protocol";

    /// <summary>
    /// 注册协议到 HKCU（仅当前用户，无需管理员权限）
    /// </summary>
    public static bool Register()
    {
        try
        {
            var exePath = GetExecutablePath();
            if (string.IsNullOrEmpty(exePath))
                return false;

            using (var protoKey = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{ProtocolName}"))
            {
                if (protoKey == null)
                    return false;

                protoKey.SetValue("", ProtocolDescription);
                // The empty URL Protocol value is what marks the key as a URL scheme rather than a
                // plain file type.
                protoKey.SetValue("URL Protocol", "");

                using (var commandKey = protoKey.CreateSubKey(@"shell\open\command"))
                {
                    if (commandKey == null)
                        return false;

                    // Quoting both parts keeps paths with spaces intact; the shell replaces %1
                    // with the full link that was opened.
                    commandKey.SetValue("", $"\"{exePath}\" \"%1\"");
                }
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 检查协议是否已注册（指向当前 exe）
    /// </summary>
    public static bool IsRegistered()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{ProtocolName}\shell\open\command");
            var cmd = key?.GetValue("") as string;
            var exePath = GetExecutablePath();
            // The check strips the opening quote, then tests the prefix ignoring case, so a stored
            // "C:\App\client.exe" "%1" matches an exe path of C:\App\client.exe.
            return !string.IsNullOrEmpty(cmd) && !string.IsNullOrEmpty(exePath)
                && (cmd ?? "").TrimStart('"').StartsWith(exePath, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 获取当前可执行文件完整路径
    /// </summary>
    private static string? GetExecutablePath()
    {
        try
        {
            // Interpolation turns a null MainModule or FileName into an empty string, which falls
            // through to the second attempt.
            var path = $"{Process.GetCurrentProcess().MainModule?.FileName}";
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                return path;
        }
        catch { }

        try
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Builds the expected exe name from the app domain's friendly name inside the base
            // directory, and returns it only if that file exists.
            var name = Path.ChangeExtension(AppDomain.CurrentDomain.FriendlyName, ".exe");
            if (name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                name = "PrintScanClient.exe";
            var full = Path.Combine(dir, name);
            if (File.Exists(full))
                return Path.GetFullPath(full);
        }
        catch { }

        return null;
    }
}
