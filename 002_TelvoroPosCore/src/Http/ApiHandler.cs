namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 路由处理回调：接收请求与上下文，返回响应。
    /// </summary>
    public delegate ApiResponse ApiHandler(ApiRequest req, ApiContext ctx);
}
