/*
 * Stores check-in and check-out records in two MongoDB collections and builds a priced check-out
 * from an open check-in. A check-in stays open until SaveCheckOut sets its isCheckedOut flag, and
 * the branch and customer queries return only open check-ins. GetDataForCheckOut pairs a
 * check-in's services with service masters, asks the POS layer for scheme rates and discounts, and
 * prices each line. SaveCheckOut then assigns an id, saves a proforma through the POS layer,
 * inserts the check-out, closes the check-in and updates linked schedules. Ids in both collections
 * are max-plus-one integers, each generated under its own static semaphore.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using SPA_API.Dtos;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;

namespace SPA_API.DataAccess
{
    public class CheckInDataAccess : DAccess, ICheckInDataAccess
    {
        readonly IMongoCollection<CheckIn> CheckInCollection;
        readonly IMongoCollection<CheckOut> CheckOutCollection;
        readonly ICustomerDataAccess daCustomer;
        readonly IScheduleDataAccess daSchedule;
        readonly IPosDataAccess daPOS;
        readonly IMapper mapper;
        /// <summary>
        /// Static with a count of one, so every instance in the process shares the lock and only
        /// one check-in save generates an id at a time.
        /// </summary>
        static readonly SemaphoreSlim checkInIdLock = new SemaphoreSlim(1, 1);
        static readonly SemaphoreSlim checkOutIdLock = new SemaphoreSlim(1, 1);
        public CheckInDataAccess(IAppState _appState, IMapper mapper, Startup.CustomerResolver serviceResolver,
            IPosDataAccess daPOS, IScheduleDataAccess daschedule, IHttpContextAccessor contextAccessor,
            Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache) : base(_appState, memoryCache)
        {
            CheckInCollection = _database.GetCollection<CheckIn>("CheckIn");
            CheckOutCollection = _database.GetCollection<CheckOut>("CheckOut");
            this.mapper = mapper;
            this.daPOS = daPOS;
            daSchedule = daschedule;
            // The customer data access is picked by the caller's "LoyaltyEnabled" claim, or "1"
            // when that claim is absent. HttpContext is read without a null check, so construction
            // needs a current request.
            daCustomer = serviceResolver(contextAccessor.HttpContext.User.Claims.FirstOrDefault(x => x.Type.Equals("LoyaltyEnabled"))?.Value ?? "1");
        }

        #region [--CHECKIN--]
        public async Task<CheckIn[]> GetAllCheckIns(string branchId)
        {
            // With an empty branchId the filter is empty and every check-in is returned,
            // checked-out ones included. With a branchId, only open check-ins of that branch are
            // returned.
            FilterDefinition<CheckIn> filter = Builders<CheckIn>.Filter.Empty;
            if (!string.IsNullOrEmpty(branchId))
                filter = Builders<CheckIn>.Filter.And(Builders<CheckIn>.Filter.Eq(item => item.isCheckedOut, false),
                    Builders<CheckIn>.Filter.Eq(item => item.branch.branchId, branchId));
            var cursor = await CheckInCollection.FindAsync(filter);
            return cursor.ToList().ToArray();
        }
        public async Task<CheckIn> GetCustomerCheckIn(string customerId)
        {
            // Returns the first open check-in of the customer, or null when there is none.
            FilterDefinition<CheckIn> filter = Builders<CheckIn>.Filter.And(Builders<CheckIn>.Filter.Eq(item => item.CUSTOMER.CUSID, customerId),
                Builders<CheckIn>.Filter.Eq(item => item.isCheckedOut, false));
            var cursor = await CheckInCollection.FindAsync(filter);
            return cursor.FirstOrDefault();
        }
        public async Task<CheckIn> GetCheckIn(int checkInId)
        {
            // A check-in's checkInId is its document _id.
            BsonDocument filter = new BsonDocument { { "_id", checkInId } };
            var cursor = await CheckInCollection.FindAsync(filter);
            return cursor.FirstOrDefault();
        }

        public async Task SaveCheckIn(CheckIn e)
        {
            await checkInIdLock.WaitAsync();
            try
            {
                // A positive id is kept as given. Zero or a negative id makes the save generate a
                // new one.
                if (e.checkInId <= 0)
                {
                    // New ids are the current maximum _id plus one, or 1 on an empty collection. The
                    // read and the insert run under one lock, so two concurrent saves get different
                    // ids.
                    string scriptMax = "[" +
                               "{'$group': {_id:'Max', 'Max' : {'$max' : '$_id'}}}" +
                               "]";
                    var pipe = BsonSerializer.Deserialize<BsonArray>(scriptMax)
                                    .Select(x => x as BsonDocument).ToList();
                    var rsMax = await CheckInCollection.AggregateAsync<dynamic>(pipe);
                    var objMax = rsMax.FirstOrDefault();
                    // Example: if the highest _id is 41, latest is 41 and the new id is 42. On an
                    // empty collection the aggregation yields no document, objMax is null and the
                    // id becomes 1.
                    int latest =objMax == null || objMax.Max == null? 0 : (int)objMax.Max;
                    e.checkInId = latest + 1;
                    
                }
                await CheckInCollection.InsertOneAsync(e);
            }
            finally
            {
                // Released in finally, so a failed aggregation or insert does not leave the lock
                // held and block later saves.
                checkInIdLock.Release();
            }
        }

        public async Task UpdateCheckIn(CheckIn e)
        {
            var filter = new BsonDocument(); 
            filter.Add("_id", e.checkInId);
            // Replaces the whole stored document matched by _id with e. If no document matches,
            // nothing is written.
            await CheckInCollection.ReplaceOneAsync(filter, e);
        }

        public async Task DeleteCheckIn(CheckIn e)
        {
            var filter = new BsonDocument();
            filter.Add("_id", e.checkInId);
            await CheckInCollection.DeleteOneAsync(filter);
        }
        #endregion

        #region [--CHECKOUT--]
        public async Task<CheckOut> GetDataForCheckOut(int checkInId)
        {
            var checkIn = await GetCheckIn(checkInId);
            var checkOut =  mapper.Map<CheckOut>(checkIn);
            // The array is sized to the check-in's service count, but the loop fills one slot per
            // joined pair. Services with no matching master leave trailing slots null.
            checkOut.Services = new CheckOutDetailDto[checkIn.Services.Length];
            var index = 0;
            var serviceMasters = await GetServices("");
            var customer = await daCustomer.GetCustomer(checkIn.CUSTOMER.CUSID)??throw new Exception("Customer Info could not be found.");
            // A new HttpContextAccessor still reads the current request's context. When there is
            // no user, the name passed is empty.
            var balance = await daCustomer.getCustomerBalance(customer.couponNo, new HttpContextAccessor().HttpContext?.User?.Identity?.Name ?? "", 1);
            // Inner join on service id. Each check-in service is paired with its master's
            // MappingCode, and services without a master are dropped.
            var items = serviceMasters.Join(checkIn.Services, x => x.SERVICEID, y => y.service.id, (x, y) => new { MCODE = x.MappingCode, service = y });
            (var scheme, var balanceAmount) = await daPOS.GetSchemeDetailsForBill(new
            {
                walkInCUSID = checkIn.CUSTOMER.CUSID,
                currentDate = items.Select(x => new { MCODE = x.MCODE }),
                mCode = checkIn.branch.branchId,
                balanceAmount = balance?.value ?? 0
        }).ConfigureAwait(true);
            // The balance amount returned by the POS scheme lookup is recorded as the amount
            // utilized on this check-out.
            checkOut.balanceUtilized = balanceAmount;
            foreach(var service in items)
            {
                // Takes the first scheme line whose MCODE matches the service's mapping code.
                var sc = scheme.FirstOrDefault(x => x.MCODE == service.MCODE);
                var dto = mapper.Map<CheckOutDetailDto>(service.service);
                dto.mcode = service.MCODE; 

                dto.unit = sc.BASEUNIT;
                // Quantity is fixed at 1, so amount always equals the rate.
                dto.quantity = 1;
                dto.rate = sc.RATE_A;
                dto.amount = dto.rate * dto.quantity;
                dto.discount = sc.DISAMOUNT;
                dto.vat = (dto.amount - dto.discount) * .13M;
                // VAT is 13% of the amount after discount, and the net is that amount plus VAT.
                // Example: amount 1000, discount 100 gives vat 117 and netAmount 1017.
                dto.netAmount = dto.amount - dto.discount + dto.vat;

                checkOut.Services[index++] = dto;
            }
            return checkOut;
        }

        public async Task SaveCheckOut(CheckOut e)
        {
            await checkOutIdLock.WaitAsync();
            try
            {
                if (e.checkOutId <= 0)
                {
                    string scriptMax = "[" +
                               "{'$group': {_id:'Max', 'Max' : {'$max' : '$_id'}}}" +
                               "]";
                    var pipe = BsonSerializer.Deserialize<BsonArray>(scriptMax)
                                    .Select(x => x as BsonDocument).ToList();
                    var rsMax = await CheckOutCollection.AggregateAsync<dynamic>(pipe);
                    var objMax = rsMax.FirstOrDefault();
                    int latest = objMax == null || objMax.Max == null ? 0 : (int)objMax.Max;
                    e.checkOutId = latest + 1;
                }
                // Takes the first customer returned for the check-out's CUSID. The check-in
                // balance call passes 1 as its last argument, while this one passes 0.
                var customer = ((await daCustomer.GetCustomers(1, 1, null,null,e.CUSTOMER.CUSID))?.result as IEnumerable<Customer>)?.FirstOrDefault();
                var balance = await daCustomer.getCustomerBalance(customer.couponNo, new HttpContextAccessor().HttpContext?.User?.Identity?.Name ?? "", 0);

                var branches = await (daCustomer as DAccess).GetBranches();
                // The outlet sent to the POS layer is the dbId of the branch whose branchId
                // matches the check-out's branch. It is null when no branch matches.
                var outletId = branches?.FirstOrDefault(x => x.branchId == e.branch.branchId)?.dbId;
                var proforma = await daPOS.SaveProforma(e, outletId);
                // The proforma number is set before the insert, so the stored check-out carries
                // it.
                e.proformaNo = proforma.result.ToString();
                await CheckOutCollection.InsertOneAsync(e);
            }
            finally
            {
                checkOutIdLock.Release();
            }

            // This runs after the lock is released, so closing the check-in and updating schedules
            // are not serialized with other saves. If a step here throws, the check-out is already
            // stored.
            var checkIn = await GetCheckIn(e.checkInId);
            checkIn.isCheckedOut = true;
            await UpdateCheckIn(checkIn);
            foreach(var item in checkIn.Services)
            {
                // Only services with a non-zero scheduleId are tied to a schedule. Each such
                // schedule gets its STATUS set to 3 and is written back.
                if (item.scheduleId != 0)
                {
                    var schedule = await daSchedule.GetSchedule(item.scheduleId);
                    schedule.STATUS = 3;
                    await daSchedule.UpdateSchedule(schedule);
                }
            }
        }
        public async Task<CheckOut> GetCheckOut(int checkOutId)
        {
            // Looks up by _id, which holds checkOutId, and returns null when nothing matches.
            BsonDocument filter = new BsonDocument { { "_id", checkOutId } };
            var cursor = await CheckOutCollection.FindAsync(filter);
            return cursor.FirstOrDefault();
        }

        public async Task UpdateCheckOut(CheckOut e)
        {
            var filter = new BsonDocument();
            filter.Add("_id", e.checkOutId);
            // Replaces the whole stored check-out matched by checkOutId. If no document matches,
            // nothing is written.
            await CheckOutCollection.ReplaceOneAsync(filter, e);
        }

        public async Task DeleteCheckOut(CheckOut e)
        {
            var filter = new BsonDocument();
            filter.Add("_id", e.checkOutId);
            // Deletes by checkOutId only. The linked check-in and schedules are left as they are.
            await CheckOutCollection.DeleteOneAsync(filter);
        }
        #endregion
    }
}
