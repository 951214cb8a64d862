/*
 * Caches the logged-in user's token, username, role and permission list, taken from a login
 * response. Login state is just a non-empty token, and permission checks are exact, case-sensitive
 * lookups in the cached array.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.App
{
    /// <summary>
    /// 当前登录会话：登录接口返回 token + username + role + permissions
    /// 集合；后续接口调用带 token。
    /// </summary>
    public sealed class Session
    {
        /// <summary>
        /// A shared empty array keeps Permissions non-null before login, after logout and when the
        /// response has no list.
        /// </summary>
        private static readonly string[] Empty = new string[] { };

        public string Token { get; private set; }

        public string Username { get; private set; }

        public string Role { get; private set; }

        public string[] Permissions { get; private set; } = Empty;

        public bool IsLoggedIn
        {
            get { return !string.IsNullOrEmpty(Token); }
        }

        /// <summary>登录成功回调：从登录接口 data 里填充当前会话。</summary>
        public void ApplyLogin(JObject data)
        {
            if (data == null) throw new ArgumentNullException("data");
            Token = (string)data["token"];
            Username = (string)data["username"];
            Role = (string)data["role"];
            JArray arr = data["permissions"] as JArray;
            // A missing or non-array "permissions" value gives an empty list, and null entries
            // inside the array are dropped.
            Permissions = arr == null
                ? Empty
                : arr.Select(t => (string)t).Where(p => p != null).ToArray();
        }

        /// <summary>无 token 校验，仅根据缓存的 session 判断。</summary>
        public bool HasPermission(string perm)
        {
            if (perm == null) return false;
            // Array.IndexOf compares strings exactly, so "Sale" does not match "sale".
            return Array.IndexOf(Permissions, perm) >= 0;
        }

        public void Logout()
        {
            Token = null;
            Username = null;
            Role = null;
            Permissions = Empty;
        }
    }
}
