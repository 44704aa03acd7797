/*
 * Stores Service documents in the MongoDB "Service" collection, keyed by an integer _id that holds
 * SERVICEID. Saving a service whose id is not set gives it the current maximum _id plus one,
 * worked out under a static lock. Listing runs one $facet aggregation that returns a sorted page
 * and a total count together. Only services with at least one room and one employee are included,
 * optionally narrowed by a description substring and by branch.
 */
using SPA_API.Dtos;
using SPA_API.Interface;
using System;
using System.Threading.Tasks;
using SPA_API.Interface.IDataAccessLayer;
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System.Linq;
using System.Text.RegularExpressions;

namespace SPA_API.DataAccess
{
    public class ServiceDataAccess : DAccess, IServiceDataAccess
    {
        private IMongoCollection<Models.Service> ServiceCollection;
        /// <summary>
        /// The lock is static, so all instances in the process share it, and the
        /// read-max-then-insert sequence in SaveService runs one call at a time.
        /// </summary>
        private static readonly object idLock = new object();
        public ServiceDataAccess(IAppState _appState, IMemoryCache _memoryCache) :base(_appState,_memoryCache)
        {
            ServiceCollection = _database.GetCollection<Models.Service>("Service");
        }
        public async Task<Models.Service> GetService(int serviceId)
        {
            var filter = new BsonDocument { { "_id", serviceId } };

            var result = await ServiceCollection.FindAsync(filter);

            return result.FirstOrDefault();
        }
        public void SaveService(Models.Service s)
        {
            lock (idLock)
            {
                // An id above zero is kept as given; MongoDB rejects the insert if that _id
                // already exists.
                if (s.SERVICEID <= 0)
                {
                    // Grouping on a constant key folds every document into one whose Max is the
                    // largest _id. For ids 3 and 7, Max is 7 and the new id is 8. An empty
                    // collection returns no group, so r is null, max becomes 0, and the id is 1.
                    string jsonPipeLine = "[{'$group': {_id:'Max', 'Max' : {'$max' : '$_id'}}}]";
                    var pipeline =
                        BsonSerializer.Deserialize<BsonArray>(jsonPipeLine);

                    var documents = pipeline.Select(x => x as BsonDocument).ToList();
                    dynamic r = ServiceCollection.Aggregate<object>(documents).ToList().FirstOrDefault();
                    var max = r == null ? 0 : r.Max;
                    s.SERVICEID = max != null ? max + 1 : 1;
                }
                ServiceCollection.InsertOne(s);
            }
        }

        public void UpdateService(Models.Service s)
        {
            var filter = new BsonDocument();

            filter.Add("_id", s.SERVICEID);

            // Matches on _id and replaces the whole document; with default options no document is
            // created when the id is absent.
            ServiceCollection.ReplaceOne(filter, s);
        }
        public void DeleteService(Models.Service s)
        {
            var filter = new BsonDocument();

            filter.Add("_id", s.SERVICEID);

            ServiceCollection.DeleteOne(filter);
        }

        public async Task<PagedResult<Models.Service>> GetServices(string branchId,int currentPage, int maxResultCount, string Name = null)
        {
            // Pages count from 1: page 3 with 20 per page skips 40.
            int skip = (currentPage - 1) * maxResultCount;
            // "rooms.0" exists only when the array has at least one element, and the same holds
            // for employees.
            var filterMatch = new BsonDocument
            {
                { "rooms.0", new BsonDocument("$exists", true) },
                { "employees.0", new BsonDocument("$exists", true) }
            };
            if (!string.IsNullOrEmpty(Name))
                filterMatch.Add("DESCRIPTION", new BsonRegularExpression(Regex.Escape(Name), "i"));
            if (!string.IsNullOrEmpty(branchId))
                filterMatch.Add("branches", new BsonDocument("$elemMatch", new BsonDocument("_id", branchId)));
            var data = new BsonArray
            {
                new BsonDocument("$match", filterMatch),
                new BsonDocument("$sort", new BsonDocument("DESCRIPTION", 1))
            };
            // If the page is 0 or below, or the size is not positive, no $skip or $limit is added,
            // so the whole sorted match list is returned.
            if (!(skip < 0 || maxResultCount <= 0))
            {
                data.Add(new BsonDocument("$skip", skip));
                data.Add(new BsonDocument("$limit", maxResultCount));
            }
            var total = new BsonArray
            {
                new BsonDocument("$match", filterMatch),
                new BsonDocument("$count", "count")
            };
            // $facet runs both sub-pipelines on the same input and emits one document with "data"
            // and "total" arrays. That document is deserialized into PagedResult, and "total" is
            // empty when nothing matches.
            var documents = new[]
            {
                new BsonDocument("$facet", new BsonDocument { { "data", data }, { "total", total } })
            };
            List<PagedResult<Models.Service>> result =
                    (await ServiceCollection.AggregateAsync<PagedResult<Models.Service>>(documents))
                            .ToList();
            return result.FirstOrDefault();
        }
    }
}
