/*
 * Stores medication records in the MongoDB collection "Medication", keyed by an integer _id that
 * the code sets from MEDICATIONID. Reads filter on that _id or return the whole collection.
 * SaveMedication picks the next integer id under a lock before inserting, and update and delete
 * match on the same _id.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using IMSExtentionLibrary;
using System.Linq;
using Newtonsoft.Json;
using Microsoft.Extensions.Caching.Memory;

namespace SPA_API.DataAccess
{
    public class MedicationDataAccess : DAccess, IMedicationDataAccess {
        private IMongoCollection<Medication> MedicationCollection;
        /// <summary>
        /// Static, so one lock is shared by every instance in the process; it does not coordinate
        /// separate processes.
        /// </summary>
        private static readonly SemaphoreSlim idLock = new SemaphoreSlim(1, 1);
        public MedicationDataAccess(IAppState _appstate, IMemoryCache _memoryCache)
           : base(_appstate, _memoryCache) {
            MedicationCollection = _database.GetCollection<Medication>("Medication");
        }

        public async Task<Medication> GetMedication(int MedicationId) {
            BsonDocument filter = new BsonDocument(new BsonElement("_id", new BsonInt32(MedicationId)));
            var result = await MedicationCollection.FindAsync(filter);
            // Returns null when no document has that id.
            return result.FirstOrDefault();
        }

        public async Task<IEnumerable<Medication>> GetMedicationList() {
            BsonDocument filter = new BsonDocument();
            var result = await _database.GetCollection<Medication>("Medication").FindAsync(filter);
            return result.ToList();
        }

        public async Task SaveMedication(Medication entity) {
            await idLock.WaitAsync();
            try
            {
                // Ids are sequential integers: the highest _id plus one, or 1 for an empty collection.
                // The read and the insert run under one lock, so two saves at the same moment get
                // different ids.
                var agg = "[{'$group': {_id:'Max', 'Max' : {'$max' : '$_id'}}}]";
                // The pipeline groups all documents into one with a Max field; an empty collection
                // yields no document, so data is null.
                var pipeline = BsonSerializer.Deserialize<BsonArray>(agg);
                var stages = pipeline.Select(x => x as BsonDocument).ToList();
                var result = await MedicationCollection.AggregateAsync<dynamic>(stages);
                var data = result.FirstOrDefault();
                var max = (data != null) ? data.Max : 0;

                // With ids 1, 2 and 5, max is 5 and the new id is 6; with an empty collection, max
                // is 0 and the id is 1.
                entity.MEDICATIONID = (max != null) ? max + 1 : 1;
                await MedicationCollection.InsertOneAsync(entity);
            }
            finally
            {
                idLock.Release();
            }
        }

        public async Task UpdateMedication(Medication entity) {
            var filter = new BsonDocument();
            filter.Add("_id", entity.MEDICATIONID);
            // No upsert option is set, so an id with no match changes nothing.
            await MedicationCollection.ReplaceOneAsync(filter, entity);
        }

        public async Task DeleteMedication(Medication entity) {
            var filter = new BsonDocument();
            filter.Add("_id", entity.MEDICATIONID);
            // An id with no match deletes nothing and raises no error.
            await MedicationCollection.DeleteOneAsync(filter);
        }
    }
}
