/*
 * Entry point that allows one running instance per machine. A second launch pings the running
 * instance's local activate endpoint and exits. The first launch registers the custom URL scheme
 * for the current user and builds a host holding configuration, logging and the service
 * singletons. It then adds the remote log provider and runs an environment check, asking on the
 * console whether to go on if the check fails. Finally it runs the tray application until it
 * returns, keeping the mutex alive the whole time.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PrintScan.Client;
using PrintScan.Client.Devices;
using PrintScan.Client.Platforms.Windows;
using PrintScan.Client.Protocol;
using PrintScan.Client.Protocol.Controllers;
using PrintScan.Client.Services;
using PrintScan.Client.UI;
using Serilog;

namespace PrintScan.Client
{
    public class Program
    {
        private const string SingleInstanceMutexName = "Global\\PrintScanClient_SingleInstance";

        [STAThread]
        public static async Task Main(string[] args)
        {
            // 1. 尝试创建全局单实例互斥体（确保同一台机器同一时间只有一个实例在运行）
            bool createdNew;
            // Because initiallyOwned is false, instance detection rests only on createdNew: true
            // means no other process holds this name, and the Global prefix makes the name span
            // all sessions on the machine.
            var mutex = new Mutex(initiallyOwned: false, name: SingleInstanceMutexName, out createdNew);
            if (!createdNew)
            {
                // 已有实例运行：通过激活协议唤起已有窗口，当前进程退出
                try
                {
                    // The two-second limit bounds how long a second launch waits if the first
                    // instance's local HTTP server is slow or not yet listening. Any failure is
                    // swallowed and this process exits either way.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    using var client = new HttpClient();
                    await client.GetAsync("http://localhost:9527/v1/activate", cts.Token);
                }
                catch
                {
                    // 已有实例可能暂时未在本地端口监听，忽略
                }

                return;
            }

            // 1.5 注册自定义 URL 协议（用于从浏览器直接唤起客户端，无需点击托盘右键菜单）
            // HKEY_CURRENT_USER 下注册，仅当前 Windows 用户生效
            if (!UrlSchemeRegistration.IsRegistered())
            {
                // This is reached when the command key is missing or points at a different
                // executable, so moving the exe re-registers the scheme on the next start.
                if (UrlSchemeRegistration.Register())
                {
                    Console.WriteLine("已注册链接唤起协议: paperexercisescan://");
                }
            }
            
            // 2. 构建依赖注入容器
            var builder = new HostBuilder();
            ConfigureServices(builder);
            
            var host = builder.Build();
            
            // 3. 添加远程日志上报提供者
            var loggerFactory = host.Services.GetRequiredService<ILoggerFactory>();
            // The remote provider is resolved from the container as a singleton and added to the
            // container's own logger factory, so that factory also routes log entries to it.
            var remoteLogProvider = host.Services.GetRequiredService<RemoteLogLoggerProvider>();
            loggerFactory.AddProvider(remoteLogProvider);
            
            // 创建本地日志记录器
            var logger = host.Services.GetRequiredService<ILogger<Program>>();
            
            // 4. 检查运行环境依赖
            var envChecker = host.Services.GetRequiredService<EnvironmentChecker>();
            logger.LogInformation("应用程序正在启动...");
            
            // 5. 执行环境检查并输出报告
            logger.LogInformation("正在检查环境依赖...");
            var checkResult = envChecker.CheckEnvironment();
            
            // 在控制台输出环境检查报告
            Console.WriteLine(checkResult.GetReport());
            Console.WriteLine();
            
            // 6. 如果环境检查未通过，询问用户是否继续
            if (!checkResult.IsReady)
            {
                Console.WriteLine("⚠️  环境检查发现问题，可能会影响打印和扫描功能。");
                Console.WriteLine();
                Console.WriteLine("是否继续启动程序？(Y/N，默认 N)");
                Console.Write("> ");
                
                // A null from ReadLine (closed input) or any answer other than Y or y counts as
                // no, so the default is to abort.
                var response = Console.ReadLine()?.Trim().ToUpper();
                
                if (response != "Y")
                {
                    logger.LogInformation("用户选择不启动程序");
                    Console.WriteLine("程序已取消。请按照上述建议修复环境问题后重新启动。");
                    return;
                }
            }
            
            Console.WriteLine();
            Console.WriteLine("程序正在启动...");
            
            // 7. 启动系统托盘应用
            var trayApp = new TrayApplication(host.Services.GetRequiredService<ILogger<TrayApplication>>(), host);
            
            // 8. 监听应用程序停止事件
            var appLifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();
            // Register takes an Action, so this async lambda runs fire-and-forget: triggering the
            // stopping token does not wait for StopAsync to complete.
            appLifetime.ApplicationStopping.Register(async () =>
            {
                logger.LogInformation("应用正在关闭...");
                await trayApp.StopAsync();
            });
            
            // 9. 启动主应用
            await trayApp.StartAsync(appLifetime.ApplicationStopping);

            // Keeps the mutex object reachable until the tray app returns. Without this the
            // collector could finalize it earlier and release the name, letting a later launch
            // believe it is the first instance.
            GC.KeepAlive(mutex);
        }
        
        /// <summary>
        /// Only adds registrations; nothing is constructed until the host is built and the services
        /// are resolved.
        /// </summary>
        internal static void ConfigureServices(IHostBuilder builder)
        {
            builder.ConfigureServices((context, services) =>
            {
                // 注册配置
                var configuration = new ConfigurationBuilder()
                    .SetBasePath(AppDomain.CurrentDomain.BaseDirectory)
                    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                    .AddEnvironmentVariables()
                    .Build();
                
                // Configuration is built by hand from appsettings.json in the executable's
                // directory (optional, reloaded on change), with environment variables layered on
                // top, so a variable overrides a file key of the same name.
                services.AddSingleton<IConfiguration>(configuration);
                
                // 添加日志服务
                var logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                
                // 使用 Serilog 进行日志记录（保留最近30天的日志）
                services.AddLogging(configure =>
                {
                    // Clearing the defaults first means output goes to exactly the console, debug
                    // and file sinks, plus the remote provider that Main adds later.
                    configure.ClearProviders();
                    configure.AddConsole();
                    configure.AddDebug();
                    
                    // 使用 Serilog 进行文件日志记录
                    var logFilePath = Path.Combine(logPath, "printscan-.log");
                    // With daily rolling, Serilog puts the date into the printscan-.log name,
                    // giving one file per day, and keeps 30 files. Since rollOnFileSizeLimit is
                    // false, a file that reaches 1 GB stops being written until the next day's
                    // file starts.
                    var serilogLogger = new LoggerConfiguration()
                        .MinimumLevel.Information()
                        .WriteTo.File(
                            logFilePath,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level}] {Message}{NewLine}{Exception}",
                            rollingInterval: RollingInterval.Day,
                            retainedFileCountLimit: 30, // 保留最近30天的日志文件
                            fileSizeLimitBytes: 1024 * 1024 * 1024, // 每个日志文件最大1GB
                            rollOnFileSizeLimit: false, // 禁用按大小滚动
                            encoding: System.Text.Encoding.UTF8
                        )
                        .CreateLogger();
                    
                    // dispose: true hands ownership of the Serilog logger to the logging provider,
                    // which flushes and closes the file when it is disposed.
                    configure.AddSerilog(serilogLogger, dispose: true);
                    configure.SetMinimumLevel(LogLevel.Information);
                });
                
                // 注册服务
                services.AddHttpClient();
                // Every service is a singleton, so each type or interface resolves to one shared
                // instance for the life of the process.
                services.AddSingleton<LogReportService>();
                services.AddSingleton<RemoteLogLoggerProvider>();
                services.AddSingleton<IHttpService, HttpService>();
                services.AddSingleton<IImageProcessingService, ImageProcessingService>();
                services.AddSingleton<EnvironmentChecker>();
                services.AddSingleton<IActivateNotifier, ActivateNotifier>();
                
                services.AddSingleton<IPrintService, PrintService>();

                services.AddSingleton<IScanService, ScanService>();

                // Binds the device abstractions to their concrete implementations; changing the
                // platform or scanner backend means changing these two registrations.
                services.AddSingleton<IPrintDevice, WindowsPrintDevice>();
                services.AddSingleton<IScanDevice, Naps2ScanDevice>();

                services.AddSingleton<PrintScanController>();

                // 注册 HTTP 协议服务（用于监听本地端口）
                services.AddSingleton<HttpServer>();

                // 自动更新服务
                services.AddSingleton<IUpdateService, UpdateService>();
            });
        }
    }
}
