/*
 * Reads and writes Disease records in the MongoDB "Disease" collection, keyed by an integer _id
 * that maps to DISEASEID. The constructor takes the collection handle from the inherited
 * _database. Lookup, replace and delete all filter on that _id. Saving first computes the next id
 * from the current maximum, then inserts.
 */
using Microsoft.Extensions.Caching.Memory;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SPA_API.DataAccess
{
    public class DiseaseDataAccess : DAccess, IDiseaseDataAccess
    {
        IMongoCollection<Disease> DiseaseCollection;
        public DiseaseDataAccess(IAppState _appstate, IMemoryCache _memoryCache) : base(_appstate, _memoryCache)
        {
            DiseaseCollection = _database.GetCollection<Disease>("Disease");
        }

        public async Task<Disease> GetDisease(int id)
        {
            var filter = new BsonDocument("_id", id);

            var entity = await DiseaseCollection.FindAsync(filter);

            // Returns the first matching record, or null when no document has that id.
            return entity.FirstOrDefault();
        }

        public async Task<IEnumerable<Disease>> GetDiseaseList()
        {
            var filter = new BsonDocument();

            var entity = await _database.GetCollection<Disease>("Disease").FindAsync(filter);

            return entity.ToList();
        }

        public async Task SaveDisease(Disease e)
        {
            // One group stage collapses every document into a single result that holds the largest
            // _id.
            string pipeline = "[{'$group': {_id:'Max', 'Max' : {'$max' : '$_id'}}}]";
            BsonArray barray = BsonSerializer.Deserialize<BsonArray>(pipeline);
            List<BsonDocument> bPipeline = barray.Select(x => x as BsonDocument).ToList();

            // If the collection is empty, the aggregation returns no document, so maxId is null.
            dynamic maxId = (await DiseaseCollection.AggregateAsync<Object>(bPipeline)).FirstOrDefault();

            dynamic id;
            if (maxId != null)
                id = maxId.Max;
            else
                id = 0;

            // A current maximum of 7 gives 8, and an empty collection gives 0 + 1 = 1.
            e.DISEASEID = id == null ? 1 : id + 1;

            await DiseaseCollection.InsertOneAsync(e);
        }

        public async Task UpdateDisease(Disease e)
        {
            var filter = new BsonDocument { { "_id", e.DISEASEID } };
            // Replaces the whole stored document whose _id equals DISEASEID.
            await DiseaseCollection.ReplaceOneAsync(filter, e);
        }

        public async Task DeleteDisease(Disease e)
        {
            var filter = new BsonDocument { { "_id", e.DISEASEID } };
            await DiseaseCollection.DeleteOneAsync(filter);
        }
    }
}
