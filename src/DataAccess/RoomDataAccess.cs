/*
 * Reads, inserts, replaces and deletes rooms in the Room collection, matching each record on _id
 * by its room number.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using MongoDB.Bson;
using MongoDB.Driver;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;

namespace SPA_API.DataAccess
{
    public class RoomDataAccess : DAccess, IRoomDataAccess
    {
        /// <summary>
        /// Fetched once in the constructor from the inherited database handle and reused by every
        /// method.
        /// </summary>
        IMongoCollection<Room> RoomCollection;

        public RoomDataAccess(IAppState _appState, IMemoryCache _memoryCache) : base(_appState, _memoryCache)
        {
            RoomCollection = _database.GetCollection<Room>("Room");
        }

        public async Task<Room> GetRoom(string RoomId)
        {
            var filter = new BsonDocument(new BsonElement("_id", RoomId));
            IAsyncCursor<Room> cursor = await RoomCollection.FindAsync(filter);
            // Null when no room has this _id.
            return cursor.FirstOrDefault();
        }

        public async Task SaveRoom(Room e)
        {
            try
            {
                await RoomCollection.InsertOneAsync(e);
            }
            catch (MongoWriteException ex)
            {
                // 11000 is MongoDB's duplicate-key error; other write errors are rethrown with the
                // server's message.
                if (ex.WriteError.Code == 11000)
                    throw new Exception("Duplicate Room No.");
                else
                    throw new Exception(ex.WriteError.Message);
            }
        }

        public async Task UpdateRoom(Room e)
        {
            var filter = new BsonDocument();
            filter.Add("_id", e.ROOMNO);
            // Replaces the whole stored document; without upsert, an unknown room number changes
            // nothing.
            await RoomCollection.ReplaceOneAsync(filter, e);
        }

        public async Task DeleteRoom(Room e)
        {
            var filter = new BsonDocument();
            filter.Add("_id", e.ROOMNO);
            await RoomCollection.DeleteOneAsync(filter);
        }
    }
}
