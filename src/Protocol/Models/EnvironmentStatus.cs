using PrintScan.Client.Models;

namespace PrintScan.Client.Protocol.Models
{
    /// <summary>
    /// 环境状态
    /// </summary>
    public class EnvironmentStatus
    {
        /// <summary>
        /// SumatraPDF 是否可用（打印引擎）
        /// </summary>
        public bool SumatraPdfAvailable { get; set; }

        /// <summary>
        /// TWAIN 驱动是否可用（Windows 自带，始终为 true）
        /// </summary>
        public bool TwainDllAvailable { get; set; }

        /// <summary>
        /// WIA 服务是否可用（Windows 自带，始终为 true）
        /// </summary>
        public bool WiaServiceAvailable { get; set; }

        /// <summary>
        /// 当前使用的扫描驱动
        /// </summary>
        public string CurrentScanDriver { get; set; } = "None";

        /// <summary>
        /// 环境是否就绪
        /// </summary>
        public bool IsReady { get; set; }
    }
}
