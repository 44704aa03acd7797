/*
 * Stores and queries appointment schedules, short-lived booking holds, treatments and
 * service-series sales in MongoDB, and writes billing rows to a SQL Server database through
 * Dapper. Booking checks collect the bookings of an employee, a room and a customer on one date
 * from both the Schedule and TempSchedule collections, then the tuple-returning
 * ValidateScheduleTime tests a proposed start and end against them. getTimeSlotForAppointment
 * reuses that check while it walks the clinic day in steps of one service length. GetFreeTimes
 * takes a separate route: it turns busy periods into free blocks with GetFreeTimeBlocks and pairs
 * employees with rooms in FindAvailableAppointments. SaveBillingInfo allocates numbers under
 * billingLock, consumes series uses through the private CheckSeries and writes its SQL rows in one
 * transaction.
 */
using IMSExtentionLibrary;
using BelneRa.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json.Linq;
using SPA_API.Dtos;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static Dapper.SqlMapper;

namespace SPA_API.DataAccess
{
    /// <summary>
    /// Each public method runs on its own. The shared state is the collection handles bound at
    /// construction, plus _client and _database, which GetSendSmsList can replace.
    /// </summary>
    public class ScheduleDataAccess : DAccess, IScheduleDataAccess
    {
        /// <summary>
        /// Handles for the collections named in the constructor. Each is bound once and reused by
        /// every method that uses that field.
        /// </summary>
        private readonly IMongoCollection<ScheduleInterface> ScheduleCollection;
        private readonly IMongoCollection<Treatment> TreatmentCollection;
        private readonly IMongoCollection<TempScheduleDetails> TempScheduleCollection;
        private readonly IMongoCollection<Prescription> PrescriptionCollection;
        private readonly IMongoCollection<Disease> DiseaseCollection;
        private readonly IMongoCollection<Medication> MedicationCollection;
        /// <summary>
        /// Used only by GetFreeTimes to load the requested service.
        /// </summary>
        private readonly IServiceDataAccess daService;
        /// <summary>
        /// The base constructor runs first, so _database is already in place when the collections
        /// are bound here by their fixed names.
        /// </summary>
        public ScheduleDataAccess(IAppState _appState, IServiceDataAccess _daService, Microsoft.Extensions.Caching.Memory.IMemoryCache _memoryCache) : base(_appState, _memoryCache)
        {
            ScheduleCollection = _database.GetCollection<ScheduleInterface>("Schedule");
            TreatmentCollection = _database.GetCollection<Treatment>("Treatment");
            TempScheduleCollection = _database.GetCollection<TempScheduleDetails>("TempSchedule");
            PrescriptionCollection = _database.GetCollection<Prescription>("Prescription");
            DiseaseCollection = _database.GetCollection<Disease>("Disease");
            MedicationCollection = _database.GetCollection<Medication>("Medication");
            daService = _daService;
        }

        /// <summary>
        /// Returns the value as a double-quoted, escaped JSON string literal so it can be spliced
        /// into the hand-built filter and pipeline text below. Quotes inside the value stay inside
        /// the literal; for example O"Neil becomes "O\"Neil". A null value becomes an empty quoted
        /// string.
        /// </summary>
        private static string ToJsonString(string value)
        {
            return Newtonsoft.Json.JsonConvert.ToString(value ?? string.Empty);
        }

        /// <summary>
        /// The empty filter matches every schedule document, and the whole result is loaded into a
        /// list synchronously.
        /// </summary>
        public IEnumerable<ScheduleInterface> GetScheduleList()
        {
            var filter = new BsonDocument();

            return ScheduleCollection.Find<ScheduleInterface>(filter).ToList();
        }
        /// <summary>
        /// Matches on _id, which holds ScheduleId. Returns null when nothing matches. When a
        /// schedule is found, it is completed with the check-in time from the activity log.
        /// </summary>
        public async Task<ScheduleInterface> GetSchedule(int ScheduleId)
        {
            var filter = new BsonDocument { { "_id", ScheduleId } };
            var result = await ScheduleCollection.FindAsync<ScheduleInterface>(filter);
            var Schedule = result.FirstOrDefault();
            if (Schedule != null)
                Schedule.checkInTime = await getCheckInTime(ScheduleId);
            return Schedule;
        }
        /// <summary>
        /// Both filters must hold. DateTime.Today is local midnight, so bookings made earlier today
        /// still count as upcoming.
        /// </summary>
        public async Task<IEnumerable<ScheduleInterface>> GetUpcomingSchedules(string customerId)
        {
            var filter1 = Builders<ScheduleInterface>.Filter.Eq(s => s.CUSTOMER.CUSID, customerId);
            var filter2 = Builders<ScheduleInterface>.Filter.Gte(s => s.DATE, DateTime.Today);
            var result = await ScheduleCollection.Find(Builders<ScheduleInterface>.Filter.And(filter1, filter2)).ToListAsync();
            return result;
        }
        /// <summary>
        /// A ScheduleId of zero or below gets a new id, one past the highest stored _id. For
        /// example, a highest id of 41 gives 42, and an empty collection gives 1. A positive id is
        /// kept and inserted as given, so it must not already exist as an _id.
        /// </summary>
        public async Task SaveSchedule(ScheduleInterface e)
        {
            if (e.ScheduleId <= 0)
            {
                // $group with a constant _id folds every document into one group, whose Max field
                // is the largest _id.
                string opt = "[{'$group': {_id:'Max', 'Max' : {'$max' : '$_id'}}}]";
                var bsonOpt = BsonSerializer.Deserialize<BsonArray>(opt);
                List<BsonDocument> Opt = bsonOpt.Select(x => x as BsonDocument).ToList();
                dynamic max_id = (await ScheduleCollection.AggregateAsync<dynamic>(Opt)).FirstOrDefault();
                // max_id is null when the collection is empty, and its Max can be null too. Both
                // checks fall back to 0, so the first id becomes 1.
                var id = max_id == null ? 0 : max_id.Max;
                var newId = id == null ? 0 : id;
                e.ScheduleId = newId + 1;
            }
            await ScheduleCollection.InsertOneAsync(e);
        }
        /// <summary>
        /// Returns true when at least one schedule carries this GUID. The matches are materialized
        /// only to be counted.
        /// </summary>
        public async Task<bool> CheckGuid(string guid)
        {
            var filter = new BsonDocument { { "GUID", guid } };
            var result = await ScheduleCollection.FindAsync<ScheduleInterface>(filter);
            return result.ToList().Count > 0;
        }
        /// <summary>
        /// Replaces the whole stored document whose _id equals ScheduleId with e. Fields missing
        /// from e are not kept from the old document.
        /// </summary>
        public async Task UpdateSchedule(ScheduleInterface e)
        {
            var filter = new BsonDocument() { { "_id", e.ScheduleId } };
            await ScheduleCollection.ReplaceOneAsync(filter, e);
        }
        /// <summary>
        /// Only ScheduleId is read from e. The rest of the object plays no part in the delete.
        /// </summary>
        public async Task DeleteSchedule(ScheduleInterface e)
        {
            var filter = new BsonDocument() { { "_id", e.ScheduleId } };
            await ScheduleCollection.DeleteOneAsync(filter);
        }
        /// <summary>
        /// Deletes by DocumentId alone, the same way DeleteSchedule uses ScheduleId.
        /// </summary>
        public async Task DeleteTreatment(Treatment e)
        {
            var filter = new BsonDocument() { { "_id", e.DocumentId } };
            await TreatmentCollection.DeleteOneAsync(filter);
        }
        /// <summary>
        /// A customer can be deleted only while no schedule's embedded CUSTOMER._id equals c.
        /// </summary>
        public async Task<bool> CanDeleteCustomer(string c)
        {
            var filter = new BsonDocument() { { "CUSTOMER._id", c } };
            var result = await _database.GetCollection<ScheduleInterface>("Schedule").FindAsync<ScheduleInterface>(filter);
            return result.ToList().Count() == 0;
        }
        /// <summary>
        /// Without a serviceGuid, every hold under the GUID is removed. With one, only the holds of
        /// that service inside the GUID are removed. DeleteMany is used because a GUID can own
        /// several holds.
        /// </summary>
        public async Task DeleteTempSchedule(TempScheduleDetails p)
        {
            BsonDocument filter;
            if (string.IsNullOrEmpty(p.serviceGuid))
                filter = new BsonDocument { { "GUID", p.GUID } };
            else
                filter = new BsonDocument { { "GUID", p.GUID }, { "serviceGuid", p.serviceGuid } };
            await TempScheduleCollection.DeleteManyAsync(filter);
        }
        /// <summary>
        /// Removes temporary holds whose _id sorts before a cutoff near ten minutes ago. The _id of
        /// a hold is therefore compared as a date, and holds must be stored with a date _id for
        /// this to reach them.
        /// </summary>
        public async Task RemoveExpiredTempSchedule()
        {
            DateTime t = DateTime.Now;
            t = t.AddMinutes(-10);
            // Rebuilding the value from its ticks gives a DateTime whose Kind is Unspecified.
            t = new DateTime(t.Ticks);

            var utcDateTime = new BsonDateTime(t.ToLocalTime());
            // The BsonDateTime text is spliced into an ISODate literal, and the filter is then
            // parsed from that string.
            string opt = "{_id:{'$lt' : ISODate('" + utcDateTime.ToString() + "')}}";
            var bsonOpt = BsonSerializer.Deserialize<BsonDocument>(opt);
            await TempScheduleCollection.DeleteManyAsync(bsonOpt);
        }
        /// <summary>
        /// Inserts the hold as given. No id is assigned here, so the caller supplies _id.
        /// </summary>
        public async Task SaveTempSchedule(TempScheduleDetails tempSchedule)
        {
            await TempScheduleCollection.InsertOneAsync(tempSchedule);
        }
        /// <summary>
        /// Checks the clinic hours from settings first and returns their message before any
        /// database read. Then it loads the service list and the bookings of the employee, the room
        /// and the customer, and returns the message from the tuple overload, which is null when
        /// nothing clashes. Example: with opening at 09:00, a start of 08:45 is refused. A start
        /// exactly at openTime, or an end exactly at closeTime, passes.
        /// </summary>
        public async Task<string> ValidateScheduleTime(SVModel schedule)
        {
            var settings = getSetting();

            if (schedule.Date.Add(schedule.StartTime) < schedule.Date.Add(settings.openTime))
            {
                return "Cannot Add Schedule before the Clinic Opens";
            }
            else if (schedule.Date.Add(schedule.EndTime) > schedule.Date.Add(settings.closeTime))
            {
                return "Cannot Add Schedule after the Clinic Closes";
            }

            var utcDateTime = new BsonDateTime(schedule.Date.ToLocalTime());
            var ServiceList = (await GetServices("")).ToArray();
            var empSchedule = await getEmpAppointmentsForValidation(schedule.EmployeeId, schedule.ScheduleId, schedule.Date, schedule.Service, ServiceList);
            var roomSchedule = await getRoomAppointmentsForValidation(schedule.RoomNo, schedule.ScheduleId, schedule.serviceGuid, schedule.Date, schedule.Service, ServiceList);
            var cusSchedule = await getCusAppointmentsForValidation(schedule.CustomerId, schedule.ScheduleId, schedule.Date, schedule.Service, ServiceList);
            var validate = ValidateScheduleTime(schedule, ServiceList, empSchedule, roomSchedule, cusSchedule);
            return validate.message;
        }
        /// <summary>
        /// Returns the date, start and end of each booking line the employee already has on the
        /// date, taken from saved schedules and from temporary holds. A scheduleId above zero
        /// excludes that schedule, so an edited booking does not clash with its own stored copy;
        /// zero adds no exclusion.
        /// </summary>
        public async Task<List<ScheduleDetails>> getEmpAppointmentsForValidation(int empId, int scheduleId, DateTime appointmentDate, Service service, Service[] ServiceList)
        {
            string filterService = string.Empty;
            string tempServiceValidate = string.Empty;
            string editValidate = string.Empty;
            var utcDateTime = new BsonDateTime(appointmentDate.ToLocalTime());
            
            if (scheduleId > 0)
            {
                editValidate += ", '_id' : {'$ne' : " + scheduleId.ToString() + "}";
            }

            // With SkipTimeValidationSS, lines of this same service are left out, so the employee
            // may hold overlapping bookings of that service.
            if (service.SkipTimeValidationSS)
            {
                filterService = ", 'multipleServiceList.SERVICE._id' : {'$ne' : " + service.SERVICEID.ToString() + "}";
                tempServiceValidate = ", 'SERVICE._id' : {'$ne' : " + service.SERVICEID.ToString() + "}";
            }

            // SkipTimeValidation leaves out this service and every service flagged the same way.
            // Example: service 5 flagged, with 5 and 8 flagged in the list, gives $nin [5, 5, 8];
            // the repeated id does no harm. Because this block runs second, it replaces the filter
            // the SS flag set.
            if (service.SkipTimeValidation)
            {
                string r = service.SERVICEID.ToString();
                foreach (var s in ServiceList.Where(x => x.SkipTimeValidation == true))
                {
                    r += ", " + s.SERVICEID.ToString();
                }
                filterService = ", 'multipleServiceList.SERVICE._id' : {'$nin' : [" + r + "]}";
                tempServiceValidate = ", 'SERVICE._id' : {'$nin' : [" + r + "]}";
            }

            // The first $match keeps whole schedule documents that have any line for the employee
            // on that exact DATE. On an array path, $ne and $nin keep a document only when none of
            // its lines carry an excluded id. $unwind then splits the lines, the second $match
            // drops other employees' lines, and $project renames the fields into the
            // ScheduleDetails shape.
            string opt = "[{'$match':{'DATE' : ISODate('" + utcDateTime.ToString() + "'), 'multipleServiceList.EMPLOYEE._id' : " + empId.ToString() + filterService + editValidate + "}}, \r\n" +
                          "{'$unwind':'$multipleServiceList'},\r\n" +
                          "{'$match':{'multipleServiceList.EMPLOYEE._id' : " + empId.ToString() + "}},\r\n" +
                          "{'$project': {'_id':0,'DATE' : '$DATE', 'STARTTIME' : '$multipleServiceList.STARTTIME', 'ENDTIME' : '$multipleServiceList.ENDTIME'}}]";
            var bsonOpt = BsonSerializer.Deserialize<BsonArray>(opt);
            List<BsonDocument> Opt = bsonOpt.Select(x => x as BsonDocument).ToList();

            // DATE must equal the day value exactly, so a stored DATE with a different time part
            // does not match.
            var schedules = (await ScheduleCollection.AggregateAsync<ScheduleDetails>(Opt)).ToList();
            // Holds keep EMPLOYEE, SERVICE and the times as flat fields, one service per document,
            // so this pipeline needs no $unwind.
            opt = "[{'$match' : {'DATE' : ISODate('" + utcDateTime.ToString() + "'), 'EMPLOYEE._id' : " + empId.ToString() + tempServiceValidate + editValidate + "}}," +
                "{'$project': {'_id':0,'DATE' : '$DATE', 'STARTTIME' : '$STARTTIME', 'ENDTIME' : '$ENDTIME'}}]";
            bsonOpt = BsonSerializer.Deserialize<BsonArray>(opt);
            Opt = bsonOpt.Select(x => x as BsonDocument).ToList();
            schedules.AddRange((await TempScheduleCollection.AggregateAsync<ScheduleDetails>(Opt)).ToList());

            return schedules;
        }
        /// <summary>
        /// Works like the employee query but keys on ROOM._id and uses the room-specific skip
        /// flags. The room id is quoted through ToJsonString because it is a string.
        /// </summary>
        public async Task<List<ScheduleDetails>> getRoomAppointmentsForValidation(string roomNo, int scheduleId, string serviceGuid, DateTime appointmentDate, Service service, Service[] ServiceList)
        {
            string filterService = string.Empty;
            string tempServiceValidate = string.Empty;
            string editValidate = string.Empty;
            var utcDateTime = new BsonDateTime(appointmentDate.ToLocalTime());

            if (scheduleId > 0)
            {
                editValidate += ", '_id' : {'$ne' : " + scheduleId.ToString() + "}";
            }

            // SkipTimeValidationRoomSS leaves out only this service's lines, so the room can host
            // overlapping bookings of the same service.
            if (service.SkipTimeValidationRoomSS)
            {
                filterService = ", 'multipleServiceList.SERVICE._id' : {'$ne' : " + service.SERVICEID.ToString() + "}";
                tempServiceValidate = ", 'SERVICE._id' : {'$ne' : " + service.SERVICEID.ToString() + "}";
            }

            // SkipTimeValidationRoom widens the exclusion to every room-flagged service and
            // overrides the SS filter set just above.
            if (service.SkipTimeValidationRoom)
            {
                string r = service.SERVICEID.ToString();
                foreach (var s in ServiceList.Where(x => x.SkipTimeValidationRoom == true))
                {
                    r += ", " + s.SERVICEID.ToString();
                }
                filterService = ", 'multipleServiceList.SERVICE._id' : {'$nin' : [" + r + "]}";
                tempServiceValidate = ", 'SERVICE._id' : {'$nin' : [" + r + "]}";
            }

            string opt = "[{'$match':{'DATE' : ISODate('" + utcDateTime.ToString() + "'), 'multipleServiceList.ROOM._id' : " + ToJsonString(roomNo) + filterService + editValidate + "}}, \r\n" +
                          "{'$unwind':'$multipleServiceList'},\r\n" +
                          "{'$match':{'multipleServiceList.ROOM._id' : " + ToJsonString(roomNo) + "}},\r\n" +
                          "{'$project': {'_id':0, 'DATE' : '$DATE', 'STARTTIME' : '$multipleServiceList.STARTTIME', 'ENDTIME' : '$multipleServiceList.ENDTIME'}}]";
            var bsonOpt = BsonSerializer.Deserialize<BsonArray>(opt);
            List<BsonDocument> Opt = bsonOpt.Select(x => x as BsonDocument).ToList();

            var schedules = (await ScheduleCollection.AggregateAsync<ScheduleDetails>(Opt)).ToList();
            // Holds whose serviceGuid equals the caller's are skipped, so a booking session's own
            // holds do not block its room.
            opt = "[{'$match' : {'DATE' : ISODate('" + utcDateTime.ToString() + "'), 'serviceGuid' : {$ne: " + ToJsonString(serviceGuid) + "}, 'ROOM._id' : " + ToJsonString(roomNo) + tempServiceValidate + editValidate + "}}," +
                "{'$project': {'_id':0,'DATE' : '$DATE', 'STARTTIME' : '$STARTTIME', 'ENDTIME' : '$ENDTIME'}}]";
            bsonOpt = BsonSerializer.Deserialize<BsonArray>(opt);
            Opt = bsonOpt.Select(x => x as BsonDocument).ToList();
            schedules.AddRange((await TempScheduleCollection.AggregateAsync<ScheduleDetails>(Opt)).ToList());

            return schedules;
        }
        /// <summary>
        /// Works like the employee query, but any line in a schedule of this customer counts,
        /// because every line of that document belongs to the customer. For that reason no second
        /// $match follows the $unwind. Only the SkipTimeValidationCustomer flag applies here, with
        /// the same $nin list rule.
        /// </summary>
        public async Task<List<ScheduleDetails>> getCusAppointmentsForValidation(string customerId, int scheduleId, DateTime appointmentDate, Service service, Service[] ServiceList)
        {
            string filterService = string.Empty;
            string tempServiceValidate = string.Empty;
            string editValidate = string.Empty;
            var utcDateTime = new BsonDateTime(appointmentDate.ToLocalTime());

            if (scheduleId > 0)
            {
                editValidate += ", '_id' : {'$ne' : " + scheduleId.ToString() + "}";
            }

            if (service.SkipTimeValidationCustomer)
            {
                string r = service.SERVICEID.ToString();
                foreach (var s in ServiceList.Where(x => x.SkipTimeValidationCustomer == true))
                {
                    r += ", " + s.SERVICEID.ToString();
                }
                filterService = ", 'multipleServiceList.SERVICE._id' : {'$nin' : [" + r + "]}";
                tempServiceValidate = ", 'SERVICE._id' : {'$nin' : [" + r + "]}";
            }

            string opt = "[{'$match':{'DATE' : ISODate('" + utcDateTime.ToString() + "'), 'CUSTOMER._id' : " + ToJsonString(customerId) + filterService + editValidate + "}}, \r\n" +
                          "{'$unwind':'$multipleServiceList'},\r\n" +
                          "{'$project': {'_id':0, 'DATE' : '$DATE', 'STARTTIME' : '$multipleServiceList.STARTTIME', 'ENDTIME' : '$multipleServiceList.ENDTIME'}}]";
            var bsonOpt = BsonSerializer.Deserialize<BsonArray>(opt);
            List<BsonDocument> Opt = bsonOpt.Select(x => x as BsonDocument).ToList();

            var schedules = ScheduleCollection.Aggregate<ScheduleDetails>(Opt).ToList();
            // Temporary holds store the customer as a flat CUSTOMERID rather than an embedded
            // CUSTOMER document.
            opt = "[{'$match' : {'DATE' : ISODate('" + utcDateTime.ToString() + "'), 'CUSTOMERID' : " + ToJsonString(customerId) + tempServiceValidate + editValidate + "}}," +
                "{'$project': {'_id':0,'DATE' : '$DATE', 'STARTTIME' : '$STARTTIME', 'ENDTIME' : '$ENDTIME'}}]";
            bsonOpt = BsonSerializer.Deserialize<BsonArray>(opt);
            Opt = bsonOpt.Select(x => x as BsonDocument).ToList();
            schedules.AddRange((await TempScheduleCollection.AggregateAsync<ScheduleDetails>(Opt)).ToList());

            return schedules;
        }
        /// <summary>
        /// Tests the proposed interval against the employee, room and customer bookings, in that
        /// order, and returns the first clash together with the booking that clashes. Touching
        /// intervals pass. For example, an existing booking from 10:00 to 10:30 allows a new one
        /// from 10:30 to 11:00, but not one from 10:15 to 10:45.
        /// </summary>
        public (bool valid, ScheduleDetails exeptionSchedule, string message) ValidateScheduleTime(SVModel schedule, Service[] ServiceList, List<ScheduleDetails> empSchedule, List<ScheduleDetails> roomSchedule, List<ScheduleDetails> cusSchedule)
        {
            Service service = schedule.Service;
            var schedules = empSchedule;
            // The first pass catches a start that lies inside an existing booking's
            // start-inclusive, end-exclusive span. Ordering by end time descending means the clash
            // reported is the one ending latest, which getTimeSlotForAppointment then jumps past.
            foreach (var item in schedules.OrderByDescending(x => x.EndTime))
            {
                if (schedule.Date.Add(schedule.StartTime) >= item.DATE.Add(item.StartTime) && item.DATE.Add(item.EndTime) > schedule.Date.Add(schedule.StartTime))
                {
                    return (false, item, "Schedule start time Conflicts with previous schedule for selected Employee");
                }
            }
            // The second pass catches an existing booking that starts inside the proposed span,
            // for example an existing 10:45 start against a proposal from 10:30 to 11:00. Together
            // with the first pass, this covers every overlap.
            foreach (var item in schedules.OrderBy(x => x.StartTime))
            {
                if (schedule.Date.Add(schedule.StartTime) <= item.DATE.Add(item.StartTime) && item.DATE.Add(item.StartTime) < schedule.Date.Add(schedule.EndTime))
                {
                    return (false, item, "Schedule start time Conflicts with next schedule for selected Employee");
                }
            }

            // The same two passes are repeated for the room bookings, then for the customer
            // bookings, each with its own message.
            schedules = roomSchedule;
            foreach (var item in schedules.OrderByDescending(x => x.EndTime))
            {
                if (schedule.Date.Add(schedule.StartTime) >= item.DATE.Add(item.StartTime) && item.DATE.Add(item.EndTime) > schedule.Date.Add(schedule.StartTime))
                {
                    return (false, item, "Schedule start time Conflicts with previous schedule for selected ROOM");
                }
            }
            foreach (var item in schedules.OrderBy(x => x.StartTime))
            {
                if (schedule.Date.Add(schedule.StartTime) <= item.DATE.Add(item.StartTime) && item.DATE.Add(item.StartTime) < schedule.Date.Add(schedule.EndTime))
                {
                    return (false, item, "Schedule start time Conflicts with next schedule for selected ROOM");
                }
            }

            schedules = cusSchedule;
            foreach (var item in schedules.OrderByDescending(x => x.EndTime))
            {
                if (schedule.Date.Add(schedule.StartTime) >= item.DATE.Add(item.StartTime) && item.DATE.Add(item.EndTime) > schedule.Date.Add(schedule.StartTime))
                {
                    return (false, item, "Schedule start time Conflicts with previous schedule for selected Customer");
                }
            }
            foreach (var item in schedules.OrderBy(x => x.StartTime))
            {
                if (schedule.Date.Add(schedule.StartTime) <= item.DATE.Add(item.StartTime) && item.DATE.Add(item.StartTime) < schedule.Date.Add(schedule.EndTime))
                {
                    return (false, item, "Schedule start time Conflicts with next schedule for selected Customer");
                }
            }

            // A null message on success is what the async overload hands back to its caller.
            return (true, null, null);
        }

        /// <summary>
        /// Builds a list of start times, each offered with the first employee and room pair that is
        /// free then. The service's staff and rooms are first narrowed to those present in the
        /// branch, and then to empId or roomNo when these are given.
        /// </summary>
        public async Task<object> getTimeSlotForAppointment(string branchId, string customerId, int serviceId, int empId, string roomNo, DateTime appointmentDate)
        {
            IdNameDtos<int>[] employees;
            string filterService = string.Empty;
            string tempServiceValidate = string.Empty;
            string editValidate = string.Empty;
            var utcDateTime = new BsonDateTime(appointmentDate.ToLocalTime());

            Service[] serviceList = (await GetServices(branchId)).ToArray();
            Service service = serviceList.FirstOrDefault(x => x.SERVICEID == serviceId);
            var branchEmp = await GetEmployees(branchId);
            var rooms = await GetRooms(branchId);

            // Join keeps a service employee only when the branch also lists that employee id. The
            // projection keeps the service's own id and name entries.
            employees = service.employees.Join(branchEmp, a => a.id, b => b.EMPLOYEEID, (a, b) => a).ToArray();

            if (empId > 0)
            {
                employees = employees.Where(x => x.id == empId).ToArray();
            }

            IdNameDtos<string>[] roomList = service.rooms.Join(rooms, a => a.id, b => b.ROOMNO, (a, b) => a).ToArray();
            if (!string.IsNullOrEmpty(roomNo))
            {
                roomList = roomList.Where(x => x.id.Equals(roomNo)).ToArray();
            }
            // Bookings are loaded once per employee and once per room before the time loop, so the
            // loop itself runs in memory.
            var empAppnts = employees.Select(x => new { id = x.id, empApnts = new List<ScheduleDetails>() }).ToList();
            foreach(var item in empAppnts)
            {
                item.empApnts.AddRange(await getEmpAppointmentsForValidation(item.id, 0, appointmentDate, service, serviceList));
            }

            var roomAppnts = roomList.Select(x => new { id = x.id, roomApnts = new List<ScheduleDetails>() }).ToList();
            foreach (var item in roomAppnts)
            {
                item.roomApnts.AddRange(await getRoomAppointmentsForValidation(item.id, 0, null, appointmentDate, service, serviceList));
            }

            var cusAppnts = await getCusAppointmentsForValidation(customerId, 0, appointmentDate, service, serviceList);

            // A cross join, ordered employee first. For example, two employees and three rooms
            // give six pairs, tried in that order for each start time.
            var unpartitionedResources = from a in empAppnts
                                         from b in roomAppnts
                                         select new { empId = a.id, empApnts = a.empApnts, roomNo = b.id , roomApnts = b.roomApnts };
            List<object> avlSchedule = new List<object>();
            var settings = getSetting();
            // A start is tried only if a full service still ends by closing time. Example: opening
            // at 09:00, closing at 12:00 and a 60-minute service give 09:00, 10:00 and 11:00 when
            // nothing clashes.
            for (TimeSpan startTime = settings.openTime; startTime.Add(TimeSpan.FromMinutes(service.TIMEDURATION_MIN)) <= settings.closeTime; startTime = startTime.Add(TimeSpan.FromMinutes(service.TIMEDURATION_MIN)))
            {
                foreach (var app in unpartitionedResources)
                {
                    SVModel schedule = new SVModel();
                    schedule.CustomerId = customerId;
                    schedule.EmployeeId = app.empId;
                    schedule.Service = service;
                    schedule.RoomNo = app.roomNo;
                    schedule.Date = appointmentDate;
                    // Only the time of day matters here, so today's date serves as the base for
                    // the formatted text.
                    schedule.STARTTIME = DateTime.Today.Add(startTime).ToString("hh:mm tt");
                    schedule.ENDTIME = DateTime.Today.Add(startTime.Add(TimeSpan.FromMinutes(service.TIMEDURATION_MIN))).ToString("hh:mm tt");
                    var validation = ValidateScheduleTime(schedule, serviceList, app.empApnts, app.roomApnts, cusAppnts);
                    if (validation.valid)
                    {
                        avlSchedule.Add(new { empId = app.empId, roomNo = app.roomNo, fromTime = DateTime.Today.Add(startTime).ToString("hh:mm tt") });
                        // Stops at the first free pair, so each start time appears at most once in
                        // the result.
                        break;
                    }
                    else
                    {
                        // On a clash the loop start time moves forward so that, after the loop
                        // step adds one service duration, the next start tried is the clashing
                        // booking's end. Example: 30-minute service, clash with a booking ending
                        // at 11:15, so the next start tried is 11:15. It never moves back, so the
                        // loop always advances. Later resource pairs in the same pass are tested
                        // from the moved start.
                        var next = validation.exeptionSchedule.EndTime.Subtract(TimeSpan.FromMinutes(service.TIMEDURATION_MIN));
                        if (next > startTime)
                            startTime = next;
                    }
                }
            }
            return avlSchedule;
        }

        /// <summary>
        /// Looks up the order status for schedule.KOTID in the billing database. It returns a
        /// message when no status row exists or when the bill has already been saved; otherwise it
        /// marks the order CANCELED. An empty string means success, and any other string is an
        /// error for the caller to show.
        /// </summary>
        public async Task<string> CancelBill(ScheduleInterface schedule)
        {
            try
            {
                var connectionString = GetSqlConnectionString();
                if (!string.IsNullOrEmpty(connectionString))
                {
                    using var conn = new SqlConnection(connectionString);
                    var currentStatus = await conn.ExecuteScalarAsync<string>("SELECT [STATUS] from RMD_KOTMAIN_STATUS WHERE KOTID = @KOTID", new { KOTID = schedule.KOTID });
                    if (string.IsNullOrEmpty(currentStatus))
                        return "Bill Info for this Appointment is not found";
                    // The BILLED comparison ignores case, so a stored Billed or billed also blocks
                    // the cancel.
                    if (currentStatus.Equals("BILLED", StringComparison.CurrentCultureIgnoreCase))
                        return "Bill for this Appointment is already saved.";
                    await conn.ExecuteAsync("UPDATE RMD_KOTMAIN_STATUS SET [STATUS] = 'CANCELED' WHERE KOTID = @KOTID", new { KOTID = schedule.KOTID });
                }
                else
                {
                    return "Billing connection setting not found.";
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Walks down to the innermost exception, so the caller gets the root message
                // rather than a wrapper's message.
                Exception orgEx = ex;
                while (orgEx.InnerException != null) orgEx = orgEx.InnerException;
                return orgEx.Message;
            }
        }
        /// <summary>
        /// Turns the services of a schedule into billing rows. A service that a series sale covers
        /// consumes one series use and adds inventory lines for its recipe materials. Any other
        /// service becomes a priced order line. Returns an empty string on success, a message when
        /// no connection string is set, or the innermost exception message.
        /// </summary>
        public async Task<string> SaveBillingInfo(ScheduleInterface schedule)
        {
            string InsertQueryForInvMain = "INSERT INTO INVMAIN (VCHRNO, DIVISION, TRNDATE, BSDATE, TRNTIME, TOTAMNT, VATAMNT, NETAMNT, TRNMODE, TRNUSER, TERMINAL, TAXABLE, NONTAXABLE, TRN_DATE, BS_DATE, EDATE, VNUM, VoucherType) VALUES (@VCHRNO, @DIVISION, @TRNDATE, @BSDATE, @TRNTIME, @TOTAMNT, @VATAMNT, @NETAMNT, @TRNMODE, @TRNUSER, @TERMINAL, @TAXABLE, @NONTAXABLE, @TRN_DATE, @BS_DATE, @EDATE, @VNUM, 'DM')";
            string InsertQueryForInvProd = "INSERT INTO INVPROD (VCHRNO, CHALANNO, DIVISION, MCODE, UNIT, Quantity, RealQty, AltQty, RATE, AMOUNT, VAT, REALRATE, WAREHOUSE, ALTRATE, NCRATE, PRATE, CRATE, SNO, VoucherType, PhiscalID,  ITEMDESC, TAXABLE, NONTAXABLE, NETAMOUNT, REMARKS) VALUES (@VCHRNO, @CHALANNO, @DIVISION, @MCODE, @UNIT, @Quantity, @RealQty, @AltQty, @RATE, @AMOUNT, @VAT, @REALRATE, @WAREHOUSE, @ALTRATE, @NCRATE, @PRATE, @CRATE, @SNO, 'DM', @PhiscalID,  @ITEMDESC, @TAXABLE, @NONTAXABLE, @NETAMOUNT, @REMARKS)";

            string InsertQueryForKotMain = "INSERT INTO RMD_KOTMAIN (KOTID, TABLENO, TRNDATE, BSDATE, TRNTIME, TOTAMNT, VATAMNT, NETAMNT, TRNUSER,DIVISION, BILLTO, BILLTOADD, BILLTOVAT, MEMID) values(@KOTID, @TABLENO, @TRNDATE, @BSDATE, @TRNTIME, @TOTAMNT, @VATAMNT, @NETAMNT, @TRNUSER, @DIVISION, @BILLTO, @BILLTOADD, @BILLTOVAT, @MEMID)";
            string InsertQueryForKotProd = "INSERT INTO RMD_KOTPROD(KOTID, TABLENO, MCODE, UNIT, Quantity, RealQty, RATE, AMOUNT, VAT, SNO, DIVISION, NAMNT, WAITERNAME, KOTTIME, DISPATCHTIME) VALUES(@KOTID, @TABLENO, @MCODE, @UNIT, @Quantity, @RealQty, @RATE, @AMOUNT, @VAT, @SNO, @DIVISION, @NAMNT, @WAITERNAME, @KOTTIME, @DISPATCHTIME)";
            string InsertQueryForKotStatus = "INSERT INTO RMD_KOTMAIN_STATUS (KOTID, TABLENO, STATUS, PREBILL_STATUS, REF_PREBILL_NOS) VALUES(@KOTID, @TABLENO, 'ACTIVE', 0, '')";
            try
            {
                var setting = getSetting();
                var connectionString = GetSqlConnectionString();
                if (!string.IsNullOrEmpty(connectionString))
                {
                    using var conn = new SqlConnection(connectionString);
                    TrnMain invMain = new TrnMain
                    {
                        DIVISION = setting.Division,
                        TRNDATE = DateTime.Today,
                        TRNTIME = DateTime.Now.ToString("hh:mm:ss tt"),
                        TRNUSER = setting.User,
                        TERMINAL = setting.Terminal,
                        TRN_DATE = DateTime.Today,
                        EDATE = DateTime.Today,
                        TRNMODE = "Cosnumption"
                    };
                    KotMain kotMain = new KotMain
                    {
                        TABLENO = schedule.CUSTOMER.NAME,
                        BILLTO = schedule.CUSTOMER.NAME,
                        BILLTOADD = schedule.CUSTOMER.ADDRESS,
                        BILLTOVAT = schedule.CUSTOMER.CUSID,
                        TRNDATE = DateTime.Today.Date,
                        BSDATE = string.Empty,
                        TRNTIME = DateTime.Now.ToString("hh:mm tt"),
                        TRNUSER = schedule.UserId,
                        DIVISION = setting.Division,
                        MEMID = schedule.CUSTOMER.MOBILE
                    };
                    // The lock is held from reading the sequence and the next KOTID until the
                    // commit. Two saves therefore cannot read the same voucher number or order id.
                    await billingLock.WaitAsync();
                    try
                    {
                        invMain.PhiscalID = await conn.ExecuteScalarAsync<string>("SELECT DBO.GetPhiscalId()");
                        var curNo = await conn.ExecuteScalarAsync<int>("SELECT CurNo FROM RMD_SEQUENCES WHERE VNAME = 'StockSettlement' AND DIVISION = @DIVISION AND PhiscalID = @PhiscalID", invMain);
                        // The voucher number is DM, then the current number, the division and the
                        // fiscal id, joined by hyphens. For example, number 15, division A and
                        // fiscal id F give DM15-A-F.
                        invMain.VCHRNO = "DM" + curNo.ToString() + "-" + invMain.DIVISION + "-" + invMain.PhiscalID;
                        // The next order id is one past the highest stored KOTID, or 1 when the
                        // table is empty.
                        kotMain.KOTID = await conn.ExecuteScalarAsync<int>("SELECT ISNULL(MAX(KOTID), 0) + 1 FROM RMD_KOTMAIN");

                        string currentBsDate = await conn.ExecuteScalarAsync<string>("SELECT MITI FROM DATEMITI WHERE AD = @AD", new { AD = DateTime.Today });
                        invMain.BS_DATE = currentBsDate;
                        invMain.BSDATE = currentBsDate;
                        kotMain.BSDATE = currentBsDate;

                        foreach (var item in schedule.multipleServiceList)
                        {
                            item.CUSTOMERID = schedule.CUSTOMER.CUSID;
                            // The helper returns true after it has consumed a series use and added
                            // that service's material lines to invMain. Such services get no
                            // priced order line.
                            bool anySeriesSaled = await CheckSeries(item, invMain, setting.Warehouse, conn);
                            if (!anySeriesSaled)
                            {
                                double prate = await conn.ExecuteScalarAsync<double>("SELECT RATE_A FROM MENUITEM WHERE MCODE = @MCODE", new { @MCODE = item.SERVICE.MappingCode });
                                double qty = 1;
                                double amount = qty * prate;
                                // Quantity is fixed at 1 and VAT is 13 percent of the amount. For
                                // example, a rate of 1000 gives an amount of 1000, VAT of 130 and
                                // a net amount of 1130.
                                double vat = amount * 0.13;
                                kotMain.KotProdList.Add(new KotProd
                                {
                                    KOTID = kotMain.KOTID,
                                    TABLENO = kotMain.TABLENO,
                                    MCODE = item.SERVICE.MappingCode,
                                    Quantity = qty,
                                    RealQty = qty,
                                    SNO = item.SNO,
                                    DIVISION = kotMain.DIVISION,
                                    UNIT = "PC",
                                    RATE = prate,
                                    AMOUNT = amount,
                                    VAT = vat,
                                    NAMNT = amount + vat,
                                    WAITERNAME = item.EMPLOYEE.EMPLOYEEID.ToString(),
                                    KOTTIME = item.STARTTIME,
                                    DISPATCHTIME = item.ENDTIME
                                });
                            }
                        }

                        // BeginTransaction needs an open connection. Series consumption has
                        // already been written to MongoDB by CheckSeries at this point; the
                        // transaction covers only the SQL statements.
                        conn.Open();
                        using var tran = conn.BeginTransaction();
                        // The order header, lines and ACTIVE status row are written only when at
                        // least one service was charged. Totals are sums over the lines.
                        if (kotMain.KotProdList.Count > 0)
                        {
                            kotMain.TOTAMNT = kotMain.KotProdList.Sum(x => x.AMOUNT);
                            kotMain.VATAMNT = kotMain.KotProdList.Sum(x => x.VAT);
                            kotMain.NETAMNT = kotMain.KotProdList.Sum(x => x.NAMNT);

                            await conn.ExecuteAsync(InsertQueryForKotMain, kotMain, tran);
                            await conn.ExecuteAsync(InsertQueryForKotProd, kotMain.KotProdList, tran);
                            await conn.ExecuteAsync(InsertQueryForKotStatus, kotMain, tran);
                        }
                        // CURNO advances only when inventory rows are written. A save that writes
                        // only order lines leaves the voucher number for the next call.
                        if (invMain.ProdList.Count > 0)
                        {
                            invMain.TOTAMNT = invMain.ProdList.Sum(x => x.Amount);
                            invMain.VATAMNT = invMain.ProdList.Sum(x => x.VAT);
                            invMain.NETAMNT = invMain.ProdList.Sum(x => x.NETAMOUNT);
                            invMain.TAXABLE = invMain.ProdList.Sum(x => x.TAXABLE);

                            await conn.ExecuteAsync(InsertQueryForInvMain, invMain, tran);
                            await conn.ExecuteAsync(InsertQueryForInvProd, invMain.ProdList, tran);
                            await conn.ExecuteAsync("UPDATE RMD_SEQUENCES SET CURNO = CURNO + 1 WHERE VNAME = 'StockSettlement' AND DIVISION = @DIVISION AND PhiscalID = @PhiscalID", invMain, tran);
                        }
                        tran.Commit();
                        // The order id is written back only after commit. CancelBill later reads
                        // it from the schedule, so the caller has to save the schedule to keep the
                        // link.
                        schedule.KOTID = kotMain.KOTID;
                    }
                    finally
                    {
                        billingLock.Release();
                    }
                }
                else
                {
                    return "Billing connection setting not found.";
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                Exception orgEx = ex;
                while (orgEx.InnerException != null) orgEx = orgEx.InnerException;
                return orgEx.Message;
            }
        }
        /// <summary>
        /// Returns a summary of the first series sale that still has uses left for this customer
        /// and service, or null. A sale that is not yet activated counts only if CheckActivation
        /// accepts it. Unlike the private overload, the filter has no Cancelled condition. Example:
        /// 10 uses with 7 consumed gives a balance of 3, and expiry is TrnDate plus ValidityPeriod
        /// days.
        /// </summary>
        public async Task<object> CheckSeries(string CustomerId, int ServiceId)
        {
            // The $where clause compares two fields of the same document, ServiceCount against
            // Consumed, which a plain field filter cannot do.
            string opt = "{'customer._id' : " + ToJsonString(CustomerId) + ", 'series.ServiceId' : " + ServiceId.ToString() + ", '$where' : 'this.series.ServiceCount > this.Consumed'}";
            var bsonOpt = BsonSerializer.Deserialize<BsonDocument>(opt);
            var result = await _database.GetCollection<SeriesSales>("SeriesSales").FindAsync<SeriesSales>(bsonOpt);
            var sSale = result.FirstOrDefault();

            if (sSale == null || (!sSale.Activated && (!await CheckActivation(sSale))))
                return null;

            if (sSale != null && sSale.series.ServiceCount > sSale.Consumed)
            {
                return new
                {
                    SeriesName = sSale.series.SeriesName,
                    Balance = sSale.series.ServiceCount - sSale.Consumed,
                    ExpiryDate = sSale.TrnDate.AddDays(sSale.series.ValidityPeriod)
                };
            }
            return null;
        }
        /// <summary>
        /// Consumes one use of a matching uncancelled series sale and records the voucher,
        /// employee, service, room and times of that use. It also adds one inventory line to
        /// invMain for each recipe material of the service. It returns false without side effects
        /// when no usable sale exists.
        /// </summary>
        private async Task<bool> CheckSeries(ScheduleDetails sd, TrnMain invMain, string Warehouse, SqlConnection conn)
        {
            string opt = "{'Cancelled':false, 'customer._id' : " + ToJsonString(sd.CUSTOMERID) + ", 'series.ServiceId' : " + sd.SERVICE.SERVICEID.ToString() + ", '$where' : 'this.series.ServiceCount > this.Consumed'}";
            var bsonOpt = BsonSerializer.Deserialize<BsonDocument>(opt);
            var result = await _database.GetCollection<SeriesSales>("SeriesSales").FindAsync<SeriesSales>(bsonOpt);
            var sSale = result.FirstOrDefault();

            if (sSale == null || (!sSale.Activated && (!await CheckActivation(sSale))))
                return false;


            if (sSale != null && sSale.series.ServiceCount > sSale.Consumed)
            {
                sSale.Consumed++;
                if (sSale.ConsumedInfo == null)
                {
                    sSale.ConsumedInfo = new List<SeriesConsumption>();
                }
                sSale.ConsumedInfo.Add(new SeriesConsumption
                {
                    TranId = invMain.VCHRNO,
                    TrnDate = DateTime.Now,
                    Employee = sd.EMPLOYEE.NAME,
                    Service = sd.SERVICE.DESCRIPTION,
                    Room = sd.ROOM.DESCRIPTION,
                    StartTime = sd.STARTTIME,
                    EndTime = sd.ENDTIME
                });

                // QTY divides the recipe quantity by the recipe FACTOR, which gives the amount for
                // one unit of service. For example, 100 of a material in a recipe for 2 gives 50.
                // FACTOR > 0 keeps the division valid. PRATE takes the division rate CRATE if it
                // is nonzero, then the division PRATE, then the item's own CRATE, and falls back
                // to PRATE_A when that is zero.
                var recipeItems = await conn.QueryAsync(@"select C.DESCA, C.VAT, A.MCODE,C.BASEUNIT ,A.ENO,A.FACTOR,B.QTY QUANTITY,B.RMCODE,B.QTY/A.FACTOR QTY,
						CASE WHEN ISNULL(D.CRATE,0) =0 THEN CASE WHEN ISNULL(D.PRATE,0) =0 THEN CASE WHEN C.CRATE=0 THEN C.PRATE_A ELSE C.CRATE END ELSE D.PRATE END 
						ELSE D.CRATE END  PRATE FROM RECEIPEMAIN A INNER JOIN RECEIPEPROD B ON A.ENO=B.ENO 
						INNER JOIN MENUITEM C ON B.RMCODE=C.MCODE LEFT JOIN MENUITEM_DIVISIONWISE_RATE D ON C.MCODE=D.MCODE 
						WHERE A.FACTOR > 0 AND  A.MCODE=@MCODE AND ISNULL(B.IsTakeAwayItem,0)=0", new { MCODE = sd.SERVICE.MappingCode });
                foreach (var item in recipeItems)
                {
                    TrnProd prod = new TrnProd
                    {
                        VCHRNO = invMain.VCHRNO,
                        DIVISION = invMain.DIVISION,
                        PhiscalID = invMain.PhiscalID,
                        CHALANNO = sSale.ActivationRefNo,

                        MCODE = item.RMCODE,
                        Unit = item.BASEUNIT,
                        Quantity = item.QTY,
                        RealQty = item.QTY,
                        AltQty = item.QTY,
                        Rate = item.PRATE,
                        REALRATE = item.PRATE,
                        ALTRATE = item.PRATE,
                        NCRATE = item.PRATE,
                        PRATE = item.PRATE,
                        CRATE = item.PRATE,
                        ITEMDESC = item.DESCA,
                        Warehouse = Warehouse,
                        REMARKS = item.MCODE,
                    };

                    // The taxable value and the amount are both quantity times rate. For example,
                    // 50 at a rate of 2 gives 100, with VAT of 13 when the material's VAT flag is
                    // 1.
                    prod.Amount = prod.TAXABLE = prod.Quantity * prod.Rate;
                    prod.VAT = (item.VAT == 1 ? prod.TAXABLE * 0.13M : 0);
                    prod.NETAMOUNT = prod.Amount + prod.VAT;

                    invMain.ProdList.Add(prod);
                }
                // Replaces the whole sale document by TranId with the incremented count and the
                // new consumption entry, before the caller's SQL transaction runs.
                var filter = new BsonDocument { { "_id", sSale.TranId } };
                await _database.GetCollection<SeriesSales>("SeriesSales").ReplaceOneAsync(filter, sSale);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns one row per service line of the matching schedules. FDate with CUSTOMER matches
        /// from that day on for that mobile number; FDate alone matches that exact day; without
        /// FDate, every DATE after a fixed early bound matches and CUSTOMER is ignored. CUSID, when
        /// given, adds a filter on the customer id.
        /// </summary>
        public async Task<IEnumerable<object>> GetCustomerSchedules(JObject param)
        {
            DateTime? FDate = (DateTime?)param["FDate"];
            string CUSID = (string)param["CUSID"];
            string CUSTOMER = (string)param["CUSTOMER"];

            string opt = "'DATE' : {'$gte' : ISODate('2000-01-01T00:00:00.000Z')}";
            if (FDate.HasValue && !string.IsNullOrEmpty(CUSTOMER))
            {
                var utcDateTime = new BsonDateTime(FDate.Value.Date.ToLocalTime());
                opt = "'DATE' : {'$gte' : ISODate('" + utcDateTime.ToString() + "')}, 'CUSTOMER.MOBILE' : " + ToJsonString(CUSTOMER);
            }
            else if (FDate.HasValue && string.IsNullOrEmpty(CUSTOMER))
            {
                var utcDateTime = new BsonDateTime(FDate.Value.Date.ToLocalTime());
                opt = "'DATE' : ISODate('" + utcDateTime.ToString() + "')";
            }

            if (!string.IsNullOrEmpty(CUSID))
            {
                opt += ", 'CUSTOMER._id' : " + ToJsonString(CUSID);
            }

            // $unwind runs before $match, so the date and customer filters are applied to each
            // service line as its own document.
            opt = "[{'$unwind':'$multipleServiceList'}, {'$match' : {" + opt + "}},";
            opt += @"
{
    '$project': 
     {
        'DATE': '$DATE', 
        'strDate' : '',
        'ROOMNO' : '$multipleServiceList.ROOM._id', 
        'DESCRIPTION': '$multipleServiceList.ROOM.DESCRIPTION',
        'EMPLOYEE' : '$multipleServiceList.EMPLOYEE.NAME',
        'SERVICE' : '$multipleServiceList.SERVICE.DESCRIPTION',
        'CustomerId' : '$CUSTOMER._id',
        'TYPE': '$multipleServiceList.TYPE',
        'STARTTIME': '$multipleServiceList.STARTTIME', 
        'ENDTIME': '$multipleServiceList.ENDTIME', 
        'EMPLOYEE_BOOKED_BYCUSTOMER': '$multipleServiceList.EMPLOYEE_BOOKED_BYCUSTOMER',
    }
}]";

            var bsonOpt = BsonSerializer.Deserialize<BsonArray>(opt);
            List<BsonDocument> Opt = bsonOpt.Select(x => x as BsonDocument).ToList();

            var schedules = (await _database.GetCollection<dynamic>("Schedule").AggregateAsync<dynamic>(Opt)).ToList();
            // strDate is projected as an empty placeholder and filled here from DATE in dd MMM
            // yyyy form.
            schedules.ForEach(x => x.strDate = x.DATE.ToString("dd MMM yyyy"));
            return schedules;
        }
        /// <summary>
        /// Gives a new treatment the highest stored _id plus one, in the same way SaveSchedule
        /// does. A ScheduleId of 0 falls back to the new DocumentId. A DATE earlier than the code's
        /// cutoff, which includes an unset default DateTime, becomes today.
        /// </summary>
        public async Task SaveTreatment(Treatment e)
        {
            if (e.DocumentId <= 0)
            {
                string opt = "[{'$group': {_id:'Max', 'Max' : {'$max' : '$_id'}}}]";
                var bsonOpt = BsonSerializer.Deserialize<BsonArray>(opt);
                List<BsonDocument> Opt = bsonOpt.Select(x => x as BsonDocument).ToList();
                dynamic max_id = (await TreatmentCollection.AggregateAsync<dynamic>(Opt)).FirstOrDefault();
                var id = max_id == null ? 0 : max_id.Max;
                var newId = id == null ? 0 : id;
                e.DocumentId = newId + 1;
            }
            if (e.ScheduleId == 0)
            {
                e.ScheduleId = e.DocumentId;
            }
            if (e.DATE < new DateTime(2000, 1, 1))
            {
                e.DATE = DateTime.Today;
            }
            await TreatmentCollection.InsertOneAsync(e);
        }
        /// <summary>
        /// Returns true when any treatment links to the schedule, which tells a caller whether to
        /// update rather than insert.
        /// </summary>
        public async Task<bool> checkTreatment(int scheduleId)
        {
            var filter = new BsonDocument { { "ScheduleId", scheduleId } };
            var result = await TreatmentCollection.FindAsync<Treatment>(filter);
            return result.ToList().Count > 0;
        }
        /// <summary>
        /// Matches on the embedded patient's mobile number, so different customer records that
        /// share a number all count.
        /// </summary>
        internal async Task<bool> checkTreatmentExists(string Mobile)
        {
            var filter = new BsonDocument { { "Patient.MOBILE", Mobile } };
            var result = await TreatmentCollection.FindAsync<Treatment>(filter);
            return result.ToList().Count > 0;
        }
        /// <summary>
        /// Replaces the whole stored treatment whose _id equals DocumentId.
        /// </summary>
        public async Task UpdateTreatment(Treatment e)
        {
            var filter = new BsonDocument() { { "_id", e.DocumentId } };
            await TreatmentCollection.ReplaceOneAsync(filter, e);
        }
        /// <summary>
        /// Returns null when no treatment has this id.
        /// </summary>
        public async Task<Treatment> GetTreatment(int DocumentId)
        {
            var filter = new BsonDocument { { "_id", DocumentId } };
            var cursor = await TreatmentCollection.FindAsync<Treatment>(filter);
            return cursor.FirstOrDefault();
        }

        /// <summary>
        /// Returns the first treatment of the schedule with its patient filled in. A treatment with
        /// a Patient must exist, because both are read without checks.
        /// </summary>
        public async Task<Treatment> GetTreatmentByScheduleId(int ScheduleId)
        {
            var filter = new BsonDocument { { "ScheduleId", ScheduleId } };
            var cursor = await TreatmentCollection.FindAsync<Treatment>(filter);
            Treatment result = cursor.FirstOrDefault();
            Customer CustomerInfo = result.Patient;
            // If the stored patient has no CUSID, the customer is looked up by mobile number. When
            // that lookup finds no one, the stored patient is kept.
            if (string.IsNullOrEmpty(CustomerInfo.CUSID))
            {
                var filter1 = new BsonDocument();
                filter1.Add("MOBILE", CustomerInfo.MOBILE);
                var cursor1 = await _database.GetCollection<Customer>("Customer").FindAsync<Customer>(filter1);
                CustomerInfo = cursor1.FirstOrDefault() ?? CustomerInfo;
                result.Patient = CustomerInfo;
            }
            // Age is filled only when empty and DOB is set. It is whole days divided by 365 and
            // truncated; for example, 10,000 days gives 27.
            if (string.IsNullOrEmpty(result.Patient.Age) && result.Patient.DOB != DateTime.MinValue)
            {
                var day = (DateTime.Now - result.Patient.DOB).TotalDays;
                var age = (int)day / 365;
                result.Patient.Age = age.ToString();
            }
            return result;
        }

        /// <summary>
        /// Pages a patient's treatments, newest first. currentPage starts at 1. For example, page 3
        /// with 10 per page skips 20 and returns rows 21 to 30. $unwind yields one row per element
        /// when Patient is an array, or the document as it is otherwise.
        /// </summary>
        public async Task<FunctionResponse> getPatientTreatmentHistory(string id, int currentPage, int maxResultCount)
        {
            var skipped = (currentPage - 1) * maxResultCount;

            string pipeline = @"[{'$unwind':'$Patient'},{'$match':{'Patient._id':" + ToJsonString(id) + "}},{'$sort':{'DATE':-1}}";
            string countPipeline = pipeline;
            pipeline = pipeline + ",{'$skip':" + skipped.ToString() + "},{'$limit':" + maxResultCount.ToString() + "}]";

            var bsonOpt = BsonSerializer.Deserialize<BsonArray>(pipeline);
            BsonDocument[] Opt = bsonOpt.Select(x => x as BsonDocument).ToArray();

            var cursor = await TreatmentCollection.AggregateAsync<Treatment>(Opt);
            var tlist = cursor.ToList();

            // The total comes from the same unwind, match and sort steps without $skip and $limit,
            // counted in memory.
            countPipeline = countPipeline + "]";
            bsonOpt = BsonSerializer.Deserialize<BsonArray>(countPipeline);
            Opt = bsonOpt.Select(x => x as BsonDocument).ToArray();

            var cursor2 = await TreatmentCollection.AggregateAsync<object>(Opt);
            var totalCount = cursor2.ToList().Count();

            return new FunctionResponse { status = "ok", result = tlist, total = totalCount };
        }

        /// <summary>
        /// Lists treatments dated from TreatmentDate up to, but not including, the next day. Time
        /// is projected as fixed text. TreatmentDate and FollowupDate are projected empty and
        /// filled in below.
        /// </summary>
        public async Task<IEnumerable<object>> GetFollowUpList(DateTime TreatmentDate)
        {
            var utcDateTime = new BsonDateTime(TreatmentDate.ToLocalTime());

            string opt = @"[{'$match' :{'DATE' : {'$gte' : ISODate('" + utcDateTime.ToString() + @"'), '$lt' : ISODate('" + new BsonDateTime(TreatmentDate.AddDays(1).ToLocalTime()).ToString() + @"')}}},
{'$project':{_id:1, 'Patient' : 1, 'Healer' : 1,  'PatientName' : '$Patient.NAME', 'Mobile' : '$Patient.MOBILE', 'Staff' : '$Healer.NAME', 'TreatmentDate':'', 'FollowupDate':'', 'Time' : '10:00am', 
    'FollowUpPeriod' : 1, 'DATE' : 1, 'ScheduleId' : 1}}]";
            var bsonOpt = BsonSerializer.Deserialize<BsonArray>(opt);
            List<BsonDocument> Opt = bsonOpt.Select(x => x as BsonDocument).ToList();

            var result = await TreatmentCollection.AggregateAsync<dynamic>(Opt);
            var followUps = result.ToList();
            // The follow-up date is DATE plus FollowUpPeriod days. For example, the 10th with a
            // period of 7 gives the 17th, in yyyy-MM-dd form.
            followUps.ForEach(x => x.FollowupDate = x.DATE.AddDays(x.FollowUpPeriod).ToString("yyyy-MM-dd"));
            followUps.ForEach(x => x.TreatmentDate = x.DATE.ToString("yyyy-MM-dd"));
            return followUps;
        }

        public async Task<IList<ScheduleInterface>> GetSendSmsList(DateTime nextDate)
        {
            // Replaces _client and _database on this instance. The file's first line is the
            // connection string and its second line is the database name, so the file needs at
            // least two lines. Without the file, a fixed local server and database name are used.
            if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "MongoCon.dat")))
            {
                var data = File.ReadAllLines(Path.Combine(Directory.GetCurrentDirectory(), "MongoCon.dat"));
                _client = new MongoClient(data[0]);
                _database = _client.GetDatabase(data[1]);
            }
            else
            {
                _client = new MongoClient(@"mongodb://localhost:27017");
                _database = _client.GetDatabase("SKINCLINIC");
            }

            try
            {
                string date = nextDate.Date.ToString("yyyy-MM-dd");

                // Matches schedules whose DATE equals the given day exactly. The day is written as
                // yyyy-MM-dd text inside ISODate.
                string opt = "[{'$match' :{'DATE' : ISODate('" + date + "')}}]";
                var bsonOpt = BsonSerializer.Deserialize<BsonArray>(opt);
                List<BsonDocument> Opt = bsonOpt.Select(x => x as BsonDocument).ToList();

                IList<ScheduleInterface> schedules = (await ScheduleCollection.AggregateAsync<ScheduleInterface>(Opt)).ToList();
                return schedules;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Returns the moment a schedule's STATUS was first logged as set to 1, in dd MMM yyyy
        /// hh:mm tt form. That moment is the log's date plus the time of day parsed from its time
        /// field. Not found and any error both give an empty string.
        /// </summary>
        public async Task<string> getCheckInTime(int scheduleId)
        {
            try
            {
                // The log's documentId is "NAME (id)", so the regex matches the id in brackets at
                // its end. The lookup finds an edit that set STATUS to 1.
                var filter = string.Format(@"{{ documentId:/\({0}\)$/, formName : 'Schedule Master', 'activity' : 'EDIT', 'audits.FieldName' : 'STATUS', 'audits.NewValue':1}}", scheduleId);
                BsonDocument doc = BsonSerializer.Deserialize<BsonDocument>(filter);
                var resLog = await LogCollection.FindAsync<UserActivityLog>(doc);
                var activity = resLog.FirstOrDefault();
                if (activity != null)
                {
                    DateTime time = Convert.ToDateTime(activity?.time);
                    DateTime date = activity.date.Add(time.TimeOfDay);
                    return date.ToString("dd MMM yyyy hh:mm tt");
                }
                return string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        #region GetFreeTime
        /// <summary>
        /// Loads the service, the branch staff and rooms, and the day's booked times, then finds
        /// free slots of the service's length between opening and closing time. Staff and rooms are
        /// the service's own entries that also exist in the branch, and the branch records are the
        /// ones kept.
        /// </summary>
        public async Task<List<FreeTimeBlock>> GetFreeTimes(string branchId, int serviceId, DateTime appointmentDate)
        {
            var service = await daService.GetService( serviceId);
            var allEmployees = await GetEmployees(branchId);
            var rooms = await GetRooms(branchId);

            List<EmpSchedule> empSchedules = new List<EmpSchedule>();
            List<FacilitySchedule> facilitySchedules = new List<FacilitySchedule>();

            var allServiceEmployee = service.employees.Join(allEmployees, a => a.id, b => b.EMPLOYEEID, (a, b) => b).ToList();
            var allServiceRoom = service.rooms.Join(rooms, a => a.id, b => b.ROOMNO, (a, b) => b).ToList();



            var employeeSchedules = await GetEmpSchedules(JObject.FromObject(new
            {
                FDate = appointmentDate,
                branches = new[] { branchId }
            }));
            // Only the first result is used. When there is none, an empty employee list stands in,
            // so every service employee is treated as free all day.
            var empsch = employeeSchedules.FirstOrDefault();
            if (empsch == null)
            {
                empsch = new EmployeeSchedule();
                empsch.EMPLOYEES = new EmployeeSchedule.SEmployee[] { };
            }

            // A left join: an employee with no schedule entry gets null BusySlots, which
            // GetFreeTimeBlocks treats as no busy periods. Each booked time becomes a slot
            // starting at the appointment date plus its start time.
            empSchedules = (from emp in allServiceEmployee
                            join schedule in empsch.EMPLOYEES on emp.EMPLOYEEID equals schedule.EMPLOYEEID into g
                            from schedule in g.DefaultIfEmpty()
                            select new EmpSchedule
                            {
                                employee = emp,
                                BusySlots = schedule?.BOOKEDTIMES?.Select(x => new TimeSlot { Start = appointmentDate + x.StartTime, Duration = TimeSpan.FromMinutes(x.TIMEDURATION_IN_MIN) }).ToList()
                            }).ToList();

            var roomSchedules = await GetRoomSchedules(JObject.FromObject(new
            {
                FDate = appointmentDate,
                branchId = branchId
            }));

            var roomSch = roomSchedules.FirstOrDefault();
            if (roomSch == null)
            {
                roomSch = new RoomSchedule();
                roomSch.ROOMS = new RoomSchedule.SROOM[] { };
            }

            // The same left join for rooms. A room absent from the room schedule is free for the
            // whole range.
            facilitySchedules = (from room in allServiceRoom
                                 join schedule in roomSch.ROOMS on room.ROOMNO equals schedule.ROOMNO into g
                                 from schedule in g.DefaultIfEmpty()
                                 select new FacilitySchedule
                                 {
                                     room = room,
                                     BusySlots = schedule?.BOOKEDTIMES?.Select(x => new TimeSlot { Start = appointmentDate + x.StartTime, Duration = TimeSpan.FromMinutes(x.TIMEDURATION_IN_MIN) }).ToList()
                                 }).ToList();
            var settings = getSetting();
            return FindAvailableAppointments(empSchedules, facilitySchedules, appointmentDate + settings.openTime, appointmentDate + settings.closeTime, service.Duration);
        }

        /// <summary>
        /// For each employee and room pair, an employee's free block is kept when a free block of
        /// the room covers it. Blocks are then grouped by start time, each with its distinct
        /// employees and rooms sorted by name and description.
        /// </summary>
        public static List<FreeTimeBlock> FindAvailableAppointments(List<EmpSchedule> personnelList, List<FacilitySchedule> locationList, DateTime rangeStart, DateTime rangeEnd, TimeSpan jobDuration)
        {
            var freeAppointmentBlocks = new List<(EmpSchedule personnel, FacilitySchedule location, TimeSlot slot)>();

            for (int i = 0; i < personnelList.Count; i++)
            {
                var personnel = personnelList[i];

                // Calculate free-times for this personnel
                var personnelFreeAppointmentBlocks = GetFreeTimeBlocks(personnel.BusySlots, rangeStart, rangeEnd, jobDuration);

                for (int j = 0; j < locationList.Count; j++)
                {
                    var location = locationList[j];

                    // Calculate free-times for this location
                    var locationFreeAppointmentBlocks = GetFreeTimeBlocks(location.BusySlots, rangeStart, rangeEnd, jobDuration);

                    foreach (var pSlot in personnelFreeAppointmentBlocks)
                    {
                        // All blocks are jobDuration long, so covering means an equal start. For
                        // example, an employee free at 10:30 does not match a room whose free
                        // blocks start at 10:00 and 11:00.
                        TimeSlot lSlot = locationFreeAppointmentBlocks.FirstOrDefault(lSlot => lSlot.Start <= pSlot.Start && lSlot.End >= pSlot.End);
                        if (lSlot != null)
                        {
                            freeAppointmentBlocks.Add((personnel, location, pSlot));
                        }
                    }
                }
            }

            return freeAppointmentBlocks.OrderBy(x => x.slot.Start)
                .GroupBy(x => x.slot.Start)
                .Select(x => new FreeTimeBlock(x.Select(a => a.personnel.employee).Distinct().OrderBy(a => a.NAME).ToArray()
                    , x.Select(a => a.location.room).Distinct().OrderBy(a => a.DESCRIPTION).ToArray()
                    , x.FirstOrDefault().slot.Start.ToString("hh:mm tt")
                    , x.FirstOrDefault().slot.End.ToString("hh:mm tt"))).ToList();
        }

        /// <summary>
        /// Example: range 09:00–12:00, 60 minutes, one busy period 10:00–10:30. This gives 09:00,
        /// then the cursor moves to 10:30, then 10:30. A slot is added only when it ends by the
        /// boundary, so 11:30 is not offered.
        /// </summary>
        public static List<TimeSlot> GetFreeTimeBlocks(List<TimeSlot> busySlots,
                                              DateTime rangeStart, DateTime rangeEnd,
                                              TimeSpan jobDuration)
        {
            var resultSlots = new List<TimeSlot>();
            var timeCursor = rangeStart;

            // A null list means no busy periods, so the whole range is cut into back-to-back
            // slots.
            if (busySlots == null) busySlots = new List<TimeSlot>();
            var slots = busySlots.OrderBy(s => s.Start).ToList();

            foreach (var busySlot in slots)
            {
                // Busy periods wholly before or after the range cannot affect it and are skipped.
                if (busySlot.End <= rangeStart) continue;
                if (busySlot.Start >= rangeEnd) continue;

                // Clipping to the range keeps the cursor inside the range when a busy period runs
                // past either edge.
                var boundedStart = busySlot.Start < rangeStart ? rangeStart : busySlot.Start;
                var boundedEnd = busySlot.End > rangeEnd ? rangeEnd : busySlot.End;

                // Emits slots from the cursor while a whole slot still ends by the busy start.
                // jobDuration must be positive, or the cursor never moves.
                while (timeCursor + jobDuration <= boundedStart)
                {
                    resultSlots.Add(new TimeSlot { Start = timeCursor, Duration = jobDuration });
                    timeCursor += jobDuration;
                }

                // The cursor never moves back. For example, after busy periods 10:00 to 11:00 and
                // 10:15 to 10:45, it stays at 11:00.
                timeCursor = boundedEnd <= timeCursor ? timeCursor : boundedEnd;
            }

            // Fills the gap after the last busy period with slots up to the range end.
            while (timeCursor + jobDuration <= rangeEnd)
            {
                resultSlots.Add(new TimeSlot { Start = timeCursor, Duration = jobDuration });
                timeCursor += jobDuration;
            }
            return resultSlots;
        }
        #endregion GetFreeTime
    }
}
