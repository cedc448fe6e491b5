/*
 * Locates the SumatraPDF executable that printing depends on and records the outcome in an
 * EnvironmentCheckResult, which can then render itself as a plain-text report. CheckEnvironment
 * creates the result and lets CheckSumatraPdf fill in the executable's presence, path, issues and
 * suggestions. It then derives IsReady from that presence alone. GetReport reads those same
 * properties, so it should be called on a result that CheckEnvironment has filled. On a fresh
 * instance it reports not ready with no listed issues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;

namespace PrintScan.Client.Platforms.Windows
{
    /// <summary>
    /// Windows 平台环境检查服务
    /// 检查打印/扫描所需的依赖组件
    /// </summary>
    public class EnvironmentChecker
    {
        private readonly ILogger<EnvironmentChecker> _logger;

        public EnvironmentChecker(ILogger<EnvironmentChecker> logger)
        {
            // Fails fast at construction so the logging calls in every check never hit a null
            // logger.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 检查所有环境依赖
        /// </summary>
        public EnvironmentCheckResult CheckEnvironment()
        {
            _logger.LogInformation("========== 环境检查 ==========");

            // A fresh result per call, so repeated checks never accumulate issues or suggestions
            // from earlier runs.
            var result = new EnvironmentCheckResult();

            // 检查 SumatraPDF
            CheckSumatraPdf(result);

            // 判断整体状态
            result.IsReady = result.SumatraPdfExists;

            // Readiness rests on the executable alone; nothing about scanning is probed here.
            if (result.IsReady)
            {
                _logger.LogInformation("✅ 环境检查通过！");
            }
            else
            {
                _logger.LogWarning("⚠️  缺少必需组件，请参考建议进行修复。");
            }

            _logger.LogInformation("========== 环境检查结束 ==========");

            return result;
        }

        /// <summary>
        /// Looks in two places in order and stops at the first hit: the application's base
        /// directory, then a SumatraPDF folder under Program Files. For example, a copy beside the
        /// client executable wins even when one is also installed under Program Files.
        /// </summary>
        private void CheckSumatraPdf(EnvironmentCheckResult result)
        {
            try
            {
                // 检查应用目录
                var appDirPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SumatraPDF.exe");
                if (File.Exists(appDirPath))
                {
                    result.SumatraPdfExists = true;
                    result.SumatraPdfPath = appDirPath;
                    _logger.LogInformation("✅ SumatraPDF: 已安装 ({Path})", appDirPath);
                    // Returning here keeps the Program Files lookup from overwriting the path
                    // found in the application directory.
                    return;
                }

                // 检查 Program Files
                var programFilesPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "SumatraPDF",
                    "SumatraPDF.exe");

                if (File.Exists(programFilesPath))
                {
                    result.SumatraPdfExists = true;
                    result.SumatraPdfPath = programFilesPath;
                    _logger.LogInformation("✅ SumatraPDF: 已安装 ({Path})", programFilesPath);
                    return;
                }

                // 未找到
                result.SumatraPdfExists = false;
                // Issues and Suggestions are filled only in this not-found branch, and GetReport
                // numbers the two lists separately.
                result.Issues.Add("未找到 SumatraPDF.exe（打印引擎）");
                result.Suggestions.Add("下载地址: https://www.sumatrapdfreader.org/download-free-pdf-reader");
                result.Suggestions.Add("下载后解压，将 SumatraPDF.exe 复制到程序目录");

                _logger.LogWarning("✗ SumatraPDF: 未安装");
            }
            catch (Exception ex)
            {
                // An exception is only logged: SumatraPdfExists stays false and nothing is added
                // to Issues. CheckEnvironment therefore reports not ready while the report's
                // numbered issue list is empty.
                _logger.LogError(ex, "检查 SumatraPDF 时出错: {Error}", ex.Message);
            }
        }
    }

    /// <summary>
    /// 环境检查结果
    /// </summary>
    public class EnvironmentCheckResult
    {
        /// <summary>
        /// Set by CheckEnvironment from SumatraPdfExists; it also selects which closing section
        /// GetReport writes.
        /// </summary>
        public bool IsReady { get; set; }
        public List<string> Issues { get; set; } = new List<string>();
        public List<string> Suggestions { get; set; } = new List<string>();

        // SumatraPDF
        public bool SumatraPdfExists { get; set; }
        /// <summary>
        /// Stays null unless the executable was found, which is what GetReport's null check relies
        /// on to skip the path line.
        /// </summary>
        public string SumatraPdfPath { get; set; }

        /// <summary>
        /// 生成检查报告文本
        /// </summary>
        public string GetReport()
        {
            var report = new System.Text.StringBuilder();
            report.AppendLine("==================== 环境检查报告 ====================");
            report.AppendLine();

            report.AppendLine("## 依赖检查");
            report.AppendLine($"SumatraPDF (打印引擎): {(SumatraPdfExists ? "✅ 已安装" : "❌ 未安装")}");
            if (SumatraPdfPath != null)
            {
                report.AppendLine($"  路径: {SumatraPdfPath}");
            }
            report.AppendLine();

            report.AppendLine("## 说明");
            report.AppendLine("✅ 扫描功能由 NAPS2.Sdk 提供，支持：");
            report.AppendLine("   - WIA 驱动（Windows 图像采集）");
            report.AppendLine("   - TWAIN 驱动（标准扫描接口）");
            report.AppendLine("   - ESCL 驱动（网络扫描仪）");
            report.AppendLine("   驱动检测和设备枚举由 NAPS2 自动完成");
            report.AppendLine();

            report.AppendLine("## 环境状态");
            if (IsReady)
            {
                report.AppendLine("✅ 环境就绪！所有依赖已满足。");
            }
            else
            {
                report.AppendLine("⚠️  环境存在问题，请修复后重试：");
                report.AppendLine();
                // Issues are numbered from 1, so two issues print as "1. …" and "2. …".
                for (int i = 0; i < Issues.Count; i++)
                {
                    report.AppendLine($"{i + 1}. {Issues[i]}");
                }
                // The repair-suggestions heading is written only in the not-ready branch, and only
                // when there is at least one suggestion.
                if (Suggestions.Count > 0)
                {
                    report.AppendLine();
                    report.AppendLine("## 修复建议");
                    for (int i = 0; i < Suggestions.Count; i++)
                    {
                        report.AppendLine($"{i + 1}. {Suggestions[i]}");
                    }
                }
            }

            report.AppendLine();
            report.AppendLine("===================================================");

            return report.ToString();
        }
    }
}
