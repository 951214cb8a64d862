/*
 * Keeps string settings as key/value rows in the config table through DbManager's handle; Put
 * inserts or replaces by key, and Get returns null when the query result is null.
 */
using Telvoro.Pos.Core.Db;
using Telvoro.Pos.Core.License;

namespace Telvoro.Pos.Core.Db
{
    public class DbKvStore : IKvStore
    {
        private readonly DbManager _db;

        public DbKvStore(DbManager db)
        {
            _db = db;
        }

        public string Get(string key)
        {
            object v = _db.Db().Scalar("SELECT value FROM config WHERE key = ?", key);
            return v == null ? null : v.ToString();
        }

        public void Put(string key, string value)
        {
            _db.Db().Exec("INSERT OR REPLACE INTO config(key, value) VALUES(?, ?)", key, value);
        }
    }
}
