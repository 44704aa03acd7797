/*
 * Stores Prescription records in the MongoDB collection "Prescription", using the database handle
 * from the DAccess base class. Reads and deletes match on the integer _id, and the list is sorted
 * by the DESCA field. Saving assigns the next integer _id under a static lock before inserting,
 * and updates replace the whole stored document.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using Microsoft.Extensions.Options;
using SPA_API.Interface;
using Microsoft.Extensions.Caching.Memory;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace SPA_API.DataAccess
{
    public class PrescriptionDataAccess : DAccess, IPrescriptionDataAccess
    {
        IMongoCollection<Prescription> PrescriptionCollection;
        /// <summary>
        /// A count of 1 lets one SavePrescription at a time run. Being static, it is shared by
        /// every instance in the process.
        /// </summary>
        private static readonly SemaphoreSlim idLock = new SemaphoreSlim(1, 1);
        
        public PrescriptionDataAccess(IAppState _appstate, IMemoryCache _memoryCache) : 
            base(_appstate, _memoryCache)
        {
            PrescriptionCollection = _database.GetCollection<Prescription>("Prescription");
        }

        public async Task<Prescription> GetPrescription(int id)
        {
            // Filters on _id; FirstOrDefault gives null when no document has that id.
            var Query = new BsonDocument { { "_id", id } };
            var list = await PrescriptionCollection.FindAsync(Query);
            return list.FirstOrDefault();
        }

        public async Task<IEnumerable<Prescription>> GetPrescriptionList()
        {
            var Query = new BsonDocument { };
            // The empty filter matches every document, sorted ascending by DESCA.
            var list = await _database.GetCollection<Prescription>("Prescription").FindAsync(Query, 
                new FindOptions<Prescription, Prescription>()
                {
                    Sort = Builders<Prescription>.Sort.Ascending("DESCA"),
                });
            return list.ToList();
        }

        public async Task SavePrescription(Prescription e)
        {
            await idLock.WaitAsync();
            try
            {
                // Takes the highest existing _id so the new record gets the next number, e.g. ids 3, 7
                // and 9 give 10. The lock keeps two concurrent saves from reading the same maximum.
                var Query = @"[{'$group': {_id:'Max', 'Max' : {'$max' : '$_id'}}}]";
                // Parses the JSON pipeline text into BSON stages for AggregateAsync.
                var bsonArray = BsonSerializer.Deserialize<BsonArray>(Query, null);
                var stages = bsonArray.Select(x => x as BsonDocument).ToList();
                var cursor = await PrescriptionCollection.AggregateAsync<dynamic>(stages);
                var first = cursor.FirstOrDefault();
                // An empty collection yields no group result, so max becomes 0 and the new id is 0
                // + 1 = 1.
                var max = first == null ? 0 : first.Max;
                e.id = max != null ? max + 1 : 1;
                await PrescriptionCollection.InsertOneAsync(e);
            }
            finally
            {
                // Releasing in finally means a failed aggregation or insert does not leave the
                // lock held.
                idLock.Release();
            }
        }

        public async Task UpdatePrescription(Prescription e)
        {
            var filter = new BsonDocument { };
            filter.Add("_id", e.id);
            // Replaces the entire document whose _id equals e.id; with no upsert option, a missing
            // id inserts nothing.
            await PrescriptionCollection.ReplaceOneAsync(filter, e);
        }

        public async Task DeletePrescription(Prescription e)
        {
            var filter = new BsonDocument { };
            filter.Add("_id", e.id);
            // Only e.id is used; at most one document is removed.
            await PrescriptionCollection.DeleteOneAsync(filter);
        }
    }
}
