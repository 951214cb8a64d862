/*
 * Declares the storage contracts for licensing. IKvStore is a plain string key-value store that
 * LicenseService reads, and AppHost backs it with DbKvStore over the SQLite database.
 * ILicenseRepository combines local state changes, which return the updated LicenseInfo, with
 * remote operations that take an explicit server URL and machine code and throw when the network
 * or parsing fails. LicenseConfig names the key under which the server address is stored, and
 * gives the address used when none is stored.
 */
using System.Collections.Generic;
using Telvoro.Pos.Core.Db;

namespace Telvoro.Pos.Core.License
{
    /// <summary>
    /// 本地键值接口。生产实现 <see cref="DbKvStore"/> 把 license_* 键落 SQLite；
    /// 离线单测可用进程内存字典。
    /// </summary>
    public interface IKvStore
    {
        /// <summary>键缺失时返回 null。</summary>
        string Get(string key);

        /// <summary>
        /// Keys used with this store elsewhere in the document include license_device_parts,
        /// license_shop_name and license_phone, and LicenseConfig.KServerUrl names the key for the
        /// server address.
        /// </summary>
        void Put(string key, string value);
    }

    /// <summary>
    /// 授权仓储：本地状态 + 远端续期、激活、申请与反馈。远端调用失败时实现抛异常。
    /// </summary>
    public interface ILicenseRepository
    {
        /// <summary>本地授权状态。</summary>
        LicenseInfo Status();

        /// <summary>用激活码激活。</summary>
        LicenseInfo Activate(string code);

        /// <summary>对齐试用期时间原点。</summary>
        LicenseInfo AlignTrialStart(long serverFirstSeenMs);

        /// <summary>远端吊销生效后更新本机状态。</summary>
        LicenseInfo RemoteRevoke(string machineCode, string reason);

        /// <summary>本地保存店铺信息。</summary>
        LicenseInfo SaveShopInfo(string shopName, string phone);

        /// <summary>远端状态（网络/解析失败抛异常）。</summary>
        RemoteLicenseInfo RemoteStatus(string serverUrl, string machineCode);

        /// <summary>
        /// 设置授权服务器地址并本地持久化。
        /// </summary>
        LicenseInfo SetServerUrl(string serverUrl);

        /// <summary>
        /// 用重置码强制重置密码。
        /// </summary>
        void ForceResetPassword(string username, string code, string newPassword);

        // ---- 申请开通 / 重置 / 意见反馈 ----

        /// <summary>
        /// 提交开通申请。
        /// </summary>
        RemoteLicenseInfo Apply(string serverUrl, string shopName, string phone, string machineCode,
                                string deviceInfo, string versionName);

        /// <summary>提交重置申请，返回状态串。</summary>
        string ResetRequest(string serverUrl, string shopName, string phone, string machineCode);

        /// <summary>查询已提交的重置申请状态。</summary>
        RemoteResetStatus QueryResetStatus(string serverUrl, string machineCode);

        /// <summary>核准后提交重置码确认重置。</summary>
        void ResetConfirm(string serverUrl, string machineCode, string resetCode);

        /// <summary>提交意见反馈。</summary>
        string SubmitFeedback(string serverUrl, string shopName, string phone, string machineCode, string text);

        /// <summary>查询自己提交的意见与回复。</summary>
        List<RemoteFeedbackItem> MyFeedback(string serverUrl, string machineCode);

        /// <summary>标记回复已读。</summary>
        void FeedbackSeen(string serverUrl, string machineCode);
    }

    /// <summary>授权配置常量。</summary>
    public static class LicenseConfig
    {
        /// <summary>授权服务器地址的配置键名。</summary>
        public const string KServerUrl = "license_server";

        /// <summary>默认授权服务器地址。</summary>
        public const string DefaultServerUrl = "http://license-server.example";

    }
}
