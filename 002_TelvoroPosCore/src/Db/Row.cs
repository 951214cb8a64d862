/*
 * Wraps one result row as a column-name-to-value dictionary, with typed getters that turn null or
 * missing columns into null, 0 or false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Telvoro.Pos.Core.Db
{
    /// <summary>
    /// 单行查询结果,按列名取值。
    /// </summary>
    public sealed class Row
    {
        private readonly Dictionary<string, object> _values;

        public Row(Dictionary<string, object> values)
        {
            // Keeps the caller's dictionary itself, so later changes to that dictionary show
            // through this row.
            _values = values;
        }

        /// <summary>原始值(可能为 null)。</summary>
        public object Get(string col)
        {
            object v;
            // A missing column and a stored NULL both give null; Has tells the two cases apart.
            return _values.TryGetValue(col, out v) ? v : null;
        }

        public bool Has(string col) { return _values.ContainsKey(col); }

        public bool IsNull(string col) { return Get(col) == null; }

        public string GetString(string col)
        {
            object v = Get(col);
            return v == null ? null : v.ToString();
        }

        public long GetLong(string col)
        {
            object v = Get(col);
            if (v == null) return 0;
            if (v is long) return (long)v;
            // Doubles are truncated toward zero, so 3.9 gives 3. Strings go through IConvertible,
            // so text that is not an integer throws.
            if (v is double) return (long)(double)v;
            IConvertible cv = v as IConvertible;
            if (cv != null) return cv.ToInt64(CultureInfo.InvariantCulture);
            return long.Parse(v.ToString().Trim(), CultureInfo.InvariantCulture);
        }

        public int GetInt(string col)
        {
            // Values outside the int range are cut to their low 32 bits under the default
            // unchecked conversion.
            return (int)GetLong(col);
        }

        public double GetDouble(string col)
        {
            object v = Get(col);
            if (v == null) return 0;
            if (v is double) return (double)v;
            if (v is long) return (long)v;
            IConvertible cv = v as IConvertible;
            if (cv != null) return cv.ToDouble(CultureInfo.InvariantCulture);
            return double.Parse(v.ToString().Trim(), CultureInfo.InvariantCulture);
        }

        public bool GetBoolean(string col)
        {
            // Any nonzero number is true; null or a missing column gives false.
            return GetLong(col) != 0;
        }

        public IEnumerable<string> Columns() { return _values.Keys; }
    }
}
