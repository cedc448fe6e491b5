using System;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PrintScan.Client.Devices;

namespace PrintScan.Client.Services;

/// <summary>
/// 更新检查结果
/// </summary>
public class UpdateInfo
{
    /// <summary>
    /// 最新版本号
    /// </summary>
    public string Version { get; set; } = "";
    
    /// <summary>
    /// 下载地址
    /// </summary>
    public string DownloadUrl { get; set; } = "";
    
    /// <summary>
    /// 更新说明
    /// </summary>
    public string? ReleaseNotes { get; set; }
}
