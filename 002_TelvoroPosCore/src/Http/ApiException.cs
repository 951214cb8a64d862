/*
 * Carries an HTTP status and a machine-readable code alongside the message for business errors.
 * The static factories fix each status and code pair (400, 401, 403, 404, 409, 423), so call sites
 * pass only the text.
 */
using System;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 业务异常：携带 HTTP 状态与错误码，由 ApiServer 转成 JSON 响应。
    /// </summary>
    public class ApiException : Exception
    {
        public ApiException(int status, string code, string message)
            : base(message)
        {
            Status = status;
            // Status and Code are set once here, and the private setters keep them fixed after
            // construction.
            Code = code;
        }

        /// <summary>HTTP 状态码。</summary>
        public int Status { get; private set; }

        /// <summary>错误码。</summary>
        public string Code { get; private set; }

        /// <summary>400 参数错误。</summary>
        public static ApiException BadRequest(string message)
        {
            return new ApiException(400, "BAD_REQUEST", message);
        }

        /// <summary>404 不存在。</summary>
        public static ApiException NotFound(string message)
        {
            return new ApiException(404, "NOT_FOUND", message);
        }

        /// <summary>409 冲突（重复 / 状态不允许）。</summary>
        public static ApiException Conflict(string message)
        {
            return new ApiException(409, "CONFLICT", message);
        }

        /// <summary>401 未登录 / token 无效。</summary>
        public static ApiException Unauthorized(string message)
        {
            return new ApiException(401, "UNAUTHORIZED", message);
        }

        /// <summary>423 已锁定（登录限速 / 账号锁定）。</summary>
        public static ApiException Locked(string message)
        {
            return new ApiException(423, "LOCKED", message);
        }

        /// <summary>403 无权限。</summary>
        public static ApiException NoPermission()
        {
            // Unlike the other factories, this one has a fixed message and takes no argument.
            return new ApiException(403, "NO_PERMISSION", "无权限");
        }
    }
}
