/*
 * Serves files from the web folder next to the program for HTTP GET and HEAD. TryServe decodes the
 * path and declines API paths, other methods and a missing folder. It then resolves the path under
 * the folder, maps a directory to its index.html, and writes the file with a content type chosen
 * by extension. A false return means nothing was written to the response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 静态站点分发器：程序目录旁有 <c>web</c> 文件夹时，把前端页面与静态资源从那里发出；
    /// <c>/api/*</c> 一律不接。
    /// </summary>
    public static class WebHost
    {
        /// <summary>前端文件夹（程序目录下 web）。</summary>
        private static readonly string Root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");

        /// <summary>
        /// Extensions are looked up case-insensitively, and any extension not listed is sent as
        /// application/octet-stream.
        /// </summary>
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" },
            { ".htm", "text/html; charset=utf-8" },
            { ".js", "application/javascript; charset=utf-8" },
            { ".css", "text/css; charset=utf-8" },
            { ".json", "application/json; charset=utf-8" },
            { ".png", "image/png" },
            { ".jpg", "image/jpeg" },
            { ".jpeg", "image/jpeg" },
            { ".gif", "image/gif" },
            { ".svg", "image/svg+xml" },
            { ".ico", "image/x-icon" },
            { ".woff", "font/woff" },
            { ".woff2", "font/woff2" },
        };

        /// <summary>已作答返回 true；接口路径、非 GET/HEAD、无前端文件夹或无此文件返回 false。</summary>
        public static bool TryServe(HttpListenerRequest request, HttpListenerResponse response)
        {
            // The path is decoded before the checks, so encoded dot segments are resolved like
            // literal .. segments below.
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            if (path.StartsWith("/api/") || path == "/api"
                || !("GET".Equals(request.HttpMethod) || "HEAD".Equals(request.HttpMethod))
                || !Directory.Exists(Root))
            {
                return false;
            }
            string rel = path.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            string root = Path.GetFullPath(Root);
            string file = Path.GetFullPath(Path.Combine(root, rel));
            // After full-path resolution, any path that lands outside the folder, such as one
            // climbing out with .., is declined. The root itself is allowed so that it can fall
            // through to index.html.
            if (file != root && !file.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (Directory.Exists(file))
            {
                // So "/" serves web/index.html, and a folder without an index.html falls to the
                // not-found return.
                file = Path.Combine(file, "index.html");
            }
            if (!File.Exists(file))
            {
                return false;
            }
            byte[] buf = File.ReadAllBytes(file);
            string type;
            response.StatusCode = 200;
            response.ContentType = Types.TryGetValue(Path.GetExtension(file), out type) ? type : "application/octet-stream";
            response.ContentLength64 = buf.Length;
            // HEAD gets the same status, type and length, but no body.
            if ("GET".Equals(request.HttpMethod))
            {
                response.OutputStream.Write(buf, 0, buf.Length);
            }
            response.OutputStream.Close();
            return true;
        }
    }
}
