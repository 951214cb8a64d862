/*
 * Implements the POS login, permission lookup, logout and password-change endpoints over the users
 * and role_permissions tables. Login runs a fixed gate order: input check, in-memory throttle on
 * username plus client IP, account status and persisted lock, password check, then the device-slot
 * limit, and only then issues a session. ctx.Tokens holds both the throttle counters and the
 * sessions. ctx.DeviceSlots is claimed during Login and freed in Revoke using the same key
 * derivation.
 */
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Common;
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.License;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>POS API 鉴权：登录、权限查询、登出、修改密码。</summary>
    internal static class AuthHandlers
    {
        /// <summary>
        /// Two separate failure counters apply here: the in-memory one keyed by username and IP,
        /// and fail_count/lock_until stored on the user row, which locks the account regardless of
        /// which device failed.
        /// </summary>
        public static ApiResponse Login(ApiRequest req, ApiContext ctx)
        {
            var username = req.BodyString("username");
            var password = req.BodyString("password");
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                throw ApiException.BadRequest("用户名和密码不能为空");
            var u = username.Trim();
            // 限速 key 含客户端 IP，避免恶意一台设备拒绝其他合法设备的登录
            string clientIp = req.RemoteIp;
            var ipKey = u + ":" + clientIp;
            if (ctx.Tokens.LoginBlocked(ipKey))
                throw ApiException.Locked("登录失败次数过多，请 60 秒后重试");

            // An unknown username returns the same 401 as a wrong password. It records no throttle
            // failure and touches no row.
            var res = ctx.Db.Db().Query("SELECT * FROM users WHERE username = ?", u);
            if (res.IsEmpty()) throw new ApiException(401, "UNAUTHORIZED", "用户名或密码错误");
            var row = res.First();
            if (row.GetInt("status") != 1)
                throw new ApiException(403, "USER_DISABLED", "账号已停用");
            var lockUntil = row.GetString("lock_until");
            if (!string.IsNullOrEmpty(lockUntil))
            {
                // A negative timestamp is treated as unparseable, so the stored lock is ignored
                // rather than blocking the login.
                long ts = LicenseService.ParseDateTime(lockUntil);
                if (ts >= 0 && ApiServer.NowMs() < ts)
                    throw ApiException.Locked("密码错误次数过多，账号已锁定至 " + lockUntil);
            }

            if (!Seeder.VerifyPassword(password, row.GetString("password")))
            {
                ctx.Tokens.RecordFail(ipKey);
                // Example: stored fail_count 2 plus this failure gives 3, so the counter resets to
                // 0 and lock_until is set to ten minutes from now. With stored 0, the count is
                // simply written back as 1.
                var count = row.GetInt("fail_count") + 1;
                if (count >= 3)
                    ctx.Db.Db().Exec("UPDATE users SET fail_count = 0, lock_until = ? WHERE username = ?",
                        LicenseService.IsoNow(ApiServer.NowMs() + 10 * 60_000), u);
                else
                    ctx.Db.Db().Exec("UPDATE users SET fail_count = ? WHERE username = ?", count, u);
                throw new ApiException(401, "UNAUTHORIZED", "用户名或密码错误");
            }

            // Counters are cleared and the hash upgraded before the device limit is checked. A
            // login later refused with DEVICE_LIMIT has therefore already reset the lock state.
            ctx.Db.Db().Exec("UPDATE users SET fail_count = 0, lock_until = NULL WHERE username = ?", u);
            // 老库里的无盐 SHA-256 口令在登录成功时换成加盐存储
            if (!row.GetString("password").StartsWith("pbkdf2$", StringComparison.Ordinal))
                ctx.Db.Db().Exec("UPDATE users SET password = ? WHERE username = ?", Seeder.HashPassword(password), u);
            ctx.Tokens.RecordSuccess(ipKey);

            // 站点数上限：仅本机（loopback）豁免。
            if (!ApiServer.IsLoopback(clientIp))
            {
                // A value below 1 means no device cap is enforced.
                int maxDevices = ApiServer.LicenseServiceOf(ctx).SiteDevicesNow();
                if (maxDevices >= 1)
                {
                    // The slot key combines the client IP with the x-device-mc header. Revoke must
                    // see the same pair to release this slot.
                    var outcome = ctx.DeviceSlots.Handle(DeviceSlots.KeyOf(clientIp, req.Header("x-device-mc")), true, maxDevices);
                    if (outcome == DeviceSlots.Outcome.Denied)
                        throw new ApiException(403, "DEVICE_LIMIT",
                            "站点数已满（授权 " + maxDevices + " 台设备同时在线，含主机）：请让其它设备退出登录或关闭其 APP 后重试");
                }
            }

            // 收集角色权限
            var perms = new HashSet<string>();
            foreach (var p in ctx.Db.Db().Query("SELECT perm FROM role_permissions WHERE role = ?", row.GetString("role")))
                perms.Add(p.GetString("perm"));
            // The session is created only after every check has passed. The permission set is
            // captured at this point.
            string token = ctx.Tokens.CreateSession(row.GetString("username"), row.GetString("role"), perms);

            var data = new JObject();
            data["token"] = token;
            data["username"] = row.GetString("username");
            data["role"] = row.GetString("role");
            // The sorted list keeps the response order stable across calls.
            data["permissions"] = SortedPerms(perms);
            ApiServer.Audit(ctx, row.GetString("username"), "auth.login", null,
                "角色 " + row.GetString("role") + (string.IsNullOrEmpty(clientIp) ? "" : " · IP " + clientIp));
            return ApiResponse.Ok(data);
        }

        /// <summary>
        /// Permissions are re-read from role_permissions rather than taken from the session. Grants
        /// changed after login therefore show up here.
        /// </summary>
        public static ApiResponse Permissions(ApiRequest req, ApiContext ctx)
        {
            var session = ApiServer.RequireLogin(req, ctx);
            var perms = new HashSet<string>();
            foreach (var p in ctx.Db.Db().Query("SELECT perm FROM role_permissions WHERE role = ?", session.Role))
                perms.Add(p.GetString("perm"));
            var data = new JObject();
            data["username"] = session.Username;
            data["role"] = session.Role;
            data["permissions"] = SortedPerms(perms);
            return ApiResponse.Ok(data);
        }

        /// <summary>登出：吊销会话 token 并释放站点；服务 token 不做吊销。</summary>
        public static ApiResponse Revoke(ApiRequest req, ApiContext ctx)
        {
            // Any token without a session, including an unknown one, gets a successful response
            // with revoked=false rather than an error.
            var s = ctx.Tokens.GetSession(req.Token);
            var data = new JObject();
            if (s == null) { data["revoked"] = false; data["reason"] = "服务 token 不做吊销"; return ApiResponse.Ok(data); }
            ctx.Tokens.Revoke(req.Token);
            ApiServer.Audit(ctx, s.Username, "auth.logout", null, null);
            // Loopback clients never claimed a slot in Login, so none is released for them here.
            if (!ApiServer.IsLoopback(req.RemoteIp))
                ctx.DeviceSlots.Release(DeviceSlots.KeyOf(req.RemoteIp, req.Header("x-device-mc")));
            data["revoked"] = true; data["username"] = s.Username;
            return ApiResponse.Ok(data);
        }

        public static ApiResponse ChangePassword(ApiRequest req, ApiContext ctx)
        {
            // A wrong old password returns 400 and does not count toward fail_count or the
            // throttle.
            var session = ApiServer.RequireLogin(req, ctx);
            var oldPwd = req.BodyString("oldPassword");
            var newPwd = req.BodyString("newPassword");
            if (string.IsNullOrEmpty(oldPwd)) throw ApiException.BadRequest("请输入原密码");
            // Only a minimum length of 6 characters is enforced; a null new password is rejected
            // the same way.
            if (newPwd == null || newPwd.Length < 6) throw ApiException.BadRequest("新密码至少 6 位");

            var res = ctx.Db.Db().Query("SELECT password FROM users WHERE username = ?", session.Username);
            if (res.IsEmpty() || !Seeder.VerifyPassword(oldPwd, res.First().GetString("password")))
                throw ApiException.BadRequest("原密码不正确");
            // A successful change also lifts any existing account lock and failure count.
            ctx.Db.Db().Exec("UPDATE users SET password = ?, fail_count = 0, lock_until = NULL WHERE username = ?",
                Seeder.HashPassword(newPwd), session.Username);
            ApiServer.Audit(ctx, session.Username, "auth.changePassword", session.Username, null);
            return ApiResponse.Ok(new JObject());
        }

        /// <summary>
        /// Ordinal comparison sorts by character code, so ["b","A"] becomes ["A","b"] whatever the
        /// culture.
        /// </summary>
        private static JArray SortedPerms(ICollection<string> perms)
        {
            var list = new List<string>(perms);
            list.Sort(StringComparer.Ordinal);
            var arr = new JArray();
            foreach (var s in list) arr.Add(s);
            return arr;
        }
    }
}
