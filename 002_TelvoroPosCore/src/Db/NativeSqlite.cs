/*
 * Loads e_sqlite3.dll once per process before SQLite is used and throws if no candidate loads. It
 * tries the base directory, the assembly's directory and the current directory, each first flat
 * and then under runtimes/<arch>/native.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Telvoro.Pos.Core.Db
{
    /// <summary>
    /// 提前把原生 e_sqlite3 按路径加载，兼容 32/64 位、便携版目录。
    /// </summary>
    internal static class NativeSqlite
    {
        private static readonly object Gate = new object();
        private static bool _loaded;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectoryW(string lpPathName);

        public static void EnsureLoaded()
        {
            lock (Gate)
            {
                if (_loaded) return;
                // Set before searching, so after a failure later calls return at once instead of
                // searching again.
                _loaded = true;

                // The process's bitness picks the runtimes folder, since a 32-bit process cannot
                // load a 64-bit DLL.
                string arch = Environment.Is64BitProcess ? "win-x64" : "win-x86";
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string asmDir = Path.GetDirectoryName(typeof(NativeSqlite).Assembly.Location);
                string curDir = Environment.CurrentDirectory;

                string[] candidates = new[]
                {
                    Path.Combine(baseDir, "e_sqlite3.dll"),
                    Path.Combine(baseDir, "runtimes", arch, "native", "e_sqlite3.dll"),
                    Path.Combine(asmDir ?? "", "e_sqlite3.dll"),
                    Path.Combine(asmDir ?? "", "runtimes", arch, "native", "e_sqlite3.dll"),
                    Path.Combine(curDir, "e_sqlite3.dll"),
                    Path.Combine(curDir, "runtimes", arch, "native", "e_sqlite3.dll")
                };

                foreach (var c in candidates)
                {
                    if (string.IsNullOrEmpty(c)) continue;
                    if (!File.Exists(c)) continue;
                    // LoadLibraryW returns IntPtr.Zero on failure, and the next candidate is
                    // tried; on success, SetDllDirectoryW adds that folder to the DLL search path.
                    if (LoadLibraryW(c) != IntPtr.Zero)
                    {
                        SetDllDirectoryW(Path.GetDirectoryName(c));
                        return;
                    }
                }

                throw new InvalidOperationException("无法加载 SQLite 本地库（e_sqlite3.dll），请确认安装目录下存在 e_sqlite3.dll 且未被安全软件拦截。");
            }
        }
    }
}
