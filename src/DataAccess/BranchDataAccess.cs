/*
 * Reads, inserts, replaces and deletes branch records, stored as OutletDto documents in the
 * "Branch" MongoDB collection, through the database handle set up by the DAccess base. Reads,
 * replacements and deletes match documents on _id; both insert paths turn MongoDB duplicate-key
 * errors (code 11000) into a plain "Duplicate Branch Id." exception.
 */
using Microsoft.Extensions.Caching.Memory;
using MongoDB.Bson;
using MongoDB.Driver;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using System;
using System.Linq;
using System.Threading.Tasks;
namespace SPA_API.DataAccess
{
    public class BranchDataAccess : DAccess
    {
        private IMongoCollection<OutletDto> BranchCollection;

        public BranchDataAccess(IAppState _appState, IMemoryCache _memoryCache) : base(_appState, _memoryCache)
        {
            BranchCollection = _database.GetCollection<OutletDto>("Branch");
        }
        public async Task<OutletDto> GetBranch(string BranchId)
        {
            BsonDocument filter = new BsonDocument(new BsonElement("_id",BranchId));
            var records = await BranchCollection.FindAsync(filter);
            // FirstOrDefault returns null when no document has this _id.
            return records.FirstOrDefault();
        }
        public async Task SaveBranch(OutletDto e)
        {
            try
            {
                await BranchCollection.InsertOneAsync(e);
            }
            catch (MongoWriteException ex)
            {
                if (ex.WriteError.Code == 11000)
                {
                    throw new Exception("Duplicate Branch Id.");
                }
                else
                    throw new Exception(ex.WriteError.Message);
            }
        }
        public async Task SaveBranch(OutletDto[] e)
        {
            try
            {
                // An empty array returns without calling the database.
                if(e.Length>0)
                    await BranchCollection.InsertManyAsync(e);
            }
            catch (MongoBulkWriteException ex)
            {
                // One duplicate anywhere in the batch reports the whole call as a duplicate;
                // otherwise every error message is joined with " | ".
                if (ex.WriteErrors.Any(x => x.Code == 11000))
                {
                    throw new Exception("Duplicate Branch Id.");
                }
                else
                    throw new Exception(string.Join(" | ", ex.WriteErrors.Select(x => x.Message)));
            }
        }
        public async Task UpdateBranch(OutletDto e)
        {
            BsonDocument filter = new BsonDocument();
            filter.Add("_id", e.branchId);
            // With no matching branchId, nothing is replaced and no error is raised.
            await BranchCollection.ReplaceOneAsync(filter, e);
        }
        public async Task DeleteBranch(OutletDto e)
        {
            BsonDocument filter = new BsonDocument();
            // Only branchId is read from the passed object.
            filter.Add("_id", e.branchId);
            await BranchCollection.DeleteOneAsync(filter);
        }
    }
}
