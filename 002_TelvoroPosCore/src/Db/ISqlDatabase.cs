using System;

namespace Telvoro.Pos.Core.Db
{
    /// <summary>
    /// SQL 数据库访问接口。
    /// </summary>
    public interface ISqlDatabase : IDisposable
    {
        /// <summary>执行查询，返回结果集。</summary>
        Rows Query(string sql, params object[] args);

        /// <summary>查首行首列。</summary>
        object Scalar(string sql, params object[] args);

        /// <summary>增删改，返回受影响行数。</summary>
        int Exec(string sql, params object[] args);

        /// <summary>最近一次 INSERT 的自增主键。</summary>
        long LastInsertId();

        /// <summary>在事务中执行 body。</summary>
        void InTransaction(Action body);
    }
}
