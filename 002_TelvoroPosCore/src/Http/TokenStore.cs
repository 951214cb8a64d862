/*
 * Keeps authentication state in memory: one fixed service token, login sessions keyed by random
 * tokens, and login failure counters per key. Sessions stay until Revoke, and failure states stay
 * until RecordSuccess; nothing in this class expires them. Both maps are concurrent, and each
 * FailState is locked on its own so its count and block time change together. The clock is
 * injected as a millisecond function, so blocking follows whatever time source the caller
 * supplies.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 内存 token 仓库：服务 token（本进程客户端用，不吊销、无登录态）+ 登录会话 + 登录限速（用户 + IP）。
    /// </summary>
    public sealed class TokenStore
    {
        /// <summary>连续失败多少次后限速。</summary>
        public const int MaxLoginFails = 5;

        /// <summary>限速时长（60 秒）。</summary>
        public const long LoginBlockMs = 60000L;

        /// <summary>登录会话。</summary>
        public sealed class Session
        {
            public Session(string username, string role, ISet<string> permissions)
            {
                Username = username;
                Role = role;
                Permissions = permissions;
            }

            /// <summary>用户名。</summary>
            public string Username { get; private set; }

            /// <summary>角色名。</summary>
            public string Role { get; private set; }

            /// <summary>登录时的权限点集合。</summary>
            public ISet<string> Permissions { get; private set; }
        }

        private sealed class FailState
        {
            /// <summary>
            /// Count is the number of failures since the last block began. BlockedUntil is a value
            /// of the injected clock in milliseconds.
            /// </summary>
            public int Count;
            public long BlockedUntil;
        }

        private readonly Func<long> _clockMs;
        private readonly ConcurrentDictionary<string, Session> _sessions = new ConcurrentDictionary<string, Session>();
        private readonly ConcurrentDictionary<string, FailState> _fails = new ConcurrentDictionary<string, FailState>();

        /// <summary>serviceToken 为 null 时随机生成。</summary>
        public TokenStore(string serviceToken, Func<long> clockMs)
        {
            // When no token is supplied, a random 48-character hex token is made.
            ServiceToken = serviceToken ?? NewToken();
            _clockMs = clockMs;
        }

        /// <summary>服务 token。</summary>
        public string ServiceToken { get; private set; }

        /// <summary>服务 token 或有效会话 token。</summary>
        public bool IsValidToken(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }
            // The service token is accepted here but has no session, so GetSession returns null
            // for it.
            return token == ServiceToken || _sessions.ContainsKey(token);
        }

        /// <summary>会话；未知 token 与服务 token 返回 null。</summary>
        public Session GetSession(string token)
        {
            Session s;
            return token != null && _sessions.TryGetValue(token, out s) ? s : null;
        }

        /// <summary>建立登录会话，返回新 token。</summary>
        public string CreateSession(string username, string role, ISet<string> perms)
        {
            string token = NewToken();
            // The permissions are copied, so later changes to the caller's set do not reach this
            // session.
            _sessions[token] = new Session(username, role, new HashSet<string>(perms));
            return token;
        }

        /// <summary>吊销会话 token。</summary>
        public void Revoke(string token)
        {
            Session s;
            if (token != null)
            {
                _sessions.TryRemove(token, out s);
            }
        }

        /// <summary>该键（用户:IP）是否处于登录限速中。</summary>
        public bool LoginBlocked(string key)
        {
            FailState f;
            if (!_fails.TryGetValue(key, out f))
            {
                return false;
            }
            lock (f)
            {
                // Because the check compares against the current clock, a block ends by itself
                // once BlockedUntil passes; the entry itself stays.
                return f.BlockedUntil > _clockMs();
            }
        }

        /// <summary>记一次登录失败；满 <see cref="MaxLoginFails"/> 次限速 60 秒。</summary>
        public void RecordFail(string key)
        {
            FailState f = _fails.GetOrAdd(key, k => new FailState());
            lock (f)
            {
                // Failures during an active block still count.
                f.Count++;
                if (f.Count >= MaxLoginFails)
                {
                    // The count restarts at zero when a block begins, so after it ends another
                    // five failures are needed for the next block. A fifth failure at time t
                    // blocks until t + 60000.
                    f.Count = 0;
                    f.BlockedUntil = _clockMs() + LoginBlockMs;
                }
            }
        }

        /// <summary>登录成功：清零失败计数。</summary>
        public void RecordSuccess(string key)
        {
            FailState f;
            // Removing the entry also clears any active block.
            _fails.TryRemove(key, out f);
        }

        private static string NewToken()
        {
            byte[] b = new byte[24];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(b);
            }
            // The 24 random bytes become 48 lowercase hex characters.
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }
}
