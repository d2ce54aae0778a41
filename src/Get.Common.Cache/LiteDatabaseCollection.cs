/*
 * Stores entities of type T in a LiteDB collection, each wrapped in a document whose Value field
 * holds the entity as serialized by the database's BsonMapper. Reading back deserializes that
 * field of every document to T.
 */
using System.Collections.Generic;
using System.Linq;
using LiteDB;

namespace Get.Common.Cache
{
    /// <summary>
    /// A collection of entities in a LiteDB file; each entity is kept in a document's Value field.
    /// </summary>
    public class LiteDatabaseCollection<T>
    {
        private const string ValueField = "Value";
        private readonly ILiteCollection<BsonDocument> _collection;
        private readonly BsonMapper _mapper;

        public LiteDatabaseCollection(ILiteCollection<BsonDocument> collection, BsonMapper mapper)
        {
            _collection = collection;
            _mapper = mapper;
        }

        public void Add(T entity)
        {
            _collection.Insert(new BsonDocument { [ValueField] = _mapper.Serialize(typeof(T), entity) });
        }

        public List<T> GetAllEntities()
        {
            return _collection.FindAll().Select(document => (T)_mapper.Deserialize(typeof(T), document[ValueField])).ToList();
        }

        public void Remove(T entity)
        {
            // Deletes every document whose Value equals the entity's serialized form, so an entity
            // added twice is removed in one call.
            _collection.DeleteMany(Query.EQ(ValueField, _mapper.Serialize(typeof(T), entity)));
        }
    }
}
