/*
 * Maps a method plus a path to an ApiHandler by walking the registered routes in order. Patterns
 * and paths are split into slash-separated segments after trimming outer slashes. A route matches
 * only when the method is the same (case-insensitive) and the segment count is the same. Literal
 * segments are compared case-sensitively, and {name} segments capture the raw, still-escaped
 * segment.
 */
using System;
using System.Collections.Generic;

namespace Telvoro.Pos.Core.Http
{
    /// <summary>
    /// 路由表：按方法 + 路径段匹配，<c>{name}</c> 段匹配任意一段；先注册的先匹配。
    /// </summary>
    public sealed class Router
    {
        private sealed class Route
        {
            public string Method;
            public string[] Segments;
            public ApiHandler Handler;
        }

        private readonly List<Route> _routes = new List<Route>();

        /// <summary>注册路由。</summary>
        public void Add(string method, string pattern, ApiHandler h)
        {
            // For example, "/api/paymethod/{id}" is stored as the segments api, paymethod and
            // {id}.
            _routes.Add(new Route { Method = method.ToUpperInvariant(), Segments = pattern.Trim('/').Split('/'), Handler = h });
        }

        /// <summary>匹配路由；命中时把路径参数写入 pathParams，未命中返回 null。</summary>
        public ApiHandler Match(string method, string path, IDictionary<string, string> pathParams)
        {
            // An empty or "/" path becomes a single empty segment, which matches only a pattern
            // that also trims to empty.
            string[] segs = (path ?? "").Trim('/').Split('/');
            foreach (Route r in _routes)
            {
                if (!r.Method.Equals(method, StringComparison.OrdinalIgnoreCase) || r.Segments.Length != segs.Length)
                {
                    continue;
                }
                // Captures are gathered separately and copied only on a full match, so a route
                // that fails partway leaves pathParams untouched.
                Dictionary<string, string> found = new Dictionary<string, string>();
                bool ok = true;
                for (int i = 0; i < segs.Length && ok; i++)
                {
                    string p = r.Segments[i];
                    // A bare {} is too short to be a placeholder and is matched literally.
                    if (p.Length > 2 && p[0] == '{' && p[p.Length - 1] == '}')
                    {
                        found[p.Substring(1, p.Length - 2)] = segs[i];
                    }
                    else
                    {
                        ok = p.Equals(segs[i], StringComparison.Ordinal);
                    }
                }
                if (ok)
                {
                    foreach (KeyValuePair<string, string> kv in found)
                    {
                        pathParams[kv.Key] = kv.Value;
                    }
                    return r.Handler;
                }
            }
            return null;
        }
    }
}
