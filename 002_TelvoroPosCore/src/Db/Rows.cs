/*
 * Holds a query's rows in a list and offers count, first-row and indexed access plus enumeration.
 */
using System.Collections;
using System.Collections.Generic;

namespace Telvoro.Pos.Core.Db
{
    /// <summary>
    /// 多行查询结果,枚举返回 Row。
    /// </summary>
    public sealed class Rows : IEnumerable<Row>
    {
        private readonly List<Row> _list;

        public Rows(List<Row> list)
        {
            // A null list becomes an empty one, so Count, IsEmpty and enumeration never fail.
            _list = list ?? new List<Row>();
        }

        public int Count { get { return _list.Count; } }

        public bool IsEmpty() { return _list.Count == 0; }

        public Row First() { return _list.Count == 0 ? null : _list[0]; }

        /// <summary>
        /// Unlike First, this throws when the index is out of range.
        /// </summary>
        public Row Get(int index) { return _list[index]; }

        public IEnumerator<Row> GetEnumerator() { return _list.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return _list.GetEnumerator(); }
    }
}
