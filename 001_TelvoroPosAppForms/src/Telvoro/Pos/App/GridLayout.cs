/*
 * Saves DataGridView column widths under a key the caller chooses into one JSON file, and puts
 * them back when a grid is bound or its columns are rebuilt. Configure sets the file path and
 * drops the cached data; the file is parsed lazily and shared by every grid under one lock. Bind
 * attaches a per-grid State, hooks the width, handle and dispose events, and schedules a restore;
 * after that, user resizes restart a 700 ms timer whose tick takes a snapshot and writes it only
 * when it differs from the stored one.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.App
{
    /// <summary>
    /// 表格列宽持久化：各 DataGridView 的列宽存于 data/grid-layout.json，App 重启后还原。
    /// Fill 列恢复为 FillWeight 比例；固定列恢复 px（按当前 DPI 换算）。
    /// </summary>
    public static class GridLayout
    {
        private static readonly object Lock = new object();
        /// <summary>
        /// Keys each State by grid instance without keeping the grid alive, so a State lives
        /// exactly as long as its grid.
        /// </summary>
        private static readonly ConditionalWeakTable<DataGridView, State> States = new ConditionalWeakTable<DataGridView, State>();
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        private static string _file;
        private static JObject _data; // 惰性解析；首次访问才读文件

        public static void Configure(string dataDir)
        {
            lock (Lock)
            {
                // A blank dataDir leaves _file null, and then widths are neither loaded nor saved
                // because EnsureLoaded and Save both stop early.
                _file = string.IsNullOrWhiteSpace(dataDir) ? null : Path.Combine(Path.GetFullPath(dataDir), "grid-layout.json");
                _data = null;
            }
        }

        /// <summary>绑定 DataGridView：还原已存宽度，并在用户拖拽改宽（停止 0.7s 后）自动保存。</summary>
        public static void Bind(DataGridView grid, string key)
        {
            if (grid == null || string.IsNullOrEmpty(key)) return;
            // Binding the same grid again reuses its State, so only the key changes and no second
            // timer is created.
            State st = States.GetValue(grid, g => new State { Grid = g });
            st.Key = key;

            if (st.Timer == null)
            {
                st.Timer = new Timer { Interval = 700 };
                st.Timer.Tick += delegate { st.Timer.Stop(); Save(st); };
            }
            // Removing each handler before adding it keeps repeated Bind calls from attaching the
            // same handler twice.
            grid.ColumnWidthChanged -= st.OnWidthChanged;
            grid.ColumnWidthChanged += st.OnWidthChanged;
            grid.HandleDestroyed -= st.OnHandleDestroyed; grid.HandleDestroyed += st.OnHandleDestroyed;
            grid.Disposed -= st.OnDisposed;               grid.Disposed += st.OnDisposed;
            ScheduleRestore(st);
        }

        /// <summary>对已绑定的表格重新应用一次已存宽度（排序/重建列后调用；内部会挂起自动保存避免把临时宽度写盘）。</summary>
        public static void Restore(DataGridView grid)
        {
            State st;
            if (grid != null && States.TryGetValue(grid, out st)) RestoreThenTrack(st);
        }

        /// <summary>控件可能尚未有句柄：有句柄则投递到消息队列还原，否则等 HandleCreated 再还原。</summary>
        private static void ScheduleRestore(State st)
        {
            DataGridView g = st.Grid;
            if (g == null || g.IsDisposed) return;
            // Tracking stays off until RestoreThenTrack runs, so width changes raised while the
            // control is still being created or laid out are not saved.
            st.Tracking = false;
            if (g.IsHandleCreated)
            {
                // 投递到 UI 消息队列，待当前布局完成后再还原
                try { g.BeginInvoke(new Action(delegate { RestoreThenTrack(st); })); return; }
                catch (InvalidOperationException) { /* 句柄不可用：改为等待 HandleCreated */ }
            }
            EventHandler onCreated = null;
            // The handler removes itself first, so the restore runs once even if the handle is
            // recreated later.
            onCreated = delegate { g.HandleCreated -= onCreated; RestoreThenTrack(st); };
            g.HandleCreated += onCreated;
        }

        private static void RestoreThenTrack(State st)
        {
            // Tracking is turned on in finally, so an error while applying still lets later user
            // drags be saved.
            try { Apply(st); }
            finally { st.Tracking = true; }
        }

        private static void Apply(State st)
        {
            DataGridView grid = st.Grid;
            if (grid == null || grid.IsDisposed || st.Key == null) return;
            JObject saved = GetKey(st.Key);
            if (saved == null || saved.Count == 0) return;

            grid.SuspendLayout();
            st.Restoring = true;
            try
            {
                foreach (DataGridViewColumn col in grid.Columns)
                {
                    if (col == null || string.IsNullOrEmpty(col.Name)) continue;
                    // Columns are matched by Name; unnamed columns, columns with no saved entry,
                    // and zero or missing values keep their current width.
                    JObject o = saved[col.Name] as JObject;
                    if (o == null) continue;
                    try
                    {
                        if (col.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)
                        {
                            double w = o["w"] == null ? 0 : o.Value<double>("w");
                            if (w > 0) col.FillWeight = (float)w;
                        }
                        else
                        {
                            int px = o["px"] == null ? 0 : o.Value<int>("px");
                            // Saved pixels are scaled back through UiKit.Dpi and never set below
                            // the column's MinimumWidth.
                            if (px > 0) col.Width = Math.Max(col.MinimumWidth, UiKit.Dpi(px));
                        }
                    }
                    catch (Exception)
                    {
                        // 单列数据异常不影响其余列回填
                    }
                }
            }
            finally
            {
                // 必须先恢复布局再放开 Restoring：否则恢复 Fill 时每列的 ColumnWidthChanged 会被当作「用户拖拽」排队保存（得到顺序相关且错误的 w 值）
                grid.ResumeLayout();
                st.Restoring = false;
            }
        }

        private static void OnWidthChanged(State st, DataGridViewColumnEventArgs e)
        {
            if (st.Grid == null || st.Grid.IsDisposed || st.Restoring || !st.Tracking) return;
            // Tracking 为 false: 控件创建后 HandleCreated 回填等恢复路径上的宽度变化，不作为用户拖拽来写盘
            st.Timer.Stop();
            st.Timer.Start();
            st.Dirty = true; // 句柄销毁时若仍未保存则补存
        }

        /// <summary>当前列宽快照：Fill 列记 FillWeight（用于恢复比例），固定列记像素宽度（按当前 DPI 归一为 96 基准）。</summary>
        private static JObject Snapshot(DataGridView grid)
        {
            JObject o = new JObject();
            float dpi = UiKit.DpiScale;
            foreach (DataGridViewColumn col in grid.Columns)
            {
                // Hidden columns are left out, and Save replaces the key's whole object, so any
                // width stored earlier for a now-hidden column is dropped.
                if (col == null || string.IsNullOrEmpty(col.Name) || !col.Visible) continue;
                JObject one = new JObject();
                if (col.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)
                {
                    one["w"] = Math.Round(col.FillWeight, 2);
                }
                else
                {
                    // Fixed widths are divided by the DPI scale; at 1.5 a 180 px column is stored
                    // as 180 / 1.5 = 120, and at 1.0 the width is stored as it is.
                    one["px"] = dpi > 1.0001f ? (int)Math.Round(col.Width / dpi) : col.Width;
                }
                o[col.Name] = one;
            }
            return o;
        }

        private static JObject GetKey(string key)
        {
            lock (Lock)
            {
                EnsureLoaded();
                return _data == null ? null : _data[key] as JObject;
            }
        }

        private static void EnsureLoaded()
        {
            if (_data != null || _file == null) return;
            try
            {
                // A missing file starts an empty object; the file is read as UTF-8, while
                // WriteFile writes it back without a BOM.
                _data = File.Exists(_file) ? JObject.Parse(File.ReadAllText(_file, Encoding.UTF8)) : new JObject();
            }
            catch (Exception)
            {
                _data = new JObject(); // 损坏的布局文件不影响业务，下次保存覆盖
            }
        }

        private static void WriteFile()
        {
            try
            {
                string d = Path.GetDirectoryName(_file);
                if (!string.IsNullOrEmpty(d))
                {
                    Directory.CreateDirectory(d);
                }
                // The text goes to a .tmp file first and only then replaces the target, so a write
                // that fails leaves the previous file in place.
                string tmp = _file + ".tmp";
                File.WriteAllText(tmp, _data.ToString(Formatting.Indented), Utf8NoBom);
                if (File.Exists(_file))
                {
                    File.Delete(_file);
                }
                File.Move(tmp, _file);
            }
            catch (Exception)
            {
                // 落盘失败不影响表格使用
            }
        }

        private static void Save(State st)
        {
            if (_file == null || st.Grid == null || st.Key == null) return;
            // The snapshot is taken from the grid before the lock; only the shared JObject and the
            // file write happen under it.
            JObject snap = Snapshot(st.Grid);
            lock (Lock)
            {
                EnsureLoaded();
                if (_data == null) return;
                JObject cur = _data[st.Key] as JObject;
                // When the stored object already equals the snapshot, nothing is written.
                if (cur != null && JToken.DeepEquals(cur, snap)) return;
                _data[st.Key] = snap;
                WriteFile();
                st.Dirty = false;
            }
        }

        /// <summary>按 DataGridView 实例保存状态（弱引用键，控件释放后自动清理）。</summary>
        private sealed class State
        {
            public DataGridView Grid;
            public string Key;
            public Timer Timer;
            public bool Restoring; // Apply 中抑制 ColumnWidthChanged（否则会回写成覆盖存盘）
            public bool Tracking;  // 句柄可用且已完成首次还原后才跟踪用户拖拽，避免启动时 SuspendLayout 尚未恢复就改写盘
            public bool Dirty;     // Timer 未到期就退出时由下面的回调补一次

            public void OnWidthChanged(object sender, DataGridViewColumnEventArgs e) { GridLayout.OnWidthChanged(this, e); }
            /// <summary>
            /// Stops a pending timer and, if a drag has not been saved yet, saves at once, because
            /// the timer can no longer fire for this handle.
            /// </summary>
            public void OnHandleDestroyed(object sender, EventArgs e)
            {
                if (Timer != null) Timer.Stop();
                if (!Dirty) return;
                try { Save(this); } catch (Exception) { /* 退出期失败不影响业务 */ }
            }
            public void OnDisposed(object sender, EventArgs e)
            {
                // Frees the timer and clears Grid; Apply, OnWidthChanged and Save all see the null
                // Grid and do nothing from then on.
                if (Timer != null) { Timer.Stop(); Timer.Dispose(); Timer = null; }
                Grid = null;
            }
        }
    }
}
