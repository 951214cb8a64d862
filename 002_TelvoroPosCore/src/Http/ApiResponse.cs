/*
 * Carries a handler's result as an HTTP status, a result code, optional data and a message. Ok
 * fixes status 200, code OK and message success; Error and From carry values supplied by the
 * caller.
 */
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 接口响应：<c>{httpStatus, code, data, message}</c>。
    /// </summary>
    public sealed class ApiResponse
    {
        /// <summary>HTTP 状态码。</summary>
        public int HttpStatus { get; private set; }

        /// <summary>结果码，成功为 <c>OK</c>。</summary>
        public string Code { get; private set; }

        /// <summary>业务数据（可空）。</summary>
        public JToken Data { get; private set; }

        /// <summary>提示信息。</summary>
        public string Message { get; private set; }

        /// <summary>成功响应（200 / OK）。</summary>
        public static ApiResponse Ok(JToken data = null)
        {
            return new ApiResponse { HttpStatus = 200, Code = "OK", Data = data, Message = "success" };
        }

        /// <summary>错误响应。</summary>
        public static ApiResponse Error(int status, string code, string message)
        {
            // Data is left null here, so an error response carries no payload.
            return new ApiResponse { HttpStatus = status, Code = code, Message = message };
        }

        /// <summary>由业务异常构造错误响应。</summary>
        public static ApiResponse From(ApiException e)
        {
            // Status, code and message are taken unchanged from the exception.
            return Error(e.Status, e.Code, e.Message);
        }
    }
}
