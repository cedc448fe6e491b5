/*
 * Turns incoming requests from the host into calls on the print, scan, device and environment
 * services, wrapping each outcome in an ApiResponse returned as object. GetDevices gathers
 * printers, scanners and a fresh environment check into one DeviceInfo. Print and Scan await their
 * service and map its result to success data or an error message. Apart from Ping, every handler
 * catches any exception, logs it and returns ApiResponse.Error with the exception's message.
 * Failures therefore reach the host as responses rather than as thrown errors.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PrintScan.Client.Protocol.Models;
using PrintScan.Client.Models;
using PrintScan.Client.Services;
using PrintScan.Client.Devices;
using PrintScan.Client.Platforms.Windows;

namespace PrintScan.Client.Protocol.Controllers
{
    /// <summary>
    /// 打印扫描控制器
    /// 处理来自 Host 的各种指令请求
    /// </summary>
    public class PrintScanController
    {
        private readonly ILogger<PrintScanController> _logger;
        private readonly IPrintService _printService;
        private readonly IScanService _scanService;
        private readonly IPrintDevice _printDevice;
        private readonly IScanDevice _scanDevice;
        private readonly EnvironmentChecker _envChecker;

        /// <summary>
        /// Stores each dependency as given; the handlers use them inside try blocks, so a call on
        /// any of them that throws becomes an error response.
        /// </summary>
        public PrintScanController(
            ILogger<PrintScanController> logger,
            IPrintService printService,
            IScanService scanService,
            IPrintDevice printDevice,
            IScanDevice scanDevice,
            EnvironmentChecker envChecker)
        {
            _logger = logger;
            _printService = printService;
            _scanService = scanService;
            _printDevice = printDevice;
            _scanDevice = scanDevice;
            _envChecker = envChecker;
        }

        /// <summary>
        /// 处理 PING 请求（保活/健康检查）
        /// </summary>
        public object Ping()
        {
            // No dependency is touched, so this answers even when devices or services are
            // unavailable.
            return ApiResponse.Ok();
        }

        /// <summary>
        /// 处理获取设备信息请求
        /// </summary>
        public object GetDevices()
        {
            try
            {
                _logger.LogInformation("收到获取设备信息请求");

                var printers = _printDevice.GetPrinters();
                var scanners = _scanDevice.GetScanners();
                // Runs a full file-system check, with its logging, on every request rather than
                // reusing an earlier result.
                var envCheck = _envChecker.CheckEnvironment();

                // Only the executable check and the scan driver name come from live calls. The
                // TWAIN and WIA flags are fixed at true, so a client sees them as available
                // whatever the machine has.
                var envStatus = new EnvironmentStatus
                {
                    SumatraPdfAvailable = envCheck.SumatraPdfExists,
                    TwainDllAvailable = true,  // Windows 自带，无需检查
                    WiaServiceAvailable = true,  // Windows 自带，无需检查
                    CurrentScanDriver = _scanDevice.GetCurrentScanDriver(),
                    IsReady = envCheck.IsReady
                };

                var data = new DeviceInfo
                {
                    Printers = printers,
                    Scanners = scanners,
                    Environment = envStatus
                };

                return ApiResponse.Ok(data: data);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取设备信息失败");
                return ApiResponse.Error(ex.Message);
            }
        }

        /// <summary>
        /// 处理打印请求
        /// 注意返回类型需要是动态的，以适配不同的情况
        /// </summary>
        public async Task<object> Print(PrintJob job)
        {
            try
            {
                // A null job fails here with a NullReferenceException, which the catch below turns
                // into an error response.
                _logger.LogInformation("收到打印请求: {JobId}", job.JobId);
                
                var result = await _printService.PrintAsync(job);
                
                if (result.Success)
                {
                    // The anonymous payload carries the request's job id alongside the page count
                    // and completion time reported by the print service.
                    return ApiResponse.Ok(
                        message: "打印成功",
                        data: new { job.JobId, result.PageCount, result.CompletedAt }
                    );
                }
                else
                {
                    // Falls back to a fixed message when the service reports failure without one,
                    // so the error text passed on is never null.
                    return ApiResponse.Error(result.ErrorMessage ?? "打印失败");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "打印请求处理失败");
                return ApiResponse.Error(ex.Message);
            }
        }

        /// <summary>
        /// 处理扫描请求
        /// 注意返回类型需要是动态的，以适配不同的情况
        /// </summary>
        public async Task<object> Scan(ScanJob job)
        {
            try
            {
                _logger.LogInformation("收到扫描请求: {JobId}", job.JobId);
                
                var result = await _scanService.ScanAsync(job);
                
                if (result.Success)
                {
                    // Same shape as Print, but the payload carries FileId and FileUrl from the
                    // scan result instead of a page count.
                    return ApiResponse.Ok(
                        message: "扫描成功",
                        data: new { job.JobId, result.FileId, result.FileUrl, result.CompletedAt }
                    );
                }
                else
                {
                    // Same fallback as Print: a failed scan without its own message still yields a
                    // non-null error text.
                    return ApiResponse.Error(result.ErrorMessage ?? "扫描失败");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "扫描请求处理失败");
                // Any exception from the scan service ends here; the error response holds only the
                // exception message, while the job id appears only in the earlier log line.
                return ApiResponse.Error(ex.Message);
            }
        }
    }
}
