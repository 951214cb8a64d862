using System;
using System.Collections.Generic;
using Telvoro.Pos.Core.Http;

namespace Telvoro.Pos.Core.Print
{
    /// <summary>
    /// 组装打印层：建 PrinterService，把 DeviceBridge 各出口、自动打印开关、厨打与杯贴派发、
    /// 行业读取和设备配置同步口全部接上，再按当前配置同步一次。主机、单机与副机都要调用。
    /// </summary>
    public static class PrintBootstrap
    {
        /// <param name="installedPrinters">本机打印队列（缺省通道据此认出队列名）。</param>
        /// <param name="configGet">实时读 config 表。</param>
        /// <param name="categoryOfBarcode">条码 → 商品分类（厨打 / 杯贴按分类路由）。</param>
        /// <param name="channelFactory">打印机名 → 通道；null 用缺省通道。</param>
        /// <param name="kitchenChannelFactory">厨打通道；null（或返回 null）用网口 9100。</param>
        /// <param name="industry">当前行业（retail 不出杯贴）。</param>
        public static PrinterService Assemble(List<string> installedPrinters, Func<string, string> configGet,
                                              Func<string, string> categoryOfBarcode, Func<string, IPrinterChannel> channelFactory,
                                              Func<KitchenPrinter, IPrinterChannel> kitchenChannelFactory, Func<string> industry)
        {
            Func<string, IPrinterChannel> channels = channelFactory ?? (name => PrinterChannels.Open(name, installedPrinters));
            PrinterService svc = new PrinterService(configGet, categoryOfBarcode, channels, kitchenChannelFactory);

            // Receipts and the drawer go through the print queue, so a slave's UI thread or an
            // HTTP handler never waits on the printer and a printer fault never reaches them.
            DeviceBridge.PrintReceiptSink = r => PrintQueue.Post(() => svc.PrintReceipt(r));
            DeviceBridge.OpenDrawerSink = () => PrintQueue.Post(svc.OpenDrawer);
            DeviceBridge.TestPrintSink = svc.TestPrint;
            DeviceBridge.PrintLabelSink = svc.PrintLabel;
            DeviceBridge.PrintLabelTplSink = svc.PrintLabelTpl;
            DeviceBridge.PrintLabelBatchSink = svc.PrintLabelBatch;
            DeviceBridge.TestCupStickerSink = svc.TestCup;
            DeviceBridge.AutoPrintProvider = () => !"0".Equals((configGet("print_auto") ?? "").Trim());
            KitchenPrint.DispatchSink = svc.DispatchKitchen;
            CupStickerPrint.DispatchSink = svc.DispatchCup;
            CupStickerPrint.IndustryProvider = industry;
            DeviceConfigBridge.Sink = svc.Configure;

            DeviceConfigBridge.SyncWith(configGet);
            return svc;
        }
    }
}
