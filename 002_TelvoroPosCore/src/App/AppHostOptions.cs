using System;
using System.Collections.Generic;
using Telvoro.Pos.Core.Print;

namespace Telvoro.Pos.Core.App
{
    /// <summary>
    /// AppHost 启动参数：只带 UI 无关的数据，让 AppHost 可在单测/无窗口环境直接构造。
    /// </summary>
    public sealed class AppHostOptions
    {
        /// <summary>DB 文件所在目录。</summary>
        public string DataDir { get; set; }

        /// <summary>API 端口；&lt;= 0 时取 DB 里配置的端口。</summary>
        public int Port { get; set; }

        /// <summary>本机已装打印机（null 时自动枚举）。</summary>
        public List<string> InstalledPrinters { get; set; }

        /// <summary>
        /// 打印通道工厂；测试可注入此工厂，全程不碰真打印机。
        /// </summary>
        public Func<string, IPrinterChannel> ChannelFactory { get; set; }

        /// <summary>
        /// 厨房打印通道工厂；测试可注入此工厂，全程不碰真打印机。
        /// </summary>
        public Func<KitchenPrinter, IPrinterChannel> KitchenChannelFactory { get; set; }

        /// <summary>
        /// 机器码首次计算用的硬件指纹探针（null = 取 WindowsFingerprint.Collect）。
        /// </summary>
        public Func<string> DevicePartsProbe { get; set; }

        /// <summary>
        /// 是否启动自动备份服务；默认 false。副机下自动跳过。
        /// </summary>
        public bool AutoBackupEnabled { get; set; }
        /// <summary>是否启动云中继（测试/无外网环境可关闭）。</summary>
        public bool CloudEnabled { get; set; } = true;
    }
}
