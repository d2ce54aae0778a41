using System;
using LiteDB;

namespace Get.Common.Cache
{
    /// <summary>
    /// A LiteDB file that keeps the plugin's collections between starts.
    /// </summary>
    public class DataBase : IDisposable
    {
        private readonly LiteDatabase _db;

        public DataBase(string path)
        {
            _db = new LiteDatabase(path);
        }

        public LiteDatabaseCollection<T> CreateNewCollection<T>(string name)
        {
            return new LiteDatabaseCollection<T>(_db.GetCollection(name), _db.Mapper);
        }

        public void Dispose()
        {
            _db.Dispose();
        }
    }
}
