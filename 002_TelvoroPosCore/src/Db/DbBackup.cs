/*
 * Backs up and restores the tables in Tables as JSON: one root object keyed by table name, each
 * value an array of row objects whose values are strings or null. Export and Restore work on an
 * in-memory JObject, while ExportToFile and RestoreFromFile stream through Json.NET.
 * WriteAutoSnapshotFile chains ExportToFile, VerifyFile and PruneAutoSnapshots into a rolling set
 * of timestamped files per tag. Both restore paths run in one transaction and clear a table before
 * inserting its backed-up rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Telvoro.Pos.Core.Db
{
    public static class DbBackup
    {
        /// <summary>
        /// Export and Restore walk these tables in list order, while RestoreFromFile follows the
        /// file's key order. Unlisted tables such as config are never written or restored, and
        /// backup keys naming other tables are ignored.
        /// </summary>
        public static readonly IList<string> Tables = new List<string>
        {
            "goods", "goods_barcodes", "members", "member_categories", "users", "roles",
            "role_permissions", "sales", "sale_items", "refunds", "refund_items",
            "price_change_flow", "stock_flow", "hang_orders", "recharges", "points_flow", "rules",
            "pay_methods", "purchase_orders", "purchase_items", "suppliers",
            "supplier_payments", "check_orders", "check_items", "purchase_refunds", "purchase_refund_items"
        };

        /// <summary>
        /// Maximum rows per rowid-range query in ExportToFile; AutoKeep is how many auto snapshots
        /// per tag pruning leaves.
        /// </summary>
        public const int ExportBatchSize = 5000;
        public const int AutoKeep = 10;

        /// <summary>
        /// Reads every listed table inside one transaction; every value passes through GetString,
        /// so numbers come out as JSON strings.
        /// </summary>
        public static JObject Export(ISqlDatabase db)
        {
            JObject result = null;
            db.InTransaction(delegate
            {
                var data = new JObject();
                foreach (var table in Tables)
                {
                    var arr = new JArray();
                    foreach (var row in db.Query("SELECT * FROM " + table))
                    {
                        var obj = new JObject();
                        foreach (var col in row.Columns())
                        {
                            var v = row.GetString(col);
                            obj[col] = v == null ? JValue.CreateNull() : new JValue(v);
                        }
                        arr.Add(obj);
                    }
                    data[table] = arr;
                }
                result = data;
            });
            return result;
        }

        /// <summary>
        /// Returns true as soon as any listed table maps to a non-empty array: {"goods":[]} gives
        /// false, {"goods":[{}]} gives true, and a null argument gives false.
        /// </summary>
        public static bool LooksValid(JObject data)
        {
            if (data == null) return false;
            foreach (var t in Tables)
            {
                var val = data[t];
                if (val != null && val.Type == JTokenType.Array && val.HasValues)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Counts rows in goods, sales and members only; the first count above zero returns true,
        /// and a null scalar counts as zero.
        /// </summary>
        public static bool HasBusinessData(ISqlDatabase db)
        {
            foreach (var t in new[] { "goods", "sales", "members" })
            {
                object o = db.Scalar("SELECT COUNT(*) FROM " + t);
                if (o != null && Convert.ToInt64(o, CultureInfo.InvariantCulture) > 0) return true;
            }
            return false;
        }

        public static void ExportToFile(ISqlDatabase db, string path)
        {
            if (db == null) throw new ArgumentNullException("db");
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");
            // FileMode.Create truncates any existing file, and the UTF-8 writer emits no
            // byte-order mark.
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
            using (var jw = new JsonTextWriter(sw))
            {
                jw.WriteStartObject();
                foreach (var table in Tables)
                {
                    jw.WritePropertyName(table);
                    jw.WriteStartArray();
                    // The bound is fixed before paging, so rows added during the export are left
                    // out and the loop has an end; an empty table yields 0 and skips the loop.
                    long maxRid = Convert.ToInt64(db.Scalar("SELECT IFNULL(MAX(rowid),0) FROM " + table) ?? 0L, CultureInfo.InvariantCulture);
                    long lastRid = 0;
                    while (lastRid < maxRid)
                    {
                        // Keyset paging on rowid, up to ExportBatchSize rows per query. With
                        // rowids 1 to 12000, the batches cover 1–5000, 5001–10000 and 10001–12000,
                        // and then lastRid equals maxRid. The __rid alias is dropped again when
                        // the columns are written.
                        var rows = db.Query("SELECT rowid AS __rid, * FROM " + table + " WHERE rowid > ? AND rowid <= ? ORDER BY rowid LIMIT " + ExportBatchSize, lastRid, maxRid);
                        // An empty batch ends paging, so rows deleted after maxRid was read cannot
                        // make the loop spin.
                        if (rows.IsEmpty()) break;
                        foreach (var row in rows)
                        {
                            long rid = row.GetLong("__rid");
                            if (rid > lastRid) lastRid = rid;
                            jw.WriteStartObject();
                            foreach (var col in row.Columns())
                            {
                                if (col == "__rid") continue;
                                var v = row.GetString(col);
                                jw.WritePropertyName(col);
                                if (v == null) jw.WriteNull(); else jw.WriteValue(v);
                            }
                            jw.WriteEndObject();
                        }
                    }
                    jw.WriteEndArray();
                }
                jw.WriteEndObject();
            }
        }

        /// <summary>
        /// Reads the whole file and returns true only if some listed table holds at least one row
        /// object; root keys sit at Json.NET depth 1 and row objects at depth 2. Any exception,
        /// such as a missing file or truncated JSON, gives false.
        /// </summary>
        public static bool VerifyFile(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                using (var sr = new StreamReader(fs, Encoding.UTF8))
                using (var jr = new JsonTextReader(sr))
                {
                    bool hasData = false, inBusinessTable = false;
                    while (jr.Read())
                    {
                        if (jr.TokenType == JsonToken.PropertyName && jr.Depth == 1)
                        {
                            var pn = jr.Value == null ? null : jr.Value.ToString();
                            inBusinessTable = pn != null && Tables.Contains(pn);
                        }
                        else if (jr.TokenType == JsonToken.StartObject && jr.Depth == 2 && inBusinessTable)
                            hasData = true;
                    }
                    return hasData;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Streams a backup into the database in one transaction. Unknown keys, non-array values
        /// and non-object items are passed over with Skip, which moves the reader past the whole
        /// value.
        /// </summary>
        public static void RestoreFromFile(ISqlDatabase db, string path)
        {
            if (db == null) throw new ArgumentNullException("db");
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new FileNotFoundException("备份文件不存在", path);
            db.InTransaction(delegate
            {
                int tables = 0;
                using (var fs = File.OpenRead(path))
                using (var sr = new StreamReader(fs, Encoding.UTF8, true))
                using (var jr = new JsonTextReader(sr))
                {
                    // Keeps date-like strings as read; otherwise Json.NET would turn them into
                    // DateTime and Convert.ToString would reformat them.
                    jr.DateParseHandling = DateParseHandling.None;
                    if (!jr.Read() || jr.TokenType != JsonToken.StartObject)
                        throw new ArgumentException("备份文件格式无效：根节点不是对象");
                    while (jr.Read() && jr.TokenType != JsonToken.EndObject)
                    {
                        if (jr.TokenType != JsonToken.PropertyName) continue;
                        string table = Convert.ToString(jr.Value, CultureInfo.InvariantCulture);
                        if (!jr.Read()) break;
                        if (!Tables.Contains(table) || jr.TokenType != JsonToken.StartArray)
                        {
                            jr.Skip();
                            continue;
                        }
                        // The table is cleared only after its key and array are confirmed, so
                        // tables missing from the file keep their rows.
                        db.Exec("DELETE FROM " + table);
                        while (jr.Read() && jr.TokenType != JsonToken.EndArray)
                        {
                            if (jr.TokenType != JsonToken.StartObject) { jr.Skip(); continue; }
                            var cols = new StringBuilder();
                            var cph = new StringBuilder();
                            var vals = new List<object>();
                            while (jr.Read() && jr.TokenType != JsonToken.EndObject)
                            {
                                if (jr.TokenType != JsonToken.PropertyName) continue;
                                string name = Convert.ToString(jr.Value, CultureInfo.InvariantCulture);
                                if (!jr.Read()) break;
                                // JSON null becomes NULL; any other scalar is stored as its
                                // invariant-culture string, the same form export writes.
                                object v = jr.TokenType == JsonToken.Null ? (object)null : (jr.Value == null ? (object)null : Convert.ToString(jr.Value, CultureInfo.InvariantCulture));
                                if (cols.Length > 0) { cols.Append(','); cph.Append(','); }
                                // Column names are quoted as SQL identifiers with embedded double
                                // quotes doubled; values go in through ? parameters.
                                cols.Append('"').Append(name.Replace("\"", "\"\"")).Append('"'); cph.Append('?'); vals.Add(v);
                            }
                            if (cols.Length > 0)
                            {
                                db.Exec("INSERT INTO " + table + "(" + cols + ") VALUES(" + cph + ")", vals.ToArray());
                                // Counts inserted rows across all tables, so a file whose listed
                                // arrays are all empty leaves it at zero.
                                tables++;
                            }
                        }
                    }
                }
                // Thrown from inside the InTransaction delegate, after the DELETEs have run, when
                // no row was inserted.
                if (tables == 0)
                    throw new ArgumentException("备份内容无效：未找到任何业务表，已拒绝恢复以保护数据");
            });
        }

        /// <summary>
        /// LooksValid must pass before anything is deleted. Each listed table present in data is
        /// then cleared and refilled, with JSON null stored as NULL and other values converted by
        /// JToken.ToString.
        /// </summary>
        public static void Restore(ISqlDatabase db, JObject data)
        {
            if (!LooksValid(data)) throw new ArgumentException("备份内容无效：未找到任何业务表，已拒绝恢复以保护数据");
            db.InTransaction(delegate
            {
                foreach (var table in Tables)
                {
                    var tok = data[table];
                    if (tok == null) continue;
                    db.Exec("DELETE FROM " + table);
                    var arr = tok as JArray;
                    if (arr == null) continue;
                    foreach (var t in arr)
                    {
                        var obj = t as JObject;
                        if (obj == null) continue;
                        var cols = new StringBuilder();
                        var cph = new StringBuilder();
                        var vals = new List<object>();
                        foreach (var p in obj.Properties())
                        {
                            if (cols.Length > 0) { cols.Append(','); cph.Append(','); }
                            cols.Append('"').Append(p.Name.Replace("\"", "\"\"")).Append('"');
                            cph.Append('?');
                            vals.Add(p.Value.Type == JTokenType.Null ? null : p.Value.ToString());
                        }
                        if (cols.Length > 0)
                            db.Exec("INSERT INTO " + table + "(" + cols + ") VALUES(" + cph + ")", vals.ToArray());
                    }
                }
            });
        }

        /// <summary>
        /// Exports the file, rereads it with VerifyFile, and prunes only after both succeed. On
        /// failure, the partial file is deleted (delete errors are ignored) and the original
        /// exception is rethrown. The yyyyMMdd_HHmmss stamp makes ordinal name order match time
        /// order for pruning; two snapshots with one tag in the same second share a name, and the
        /// later one overwrites the earlier.
        /// </summary>
        public static string WriteAutoSnapshotFile(ISqlDatabase db, string dir, string tag, DateTime now)
        {
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "auto_" + tag + "_" + now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json");
            try
            {
                ExportToFile(db, file);
                if (!VerifyFile(file)) throw new InvalidOperationException("快照写入后回读校验失败");
            }
            catch (Exception)
            {
                try { File.Delete(file); } catch (Exception) { }
                throw;
            }
            PruneAutoSnapshots(dir, tag, AutoKeep);
            return file;
        }

        /// <summary>
        /// Uses the same naming and pruning, but writes an in-memory JObject (indented by
        /// JObject.ToString) without rereading it.
        /// </summary>
        public static string WriteAutoSnapshot(JObject data, string dir, string tag, DateTime now)
        {
            if (data == null) throw new ArgumentNullException("data");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "auto_" + tag + "_" + now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".json");
            File.WriteAllText(file, data.ToString(), new UTF8Encoding(false));
            PruneAutoSnapshots(dir, tag, AutoKeep);
            return file;
        }

        /// <summary>
        /// Keeps the keep newest files for a tag and deletes the rest, swallowing all errors so
        /// pruning never fails a snapshot. Example: 13 matches with keep 10 sort ascending, and the
        /// first 3, the oldest, are deleted.
        /// </summary>
        public static void PruneAutoSnapshots(string dir, string tag, int keep)
        {
            try
            {
                string[] f = Directory.GetFiles(dir, "auto_" + tag + "_*.json");
                if (f.Length <= keep) return;
                Array.Sort(f, StringComparer.Ordinal);
                for (int i = 0; i < f.Length - keep; i++)
                {
                    try { File.Delete(f[i]); } catch (Exception) { }
                }
            }
            catch (Exception) { }
        }
    }
}
