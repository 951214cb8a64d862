/*
 * Tracks which devices hold a seat, keyed by a string from KeyOf and mapped to the millisecond
 * time each was last seen. Handle refreshes a seat that is still inside the five-minute window,
 * and claims a new one only when the caller allows it and room remains. OnlineCount and Snapshot
 * purge stale seats before answering. The clock is injectable so tests can move time forward
 * without waiting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 设备席位注册表（单一权威）：/health 与 /pos/role 共用，返回 serverDeviceCount +
    /// POST /pos/role 返回 200/409。
    /// </summary>
    public sealed class DeviceSlots
    {
        /// <summary>席位存活窗口（5 分钟）。</summary>
        public const long TimeoutMs = 300000L;

        /// <summary>席位登记结果。</summary>
        public enum Outcome
        {
            /// <summary>无设备标识，或不允许占位。</summary>
            Skip,

            /// <summary>本机已在册——刷新时间。</summary>
            Touched,

            /// <summary>新占一个席位。</summary>
            Claimed,

            /// <summary>席位已被他机占满。</summary>
            Denied,
        }

        /// <summary>
        /// Maps each key to its last-seen Unix milliseconds as read from _clock.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _slots = new ConcurrentDictionary<string, long>();
        private readonly Func<long> _clock;

        /// <summary>生产用：系统时钟。</summary>
        public DeviceSlots() : this(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) { }

        /// <summary>测试用：注入时钟。</summary>
        public DeviceSlots(Func<long> clock)
        {
            _clock = clock;
        }

        /// <summary>
        /// 按设备标识登记席位。mayClaim 由调用方按角色语义给定
        /// （/pos/role 传守护状态，/health 传 false）。
        /// </summary>
        public Outcome Handle(string key, bool mayClaim, int quota)
        {
            if (string.IsNullOrEmpty(key) || quota < 1) return Outcome.Skip;
            long now = _clock();
            long last;
            // An entry older than the window is not refreshed here; it falls through and must be
            // claimed again.
            if (_slots.TryGetValue(key, out last) && last >= now - TimeoutMs)
            {
                _slots[key] = now; // 已在册：刷新被动读也算的活跃时间戳
                return Outcome.Touched;
            }
            // With mayClaim false, an expired entry stays in the map until a later purge.
            if (!mayClaim) return Outcome.Skip;
            Purge(now);
            // 机本身就是一个 POS：终端这侧的槽位要留给本机，远程机不能把它挤掉
            if (_slots.Count >= quota - 1) return Outcome.Denied;
            _slots[key] = now;
            return Outcome.Claimed;
        }

        /// <summary>近期在册设备数（POS + 终端）。</summary>
        public int OnlineCount()
        {
            Purge(_clock());
            return _slots.Count;
        }

        /// <summary>终端主动下线。</summary>
        public bool Release(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            long last;
            // Returns false when the key was not present.
            return _slots.TryRemove(key, out last);
        }

        /// <summary>活跃席位快照（测试/本机查询用）。</summary>
        public IDictionary<string, long> Snapshot()
        {
            Purge(_clock());
            return new Dictionary<string, long>(_slots);
        }

        /// <summary>静态键生成口径：优先 MC，其次 remoteIp。</summary>
        public static string KeyOf(string remoteIp, string deviceMc)
        {
            // A blank MC falls back to the IP. If both are blank the key is "ip:", which is
            // non-empty and so still gets a seat in Handle.
            string mc = deviceMc == null ? "" : deviceMc.Trim();
            if (mc.Length > 0) return "mc:" + mc;
            string ip = remoteIp == null ? "" : remoteIp.Trim();
            return "ip:" + ip;
        }

        private void Purge(long now)
        {
            long min = now - TimeoutMs;
            foreach (KeyValuePair<string, long> kv in _slots)
            {
                if (kv.Value < min)
                    ((ICollection<KeyValuePair<string, long>>)_slots).Remove(kv);
            }
        }
    }
}
