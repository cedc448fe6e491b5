/*
 * Owns the tray icon and its context menu and carries out whatever the user or background tasks
 * trigger through it: notifications, status and about boxes, the log folder, manual and automatic
 * update checks, installer launch and exit. Services are resolved from the host on each use.
 * Update actions do nothing when no IUpdateService is registered. Calls can arrive from HTTP or
 * thread-pool threads, so methods that touch the UI marshal onto the menu's thread through
 * BeginInvokeIfRequired or Invoke. Updates span two runs: an automatic check downloads in the
 * background, and the next start offers to install what was downloaded.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PrintScan.Client.Services;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrintScan.Client.UI
{
    public class TrayApplicationContext
    {
        private readonly ILogger<TrayApplicationContext> _logger;
        private readonly IHost _host;
        /// <summary>
        /// The single tray icon for this context. It is disposed by ExitAsync,
        /// RequestApplicationExit or Dispose and is never recreated.
        /// </summary>
        private readonly NotifyIcon _notifyIcon;

        /// <summary>更新检测是否已执行过（只检测一次）</summary>
        private bool _autoUpdateCheckDone;

        public TrayApplicationContext(ILogger<TrayApplicationContext> logger, IHost host)
        {
            _logger = logger;
            _host = host;

            // 创建托盘图标
            _notifyIcon = new NotifyIcon
            {
                Text = "砚知智能打印扫描客户端",
                Icon = System.Drawing.SystemIcons.Application,
                Visible = true
            };

            // 创建右键菜单
            var contextMenuStrip = new ContextMenuStrip();
            
            // 服务状态
            var statusMenuItem = new ToolStripMenuItem("服务状态：运行中");
            // Disabled so it acts only as a status label; its text is fixed and never updated.
            statusMenuItem.Enabled = false;
            
            // 打开日志目录
            var logDirMenuItem = new ToolStripMenuItem("打开日志目录");
            logDirMenuItem.Click += (s, e) => OpenLogDirectory();
            
            // 检查更新（从服务器拉取最新版并下载安装）
            var checkUpdateMenuItem = new ToolStripMenuItem("检查更新");
            // The task is discarded because RunCheckUpdateAsync catches and reports its own
            // errors.
            checkUpdateMenuItem.Click += (s, e) => _ = RunCheckUpdateAsync();
            
            // 关于（当前版本）
            var aboutMenuItem = new ToolStripMenuItem("关于");
            aboutMenuItem.Click += (s, e) => ShowAbout();

            // 退出
            var exitMenuItem = new ToolStripMenuItem("退出");
            exitMenuItem.Click += async (s, e) => await ExitAsync();

            contextMenuStrip.Items.Add(statusMenuItem);
            contextMenuStrip.Items.Add(new ToolStripSeparator());
            contextMenuStrip.Items.Add(logDirMenuItem);
            contextMenuStrip.Items.Add(checkUpdateMenuItem);
            contextMenuStrip.Items.Add(aboutMenuItem);
            contextMenuStrip.Items.Add(new ToolStripSeparator());
            contextMenuStrip.Items.Add(exitMenuItem);

            // Besides showing the menu, this strip is the control used for thread marshalling,
            // since NotifyIcon is not a Control and cannot Invoke.
            _notifyIcon.ContextMenuStrip = contextMenuStrip;

            // 双击显示状态
            _notifyIcon.DoubleClick += (s, e) => ShowStatus();
        }

        /// <summary>
        /// 托盘气泡提示，用于显示「已被浏览器唤起」等状态（主线程安全）
        /// </summary>
        public void ShowActivateNotification()
        {
            // Passes itself as the action, so on a background thread it is queued onto the UI
            // thread and returns at once. The queued call then finds InvokeRequired false and
            // shows the 3-second tip. Any exception is swallowed.
            try
            {
                // HTTP 线程上调用时，切回 UI 线程显示气泡
                if (BeginInvokeIfRequired(ShowActivateNotification))
                    return;
                _notifyIcon.ShowBalloonTip(3000, "砚知智能打印扫描客户端", "已唤起（由浏览器链接打开）", ToolTipIcon.Info);
            }
            catch { }
        }

        /// <summary>
        /// 托盘气泡提示，用于显示服务启动/错误/连接成功等状态
        /// </summary>
        public void ShowNotification(string title, string message, ToolTipIcon icon = ToolTipIcon.Info)
        {
            // 后台线程（如自动检查更新）调用时，切回 UI 线程显示气泡
            if (BeginInvokeIfRequired(() => ShowNotification(title, message, icon)))
                return;
            // Shown for 5 seconds. Unlike ShowActivateNotification, failures here are not caught.
            _notifyIcon.ShowBalloonTip(5000, title, message, icon);
        }

        /// <summary>
        /// 显示关于窗口
        /// </summary>
        private void ShowAbout()
        {
            // Modal: it blocks the UI thread until the About window closes, and the form is
            // disposed afterwards.
            using (var aboutForm = new AboutForm())
            {
                aboutForm.ShowDialog();
            }
        }

        /// <summary>
        /// 显示状态
        /// </summary>
        private void ShowStatus()
        {
            var config = _host.Services.GetService<IConfiguration>();
            // Falls back to 9527 when the setting or the configuration service is missing.
            var port = config?["HttpPort"] ?? "9527";

            MessageBox.Show(
                $"服务状态：运行中\n\n端口：{port}\n版本：{AppVersion.Current}",
                "砚知智能打印扫描客户端",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// 手动执行「检查更新」：查服务端最新版，若有则询问是否下载并安装
        /// </summary>
        private async Task RunCheckUpdateAsync()
        {
            var updateService = _host.Services.GetService<IUpdateService>();
            // A null service means the menu item does nothing at all, not even a notification.
            if (updateService == null)
                return;
            try
            {
                var update = await updateService.CheckForUpdateAsync();
                if (update == null)
                {
                    ShowNotification("检查更新", "当前已是最新版本。");
                    return;
                }
                ShowNotification("检查更新", $"正在准备新版本 {update.Version}…");
                // A null or empty path means the download failed. Unlike the automatic check, this
                // waits for the download to finish before asking.
                var path = await updateService.EnsureInstallerDownloadedAsync(update);
                if (string.IsNullOrEmpty(path))
                {
                    MessageBox.Show(
                        "下载失败，请稍后重试或手动下载安装。",
                        "砚知智能打印扫描客户端",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }
                var text = $"发现新版本 {update.Version}，是否立即安装？安装将关闭本程序。";
                if (!string.IsNullOrWhiteSpace(update.ReleaseNotes))
                    text += "\n\n" + update.ReleaseNotes;
                // Any answer other than Yes ends here without starting the installer or exiting.
                if (MessageBox.Show(text, "砚知智能打印扫描客户端", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                try
                {
                    // UseShellExecute lets the shell open the installer path. If starting it
                    // throws, the app keeps running.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = path,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "启动安装程序失败");
                    MessageBox.Show("启动安装程序失败：" + ex.Message, "砚知智能打印扫描客户端", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // Exits only after the installer process has been started successfully.
                await ExitAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "检查更新时发生错误");
                ShowNotification("检查更新", "检查失败，请稍后重试。");
            }
        }

        /// <summary>
        /// 启动后自动检查更新一次：先提示检测到新版本、静默下载；下载完成后再提示是否安装。
        /// </summary>
        internal async Task RunAutoCheckUpdateOnceAsync()
        {
            // The flag is set before the service lookup and the check, so later calls return at
            // once even when this attempt fails.
            if (_autoUpdateCheckDone)
                return;
            _autoUpdateCheckDone = true;
            var updateService = _host.Services.GetService<IUpdateService>();
            if (updateService == null)
                return;

            try
            {
                var update = await updateService.CheckForUpdateAsync();
                if (update == null)
                    return;

                // 提示检测到新版本，后台自动下载（后端返回更新下载地址）
                ShowNotification("发现新版本", $"新版本 {update.Version} 正在后台下载，下载完成后下次启动将提示安装；也可右键「检查更新」立即安装。");
                // A fire-and-forget download whose result is not used here. The installer is
                // offered later by CheckPendingUpdateAndInstallAsync on a later start, or by the
                // manual check.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await updateService.EnsureInstallerDownloadedAsync(update);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "后台下载安装包失败");
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "自动检查更新失败，不再重试");
            }
        }

        /// <summary>
        /// 下次启动时调用：若存在已下载且版本更新的安装包，弹一次「是否安装」，只执行一次。
        /// </summary>
        /// <returns>若已执行安装（用户点了确定并启动安装程序）则返回 true，由调用方退出应用；否则 false。</returns>
        internal async Task<bool> CheckPendingUpdateAndInstallAsync()
        {
            var updateService = _host.Services.GetService<IUpdateService>();
            if (updateService == null)
                return false;

            // ConfigureAwait(false) lets the rest of this method run on a thread-pool thread,
            // which is why the dialog below is marshalled.
            var pending = await updateService.GetDownloadedInstallerPathIfNewerAsync().ConfigureAwait(false);
            if (pending == null)
                return false;

            var (path, version) = pending.Value;
            var dialogResult = false;
            var menu = _notifyIcon.ContextMenuStrip;
            if (menu != null && menu.InvokeRequired)
            {
                // Invoke rather than BeginInvoke, because the dialog result is needed before
                // continuing; this thread blocks until the user closes the box.
                menu.Invoke((Action)(() =>
                {
                    dialogResult = MessageBox.Show(
                        $"发现新版本 {version}，将立即安装。安装将关闭本程序。",
                        "砚知智能打印扫描客户端",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information) == DialogResult.OK;
                }));
            }
            else
            {
                dialogResult = MessageBox.Show(
                    $"发现新版本 {version}，将立即安装。安装将关闭本程序。",
                    "砚知智能打印扫描客户端",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information) == DialogResult.OK;
            }

            if (!dialogResult)
                return false;
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
                // True tells the caller to exit. A failed start returns false and the app keeps
                // running.
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "启动安装程序失败");
                return false;
            }
        }

        /// <summary>
        /// 在 UI 线程延迟退出应用，用于更新安装前关闭程序。
        /// </summary>
        internal void RequestApplicationExit()
        {
            // Re-queued onto the UI thread when called from a background task. There it hides and
            // disposes the icon and ends the message loop.
            if (BeginInvokeIfRequired(RequestApplicationExit))
                return;
            // 与 ExitAsync 相同：先隐藏并释放托盘图标，不留残留图标
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            Application.Exit();
        }

        /// <summary>
        /// 不在 UI 线程时经菜单切回 UI 线程异步执行 action 并返回 true；已在 UI 线程时返回 false
        /// </summary>
        private bool BeginInvokeIfRequired(Action action)
        {
            var menu = _notifyIcon.ContextMenuStrip;
            // Returns false when there is no menu or the caller is already on its thread, so the
            // caller proceeds directly. BeginInvoke only queues the action and does not wait for
            // it.
            if (menu == null || !menu.InvokeRequired)
                return false;
            menu.BeginInvoke(action);
            return true;
        }

        /// <summary>
        /// 打开日志目录
        /// </summary>
        private void OpenLogDirectory()
        {
            var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
            // Created if missing, so Explorer is always given an existing folder.
            if (!Directory.Exists(logDir))
            {
                Directory.CreateDirectory(logDir);
            }
            Process.Start("explorer.exe", logDir);
        }

        /// <summary>
        /// 退出应用
        /// </summary>
        private async Task ExitAsync()
        {
            // Hidden before disposal so no stale icon remains; the host is stopped afterwards.
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();

            await _host.StopAsync();
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // The null-conditional call tolerates a missing icon, and this may follow an earlier
            // disposal by ExitAsync or RequestApplicationExit.
            _notifyIcon?.Dispose();
        }
    }
}
