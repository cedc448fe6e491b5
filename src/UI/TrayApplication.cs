/*
 * Runs the client's start-up and shutdown. StartAsync starts the HTTP server, builds the tray
 * context and routes browser activation to a balloon tip. It then schedules two delayed update
 * checks on the thread pool and blocks in the Windows Forms message loop. StopAsync winds this
 * down: it stops the server, disposes the tray icon, ends the message loop and stops the host.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PrintScan.Client.Protocol;
using PrintScan.Client.Services;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PrintScan.Client.UI
{
    public class TrayApplication
    {
        private readonly ILogger<TrayApplication> _logger;
        private readonly IHost _host;
        private TrayApplicationContext _context;
        private HttpServer _httpServer;

        public TrayApplication(ILogger<TrayApplication> logger, IHost host)
        {
            _logger = logger;
            _host = host;
        }

        /// <summary>
        /// 启动托盘应用（包含 UI 线程）
        /// </summary>
        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            // The returned task does not complete until Application.Run returns, so a caller
            // awaiting it waits for the whole lifetime of the tray UI.
            _logger.LogInformation("启动托盘应用");

            // 启动 HTTP Server
            await StartHttpServerAsync(cancellationToken);

            _context = new TrayApplicationContext(_host.Services.GetRequiredService<ILogger<TrayApplicationContext>>(), _host);

            _context.ShowNotification("砚知智能打印扫描客户端", "服务已启动，监听端口 9527", ToolTipIcon.Info);

            // The notifier receives only a callback, not the context. ShowActivateNotification
            // moves itself onto the UI thread when called from elsewhere.
            _host.Services.GetRequiredService<IActivateNotifier>().SetActivateCallback(() => _context.ShowActivateNotification());


            // 有新安装包时再弹一次「是否安装」，只检测一次；安装程序内会先关闭本程序再安装
            _ = Task.Run(async () =>
            {
                // Runs after one second, ahead of the five-second check below. If a pending
                // installer is launched and true comes back, the app is asked to exit.
                await Task.Delay(TimeSpan.FromSeconds(1));
                try { if (await _context.CheckPendingUpdateAndInstallAsync().ConfigureAwait(false))
                        _context.RequestApplicationExit(); }
                catch (Exception ex) { _logger.LogWarning(ex, "检查待安装更新时异常"); }
            });


            // 启动后自动检查更新一次（不再重试）：先提示下载，下载完成后再提示安装
            _ = Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                try { await _context.RunAutoCheckUpdateOnceAsync(); }
                catch (Exception ex) { _logger.LogWarning(ex, "自动检查更新异常"); }
            });

            // A message loop with no main form. It keeps running until Application.Exit is called,
            // for example from StopAsync or RequestApplicationExit.
            Application.Run();
        }

        /// <summary>
        /// 启动 HTTP Server
        /// </summary>
        private async Task StartHttpServerAsync(CancellationToken cancellationToken)
        {
            _httpServer = _host.Services.GetRequiredService<HttpServer>();
            await _httpServer.StartAsync(cancellationToken);
            _logger.LogInformation("HTTP API服务器（.NET Framework模式）已启动");
        }

        /// <summary>
        /// 停止应用
        /// </summary>
        public async Task StopAsync()
        {
            _logger.LogInformation("停止托盘应用");

            // 停止 HTTP Server
            if (_httpServer != null)
            {
                await _httpServer.StopAsync();
            }

            _context?.Dispose();
            // The server has already stopped taking requests and the tray icon is gone before the
            // loop is ended. The host is stopped last.
            Application.Exit();

            // 停止 Host
            await _host.StopAsync();
        }
    }
}
