/*
 * Computes the local license state from values kept in a key-value store: device fingerprint, shop
 * info, stored license code, trial start, application time and revocation flag, each under its own
 * config key. Status reads these afresh on every call, re-verifies the stored code through
 * StoredLicense and Verify, and picks one status by precedence: revoked, expired license, valid
 * license, trial, expired trial. Activate, MarkRevoked, AlignTrialStart and the other setters only
 * write keys and leave the result to Status, which Activate returns fresh. Time comes from the
 * injected clock, so day counting and expiry checks all follow it.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Pay;

namespace Telvoro.Pos.Core.License
{
    /// <summary>
    /// 本机授权：状态存在 config 表（经 <see cref="IKvStore"/>），每次 <see cref="Status"/> 都按存值现算，
    /// 存着的授权码每次重新验签。新库先试用 <see cref="TrialDays"/> 天。
    /// 授权码 / 重置码 = base64(载荷 JSON) + "." + base64(签名)，签名为 RSA-SHA256（PKCS#1 v1.5），
    /// 用内置公钥验证；载荷：machineCode、kind（DATED / PERPETUAL / RESET）、expireAt（yyyy-MM-dd）、
    /// maxDevices、shopName、phone。
    /// </summary>
    public class LicenseService
    {
        /// <summary>试用天数。</summary>
        public const int TrialDays = 15;

        /// <summary>
        /// Config keys. KRevoked holds "1" or "0", KTrialStart an epoch-millisecond number as
        /// invariant text, and KAppliedAt an IsoNow string.
        /// </summary>
        private const string KDeviceParts = "license_device_parts";
        private const string KShopName = "license_shop_name";
        private const string KPhone = "license_phone";
        private const string KCode = "license_code";
        private const string KTrialStart = "license_trial_start";
        private const string KAppliedAt = "license_applied_at";
        private const string KRevoked = "license_revoked";
        private const string KRevokeReason = "license_revoke_reason";

        /// <summary>
        /// Milliseconds in one day; day counts divide elapsed milliseconds by it and drop the
        /// remainder.
        /// </summary>
        private const long DayMs = 24L * 3600 * 1000;
        private const string IsoFormat = "yyyy-MM-ddTHH:mm:ss.fff";

        private readonly IKvStore _kv;
        /// <summary>
        /// Clock returning epoch milliseconds; trial counting and expiry checks both read it.
        /// </summary>
        private readonly Func<long> _nowMs;
        private readonly string _publicKeyB64;

        /// <summary>用内置公钥 <see cref="LicenseKeys.PublicKeyB64"/>。</summary>
        public LicenseService(IKvStore kv, Func<long> nowMs)
            : this(kv, nowMs, LicenseKeys.PublicKeyB64)
        {
        }

        public LicenseService(IKvStore kv, Func<long> nowMs, string publicKeyB64)
        {
            _kv = kv;
            _nowMs = nowMs;
            _publicKeyB64 = publicKeyB64;
        }

        /// <summary>读 kv；缺失返回 null。</summary>
        public string Get(string key)
        {
            return _kv.Get(key);
        }

        /// <summary>设备指纹只在尚未保存时落库（机器码由它算出，之后不再变）。</summary>
        public void EnsureDeviceParts(string parts)
        {
            // Missing or empty counts as unsaved; storing "" for a null argument leaves the key
            // empty, so a later call can still set it.
            if (string.IsNullOrEmpty(Get(KDeviceParts)))
            {
                _kv.Put(KDeviceParts, parts ?? "");
            }
        }

        /// <summary>本机机器码；没有设备指纹时为 ""。</summary>
        public string MachineCode()
        {
            // The stored fingerprint is hashed as a single part. An empty or blank one gives "",
            // and MachineCode.Same never matches "", so no license or reset code is accepted for
            // this machine then.
            return global::Telvoro.Pos.Core.License.MachineCode.Of(new[] { Get(KDeviceParts) ?? "" });
        }

        /// <summary>按存值现算当前状态。</summary>
        public LicenseSnapshot Status()
        {
            long now = _nowMs();
            string mc = MachineCode();
            // TrialStart may write now as the origin on a first read. Example: 36 hours after the
            // origin, 129,600,000 ms / 86,400,000 = 1 used day; a start later than now (clock set
            // back) clamps to 0.
            long used = Math.Max(0, now - TrialStart(now)) / DayMs;
            LicenseSnapshot s = new LicenseSnapshot();
            s.MachineCode = mc;
            s.UsedDays = (int)Math.Min(used, int.MaxValue);
            // Computed even when licensed, and it stays at 0 once 15 or more days are used.
            // Example: 1 used day leaves 14.
            s.TrialDaysLeft = (int)Math.Max(0, TrialDays - used);
            s.AppliedAt = Get(KAppliedAt) ?? "";
            s.ShopName = Get(KShopName) ?? "";
            s.Phone = Get(KPhone) ?? "";

            // Null when no code is stored, the signature fails, the kind is not DATED or
            // PERPETUAL, or the code belongs to another machine; the snapshot then has no license
            // fields and falls through to the trial branches.
            JObject code = StoredLicense(mc);
            if (code != null)
            {
                s.Perpetual = Kind(code) == "PERPETUAL";
                s.ExpireAt = s.Perpetual ? "" : Text(code, "expireAt");
                int devices;
                // A missing or unparseable maxDevices gives 0, which the SiteDevices rule below
                // carries into SiteDevices while licensed, meaning no limit.
                s.MaxDevices = int.TryParse(Text(code, "maxDevices"), out devices) ? devices : 0;
                // License values win over the locally saved shop name and phone, but only when
                // they are non-empty.
                if (Text(code, "shopName").Length > 0) s.ShopName = Text(code, "shopName");
                if (Text(code, "phone").Length > 0) s.Phone = Text(code, "phone");
            }

            // Revocation is checked first, so the revoked flag overrides even a valid code and any
            // remaining trial days.
            if ("1" == Get(KRevoked))
            {
                s.Status = LicenseStatus.REVOKED;
                string reason = Get(KRevokeReason) ?? "";
                s.Message = reason.Length > 0 ? reason : "服务商终止";
            }
            else if (code != null && Expired(code, now))
            {
                // An expired license never falls back to the trial, even when trial days remain.
                s.Status = LicenseStatus.LICENSED_EXPIRED;
                s.Message = "授权已于 " + s.ExpireAt + " 到期。";
            }
            else if (code != null)
            {
                s.Status = LicenseStatus.LICENSED;
                s.Message = s.Perpetual ? "已授权（永久）。" : "已授权，有效期至 " + s.ExpireAt + "。";
            }
            else if (s.TrialDaysLeft > 0)
            {
                s.Status = LicenseStatus.TRIAL;
                s.Message = "试用中，剩余 " + s.TrialDaysLeft + " 天。";
            }
            else
            {
                s.Status = LicenseStatus.TRIAL_EXPIRED;
                s.Message = "试用期（" + TrialDays + " 天）已结束。";
            }
            // 授权中按授权设备数；试用不限；不可用时只留主机
            s.SiteDevices = s.Status == LicenseStatus.LICENSED ? s.MaxDevices
                : s.Status == LicenseStatus.TRIAL ? 0 : 1;
            return s;
        }

        /// <summary>激活：验签、核对本机、未到期才保存，并解除吊销；不通过抛 <see cref="LicenseException"/>。</summary>
        public LicenseSnapshot Activate(string code)
        {
            // Trimmed before verifying and before comparing with the stored code, which was itself
            // saved trimmed.
            code = (code ?? "").Trim();
            JObject payload = Verify(code);
            string kind = payload == null ? "" : Kind(payload);
            if (kind != "DATED" && kind != "PERPETUAL")
            {
                throw new LicenseException("授权码无效");
            }
            if (!global::Telvoro.Pos.Core.License.MachineCode.Same(Text(payload, "machineCode"), MachineCode()))
            {
                throw new LicenseException("授权码不属于本机");
            }
            // Only the exact code that was revoked is refused; a different valid code lifts the
            // revocation below.
            if ("1" == Get(KRevoked) && code == Get(KCode))
            {
                throw new LicenseException("该授权已被服务商终止");
            }
            if (Expired(payload, _nowMs()))
            {
                throw new LicenseException("授权码已于 " + Text(payload, "expireAt") + " 到期");
            }
            // The code is stored and the flags cleared; Status then re-verifies it from the store.
            _kv.Put(KCode, code);
            _kv.Put(KRevoked, "0");
            _kv.Put(KRevokeReason, "");
            return Status();
        }

        /// <summary>对齐试用原点到注册机首次见到本机的时间：只会往前移。</summary>
        public void AlignTrialStart(long serverFirstSeenMs)
        {
            if (serverFirstSeenMs <= 0)
            {
                return;
            }
            // TrialStart may first record now as the origin. The new value is stored only if
            // earlier, so the trial can only shrink; zero or negative times were already ignored
            // above.
            if (serverFirstSeenMs < TrialStart(_nowMs()))
            {
                _kv.Put(KTrialStart, serverFirstSeenMs.ToString(CultureInfo.InvariantCulture));
            }
        }

        public void SaveShopInfo(string shopName, string phone)
        {
            _kv.Put(KShopName, shopName ?? "");
            _kv.Put(KPhone, phone ?? "");
        }

        /// <summary>记下提交注册申请的时间。</summary>
        public void MarkApplied()
        {
            // Overwrites any earlier time, so AppliedAt shows the latest application.
            _kv.Put(KAppliedAt, IsoNow(_nowMs()));
        }

        /// <summary>服务商吊销：之后状态为 REVOKED，直到激活新的授权码。</summary>
        public void MarkRevoked(string reason)
        {
            // Stays set until Activate stores a different valid code and resets the flag to "0".
            _kv.Put(KRevoked, "1");
            _kv.Put(KRevokeReason, reason ?? "");
        }

        /// <summary>校验服务商签发给本机的重置码；不通过抛 <see cref="LicenseException"/>。</summary>
        public void VerifyResetCode(string code)
        {
            JObject payload = Verify((code ?? "").Trim());
            if (payload == null || Kind(payload) != "RESET")
            {
                throw new LicenseException("重置码无效");
            }
            if (!global::Telvoro.Pos.Core.License.MachineCode.Same(Text(payload, "machineCode"), MachineCode()))
            {
                throw new LicenseException("重置码不属于本机");
            }
            // An empty expireAt means the reset code never expires. A present one is checked like
            // a DATED license, and an unparseable one counts as expired.
            if (Text(payload, "expireAt").Length > 0 && Expired(payload, _nowMs()))
            {
                throw new LicenseException("重置码已过期");
            }
        }

        /// <summary>当前允许同时在线的设备数（含主机），&lt;1 = 不限。</summary>
        public int SiteDevicesNow()
        {
            // Computes a full Status, which may record the trial origin on a first call.
            return Status().SiteDevices;
        }

        /// <summary>epoch 毫秒 → 本地时间 yyyy-MM-ddTHH:mm:ss.fff（与 Seeder.Now 同格式）。</summary>
        public static string IsoNow(long epochMs)
        {
            // Uses the machine's local time zone, so the text carries no offset.
            return DateTimeOffset.FromUnixTimeMilliseconds(epochMs).LocalDateTime
                .ToString(IsoFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>本地时间 yyyy-MM-ddTHH:mm:ss.fff → epoch 毫秒；无法解析返回 -1。</summary>
        public static long ParseDateTime(string text)
        {
            DateTime t;
            // Only the exact IsoFormat pattern is accepted, and the parsed time is taken as local,
            // mirroring IsoNow.
            if (!DateTime.TryParseExact((text ?? "").Trim(), IsoFormat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal, out t))
            {
                return -1;
            }
            return new DateTimeOffset(t).ToUnixTimeMilliseconds();
        }

        /// <summary>试用原点（epoch 毫秒）；新库首次读取时记为 now。</summary>
        private long TrialStart(long now)
        {
            long start;
            // A missing, non-numeric, zero or negative value counts as unset.
            if (long.TryParse(Get(KTrialStart), NumberStyles.Integer, CultureInfo.InvariantCulture, out start) && start > 0)
            {
                return start;
            }
            // A read with no valid origin writes one, so the first Status call on a new store
            // starts the trial.
            _kv.Put(KTrialStart, now.ToString(CultureInfo.InvariantCulture));
            return now;
        }

        /// <summary>存着的授权码：验签通过且属于本机才算，否则 null。</summary>
        private JObject StoredLicense(string mc)
        {
            // A missing key also yields null, since Verify treats null as "" and "" has no dot.
            JObject payload = Verify(Get(KCode));
            if (payload == null) return null;
            string kind = Kind(payload);
            if (kind != "DATED" && kind != "PERPETUAL") return null;
            if (!global::Telvoro.Pos.Core.License.MachineCode.Same(Text(payload, "machineCode"), mc)) return null;
            return payload;
        }

        /// <summary>DATED 按日期比较：到期当天仍有效；日期读不出按已到期。</summary>
        private static bool Expired(JObject payload, long now)
        {
            // Perpetual codes never expire; RESET codes reach the date check just like DATED ones.
            if (Kind(payload) == "PERPETUAL") return false;
            DateTime d;
            // Parsed with the invariant culture; any time part is dropped by .Date below.
            if (!DateTime.TryParse(Text(payload, "expireAt"), CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            {
                return true;
            }
            // Compared with today's local date: a code whose expireAt equals today is still valid,
            // and it counts as expired from the next day on.
            return d.Date < DateTimeOffset.FromUnixTimeMilliseconds(now).LocalDateTime.Date;
        }

        private static string Kind(JObject payload)
        {
            // Upper-cased, so a payload kind of "dated" matches DATED.
            return Text(payload, "kind").ToUpperInvariant();
        }

        private static string Text(JObject o, string field)
        {
            JToken t = o[field];
            // Trims the text, unlike LicenseInfo.Str; missing or null fields give "".
            return t == null || t.Type == JTokenType.Null ? "" : t.ToString().Trim();
        }

        /// <summary>验签并解析载荷；格式不对或签名不符返回 null。</summary>
        private JObject Verify(string code)
        {
            try
            {
                string[] parts = (code ?? "").Split('.');
                // Exactly one dot is required, separating payload from signature.
                if (parts.Length != 2) return null;
                byte[] payload = FromBase64(parts[0]);
                byte[] signature = FromBase64(parts[1]);
                using (RSA rsa = RSA.Create())
                {
                    // The public key is decoded and imported anew on every call.
                    rsa.ImportParameters(PublicKey(_publicKeyB64));
                    // The signature covers the raw payload bytes, before any JSON parsing.
                    if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    {
                        return null;
                    }
                }
                // Parsed only after the signature matches; payload JSON that is not an object
                // throws and becomes null below.
                return JObject.Parse(Encoding.UTF8.GetString(payload));
            }
            catch (Exception)
            {
                // Bad base64, an unreadable key and a parse error all end as null, so callers
                // cannot tell a malformed code from one with a wrong signature.
                return null;
            }
        }

        /// <summary>标准或 URL 安全的 base64，补齐 '='。</summary>
        private static byte[] FromBase64(string s)
        {
            // Maps the URL-safe alphabet back to + and /. Padding example: a 6-character string
            // gets two '=' to reach 8.
            s = s.Trim().Replace('-', '+').Replace('_', '/');
            while (s.Length % 4 != 0) s += "=";
            return Convert.FromBase64String(s);
        }

        /// <summary>X.509 SubjectPublicKeyInfo（DER）→ RSA 模数与指数。</summary>
        private static RSAParameters PublicKey(string b64)
        {
            byte[] der = Convert.FromBase64String(b64);
            int p = 0;
            // Each RsaPem.Read call is given the DER tag shown beside it. Its returned length is
            // used only for the AlgorithmIdentifier, whose body is skipped by adding that length
            // to p.
            RsaPem.Read(der, ref p, 0x30);                 // SubjectPublicKeyInfo
            int algorithm = RsaPem.Read(der, ref p, 0x30); // AlgorithmIdentifier（rsaEncryption），跳过
            p += algorithm;
            RsaPem.Read(der, ref p, 0x03);                 // BIT STRING
            p++;                                           // 未用位数
            RsaPem.Read(der, ref p, 0x30);                 // RSAPublicKey
            RSAParameters k = new RSAParameters();
            // Modulus is read before exponent, following the order of the RSAPublicKey sequence.
            k.Modulus = RsaPem.Int(der, ref p);
            k.Exponent = RsaPem.Int(der, ref p);
            return k;
        }
    }
}
