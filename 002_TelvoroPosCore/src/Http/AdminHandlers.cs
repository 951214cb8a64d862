/*
 * Serves the back-office endpoints for roles, user accounts, the business parameters listed in
 * ConfigKeys and the operation log, each as a static handler that takes an ApiRequest and an
 * ApiContext and returns an ApiResponse. Each handler first checks access through ApiServer:
 * BACK_ROLE for most, BACK_SETTING_BACKUP for the log, and only a login for the runtime config
 * read. It then validates the body, throwing ApiException on bad input before any write. Multi-row
 * writes run inside InTransaction, and each successful change is recorded with ApiServer.Audit
 * under the calling operator. The private helpers at the bottom are shared by the role, user and
 * config handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;
using Telvoro.Pos.Core.Db;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 角色 / 用户账号 / 业务参数 / 操作日志 接口：
    ///   GET    /api/role/list                 角色列表（BACK_ROLE；{name, builtIn, perms[]}）
    ///   POST   /api/role                      新建角色 {name, perms[]}（重名 409）
    ///   POST   /api/role/update               改角色权限 {name, perms[]}（内置角色不可改）
    ///   DELETE /api/role/{name}               删除角色（内置角色不可删；仍有用户使用时 409）
    ///   GET    /api/user/list                 用户列表（BACK_ROLE）
    ///   POST   /api/user                      新建用户 {username, password(≥6), role}（重名 409）
    ///   POST   /api/user/update               改角色 {username, role}
    ///   POST   /api/user/status               启停 {username, status 0/1}
    ///   POST   /api/user/delete               删除 {username}
    ///   POST   /api/user/reset-password       重置密码 {username, newPassword(≥6)}
    ///   GET    /api/config                    业务参数（BACK_ROLE）
    ///   GET    /api/config/runtime            业务参数（任一登录用户；收银台读抹零 / 负库存）
    ///   POST   /api/config                    保存业务参数（仅限 <see cref="ConfigKeys"/>）
    ///   GET    /api/operationlog/list         操作日志（BACK_SETTING_BACKUP；date / from yyyyMMdd、operator、action 前缀、limit）
    /// </summary>
    internal static class AdminHandlers
    {
        /// <summary>经 /api/config 读写的业务参数（其它配置走各自的设置接口）。</summary>
        internal static readonly string[] ConfigKeys =
        {
            "allow_negative_stock", "round_mode", "round_balance", "expiry_warn_days", "price_change_limit"
        };

        // ================= 角色 =================

        /// <summary>GET /api/role/list。</summary>
        internal static ApiResponse RoleList(ApiRequest req, ApiContext ctx)
        {
            // The permission check comes before any query, so a caller without BACK_ROLE never
            // reaches the role data.
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            JArray arr = new JArray();
            // Built-in roles come first (built_in DESC), then the rest by name; each role's
            // permissions are fetched by a separate query, sorted by perm.
            foreach (Row r in ctx.Db.Db().Query("SELECT name, built_in FROM roles ORDER BY built_in DESC, name"))
            {
                JArray perms = new JArray();
                foreach (Row p in ctx.Db.Db().Query("SELECT perm FROM role_permissions WHERE role = ? ORDER BY perm", r.GetString("name")))
                {
                    perms.Add(p.GetString("perm"));
                }
                arr.Add(new JObject { ["name"] = r.GetString("name"), ["builtIn"] = r.GetBoolean("built_in"), ["perms"] = perms });
            }
            return ApiResponse.Ok(arr);
        }

        /// <summary>POST /api/role：新建角色。</summary>
        internal static ApiResponse RoleSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            // A missing name becomes an empty string and is trimmed, so a whitespace-only name
            // fails the length check below.
            string name = (req.BodyString("name") ?? "").Trim();
            if (name.Length == 0) throw ApiException.BadRequest("请填写角色名称");
            // PermsOf drops null entries and duplicates while keeping first-seen order, so
            // ValidatePerms and the inserts see each permission once.
            List<string> perms = PermsOf(req);
            ApiServer.ValidatePerms(perms);
            // Uniqueness is checked before the transaction opens; an existing name gives 409
            // Conflict.
            if (RoleExists(ctx, name)) throw ApiException.Conflict("角色已存在: " + name);
            // The role row and its permission rows are written in one transaction, so a failed
            // insert cannot leave a role without its permissions.
            ctx.Db.Db().InTransaction(() =>
            {
                // Roles created here are stored with built_in 0, which lets RoleUpdate and
                // RoleDelete act on them later.
                ctx.Db.Db().Exec("INSERT INTO roles(name, built_in) VALUES(?, 0)", name);
                InsertPerms(ctx, name, perms);
            });
            // The audit detail is the comma-joined list, e.g. perms [POS_OPEN, BACK_REPORT] is
            // logged as "POS_OPEN,BACK_REPORT".
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "role.create", name, string.Join(",", perms));
            return ApiResponse.Ok(new JObject { ["name"] = name });
        }

        /// <summary>POST /api/role/update：整体替换角色权限。</summary>
        internal static ApiResponse RoleUpdate(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            string name = (req.BodyString("name") ?? "").Trim();
            // RoleExists returns false for an empty name, so a missing name is answered with 404
            // rather than 400.
            if (!RoleExists(ctx, name)) throw ApiException.NotFound("角色不存在: " + name);
            // Built-in roles are refused before the body's perms are read.
            if (ApiServer.IsBuiltInRole(ctx, name)) throw ApiException.BadRequest("内置角色不可修改");
            List<string> perms = PermsOf(req);
            ApiServer.ValidatePerms(perms);
            // The permission set is replaced as a whole: old rows are deleted and the new list
            // inserted in one transaction. An empty or missing perms array leaves the role with no
            // permissions.
            ctx.Db.Db().InTransaction(() =>
            {
                ctx.Db.Db().Exec("DELETE FROM role_permissions WHERE role = ?", name);
                InsertPerms(ctx, name, perms);
            });
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "role.update", name, string.Join(",", perms));
            return ApiResponse.Ok(new JObject { ["name"] = name });
        }

        /// <summary>DELETE /api/role/{name}。</summary>
        internal static ApiResponse RoleDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            // The role name comes from the URL path segment, not the body.
            string name = (req.PathParam("name") ?? "").Trim();
            if (!RoleExists(ctx, name)) throw ApiException.NotFound("角色不存在: " + name);
            if (ApiServer.IsBuiltInRole(ctx, name)) throw ApiException.BadRequest("内置角色不可删除");
            // Counts users still assigned to the role; any nonzero count blocks deletion with 409,
            // so no user is left pointing at a removed role.
            long users = Convert.ToInt64(ctx.Db.Db().Scalar("SELECT COUNT(*) FROM users WHERE role = ?", name));
            if (users > 0) throw ApiException.Conflict("仍有 " + users + " 个用户使用该角色，请先改为其它角色");
            // Permission rows are removed before the role row, and both deletes commit or fail
            // together.
            ctx.Db.Db().InTransaction(() =>
            {
                ctx.Db.Db().Exec("DELETE FROM role_permissions WHERE role = ?", name);
                ctx.Db.Db().Exec("DELETE FROM roles WHERE name = ?", name);
            });
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "role.delete", name, null);
            return ApiResponse.Ok(new JObject { ["name"] = name });
        }

        // ================= 用户 =================

        /// <summary>GET /api/user/list。</summary>
        internal static ApiResponse UserList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            JArray arr = new JArray();
            // Ordered by creation time, with ties broken by username. Password and lock columns
            // are not selected, so they are not part of the response.
            foreach (Row r in ctx.Db.Db().Query("SELECT username, role, status, create_time FROM users ORDER BY create_time, username"))
            {
                arr.Add(new JObject
                {
                    ["username"] = r.GetString("username"),
                    ["role"] = r.GetString("role"),
                    ["status"] = r.GetInt("status"),
                    ["createTime"] = r.GetString("create_time"),
                });
            }
            return ApiResponse.Ok(arr);
        }

        /// <summary>POST /api/user：新建用户。</summary>
        internal static ApiResponse UserSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            string username = (req.BodyString("username") ?? "").Trim();
            string password = req.BodyString("password");
            string role = (req.BodyString("role") ?? "").Trim();
            if (username.Length == 0) throw ApiException.BadRequest("用户名不能为空");
            // The password is not trimmed; null or fewer than 6 characters is rejected.
            if (password == null || password.Length < 6) throw ApiException.BadRequest("密码至少 6 位");
            // An unknown or missing role is a 400 here, not a 404, because the role is an input
            // value rather than the target.
            if (!RoleExists(ctx, role)) throw ApiException.BadRequest("角色不存在: " + role);
            if (UserOf(ctx, username) != null) throw ApiException.Conflict("用户名已存在: " + username);
            // New accounts start enabled (status 1), and only the Seeder.HashPassword result is
            // stored.
            ctx.Db.Db().Exec("INSERT INTO users(username, password, role, status, create_time) VALUES(?,?,?,1,?)",
                username, Seeder.HashPassword(password), role, Seeder.Now());
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "user.create", username, "角色 " + role);
            return ApiResponse.Ok(new JObject { ["username"] = username });
        }

        /// <summary>POST /api/user/update：改用户角色。</summary>
        internal static ApiResponse UserUpdate(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            // RequireUser guarantees a non-empty name that exists, answering 400 or 404 otherwise.
            string username = RequireUser(req, ctx);
            string role = (req.BodyString("role") ?? "").Trim();
            if (!RoleExists(ctx, role)) throw ApiException.BadRequest("角色不存在: " + role);
            ctx.Db.Db().Exec("UPDATE users SET role = ? WHERE username = ?", role, username);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "user.update", username, "角色 " + role);
            return ApiResponse.Ok(new JObject { ["username"] = username });
        }

        /// <summary>POST /api/user/status：启用(1) / 停用(0)。</summary>
        internal static ApiResponse UserStatus(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            string username = RequireUser(req, ctx);
            // Read as a number with -1 as the default, so a missing status fails the check. Only
            // exactly 0 or 1 passes, so 1.5 is rejected too.
            double status = req.BodyDouble("status", -1);
            if (status != 0 && status != 1) throw ApiException.BadRequest("状态只能为 0 或 1");
            // The cast to int is exact because status is known to be 0 or 1.
            ctx.Db.Db().Exec("UPDATE users SET status = ? WHERE username = ?", (int)status, username);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "user.status", username, status == 1 ? "启用" : "停用");
            return ApiResponse.Ok(new JObject { ["username"] = username, ["status"] = (int)status });
        }

        /// <summary>POST /api/user/delete。</summary>
        internal static ApiResponse UserDelete(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            string username = RequireUser(req, ctx);
            ctx.Db.Db().Exec("DELETE FROM users WHERE username = ?", username);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "user.delete", username, null);
            return ApiResponse.Ok(new JObject { ["username"] = username });
        }

        /// <summary>POST /api/user/reset-password：重置密码并解除锁定。</summary>
        internal static ApiResponse UserResetPassword(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            string username = RequireUser(req, ctx);
            string pwd = req.BodyString("newPassword");
            if (pwd == null || pwd.Length < 6) throw ApiException.BadRequest("密码至少 6 位");
            // Besides storing the new hash, this clears fail_count and lock_until, so a user
            // locked out by failed logins can sign in at once.
            ctx.Db.Db().Exec("UPDATE users SET password = ?, fail_count = 0, lock_until = NULL WHERE username = ?",
                Seeder.HashPassword(pwd), username);
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "user.resetPassword", username, null);
            return ApiResponse.Ok(new JObject { ["username"] = username });
        }

        // ================= 业务参数 =================

        /// <summary>GET /api/config。</summary>
        internal static ApiResponse ConfigGet(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            return ApiResponse.Ok(ConfigJson(ctx));
        }

        /// <summary>GET /api/config/runtime：收银端运行时读取，任一登录用户可读。</summary>
        internal static ApiResponse ConfigRuntime(ApiRequest req, ApiContext ctx)
        {
            // Needs only a valid login, unlike ConfigGet, so cashier clients can read the same
            // values.
            ApiServer.RequireLogin(req, ctx);
            return ApiResponse.Ok(ConfigJson(ctx));
        }

        /// <summary>POST /api/config：只接受 <see cref="ConfigKeys"/> 内的键，一并写入。</summary>
        internal static ApiResponse ConfigSave(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_ROLE");
            Dictionary<string, string> values = new Dictionary<string, string>();
            // Each body property is checked against ConfigKeys; a single unknown key rejects the
            // whole request before anything is written.
            foreach (JProperty p in req.Body.Properties())
            {
                if (Array.IndexOf(ConfigKeys, p.Name) < 0) throw ApiException.BadRequest("不允许修改的配置项: " + p.Name);
                // Values are kept as trimmed strings; a null value becomes an empty string.
                values[p.Name] = (req.BodyString(p.Name) ?? "").Trim();
            }
            // All accepted keys are written in one transaction.
            ctx.Db.Db().InTransaction(() =>
            {
                foreach (KeyValuePair<string, string> kv in values)
                {
                    ApiServer.ConfigSet(ctx, kv.Key, kv.Value);
                }
            });
            // The device sync runs only after the transaction has returned without throwing.
            DeviceConfigBridge.Sync(ctx);
            // The audit detail takes the form "allow_negative_stock=1, expiry_warn_days=7", in the
            // dictionary's enumeration order.
            StringBuilder detail = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in values)
            {
                if (detail.Length > 0) detail.Append(", ");
                detail.Append(kv.Key).Append('=').Append(kv.Value);
            }
            ApiServer.Audit(ctx, ApiServer.OperatorOf(req, ctx), "config.save", null, detail.ToString());
            // Answers with a freshly read ConfigJson, so the client sees every key as stored, not
            // just the ones it sent.
            return ApiResponse.Ok(ConfigJson(ctx));
        }

        // ================= 操作日志 =================

        /// <summary>GET /api/operationlog/list。</summary>
        internal static ApiResponse OperationLogList(ApiRequest req, ApiContext ctx)
        {
            ApiServer.RequirePerm(req, ctx, "BACK_SETTING_BACKUP");
            int limit;
            // A missing or non-integer limit falls back to 0, which is passed on to
            // OperationLog.List unchanged.
            if (!int.TryParse((req.QueryParam("limit") ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out limit))
            {
                limit = 0;
            }
            Rows rows;
            // OperationLog.List reports bad filter values as ArgumentException; these are turned
            // into a 400 carrying the same message.
            try
            {
                rows = OperationLog.List(ctx.Db.Db(), req.QueryParam("date"), req.QueryParam("from"),
                    req.QueryParam("operator"), req.QueryParam("action"), limit);
            }
            catch (ArgumentException e)
            {
                throw ApiException.BadRequest(e.Message);
            }
            JArray arr = new JArray();
            foreach (Row r in rows)
            {
                arr.Add(new JObject
                {
                    ["id"] = r.GetLong("id"),
                    ["operator"] = r.GetString("operator"),
                    ["action"] = r.GetString("action"),
                    ["target"] = r.GetString("target"),
                    ["detail"] = r.GetString("detail"),
                    ["createTime"] = r.GetString("create_time"),
                });
            }
            return ApiResponse.Ok(arr);
        }

        // ================= 内部 =================

        private static List<string> PermsOf(ApiRequest req)
        {
            List<string> perms = new List<string>();
            // A missing perms key, or a value that is not an array, yields an empty list.
            JArray arr = req.Body["perms"] as JArray;
            if (arr != null)
            {
                foreach (JToken t in arr)
                {
                    string p = (string)t;
                    // The Contains check removes duplicates while keeping the first occurrence of
                    // each permission.
                    if (p != null && !perms.Contains(p)) perms.Add(p);
                }
            }
            return perms;
        }

        /// <summary>
        /// Inserts one row per permission. Both callers run it inside their own transaction, so its
        /// inserts commit together with the role change.
        /// </summary>
        private static void InsertPerms(ApiContext ctx, string role, List<string> perms)
        {
            foreach (string p in perms)
            {
                ctx.Db.Db().Exec("INSERT INTO role_permissions(role, perm) VALUES(?, ?)", role, p);
            }
        }

        /// <summary>
        /// An empty name short-circuits to false without querying.
        /// </summary>
        private static bool RoleExists(ApiContext ctx, string name)
        {
            return name.Length > 0 && !ctx.Db.Db().Query("SELECT name FROM roles WHERE name = ?", name).IsEmpty();
        }

        /// <summary>
        /// Callers treat a null result as "no such user".
        /// </summary>
        private static Row UserOf(ApiContext ctx, string username)
        {
            return ctx.Db.Db().Query("SELECT username FROM users WHERE username = ?", username).First();
        }

        /// <summary>读请求体 username，用户不存在 404。</summary>
        private static string RequireUser(ApiRequest req, ApiContext ctx)
        {
            string username = (req.BodyString("username") ?? "").Trim();
            if (username.Length == 0) throw ApiException.BadRequest("用户名不能为空");
            if (UserOf(ctx, username) == null) throw ApiException.NotFound("用户不存在: " + username);
            return username;
        }

        /// <summary>
        /// Emits every ConfigKeys entry, with an empty string for any key that was never set, so
        /// clients always receive the full set of keys.
        /// </summary>
        private static JObject ConfigJson(ApiContext ctx)
        {
            JObject o = new JObject();
            foreach (string k in ConfigKeys)
            {
                o[k] = ApiServer.ConfigGet(ctx, k, "");
            }
            return o;
        }
    }
}
