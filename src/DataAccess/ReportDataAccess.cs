/*
 * Builds MongoDB aggregation pipelines as shell-style JSON text from the fields of a JToken
 * request and runs them against the Schedule, SeriesSales, MESSAGE, Treatment and UserActivityLog
 * collections. The report methods follow the same path. Each reads its ids and dates and splices
 * them into the pipeline text. The text is then deserialized with BsonSerializer into a BsonArray,
 * each element becomes a stage, AggregateAsync runs the stages, and the cursor is drained into a
 * list. The schedule reports unwind multipleServiceList, so each booked service becomes one row.
 * The only shared state is the inherited _database handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using MongoDB.Driver;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SPA_API.DataAccess
{
    /// <summary>
    /// Holds no state of its own; every query goes through the inherited _database.
    /// </summary>
    public class ReportDataAccess : DAccess, IReportDataAccess
    {

        public ReportDataAccess(IAppState _appState, IMemoryCache _memoryCache) : base(_appState, _memoryCache)
        {

        }

        /// <summary>
        /// Returns one row per service line of each Schedule whose CUSTOMER._id equals CUSID and
        /// whose DATE lies within Date1..Date2, with both ends inclusive.
        /// </summary>
        public async Task<IEnumerable<object>> GetCustomerReport(JToken rparam)
        {
            // The id is spliced into the pipeline text as a quoted string, since customer ids are
            // strings. A missing CUSID matches no customer.
            string customerId = (string)rparam["CUSID"];
            // Both dates are required: the .Value calls below throw InvalidOperationException when
            // Date1 or Date2 is missing or null.
            DateTime? fromDt = (DateTime?)rparam["Date1"];
            DateTime? toDt = (DateTime?)rparam["Date2"];

            // Each date is written as ISODate('...') text, so the parser turns it back into a BSON
            // date rather than a string. EMPLOYEE_PREFERED gives 'No' when
            // EMPLOYEE_BOOKED_BYCUSTOMER is 0 and 'Yes' for any other value.
            string jsonQuery = @"
                       [
                         { '$match' : { 'CUSTOMER._id' :" + JsonConvert.ToString(customerId) + @",'$and':[{ 'DATE' : { '$gte' : ISODate('" + new BsonDateTime(fromDt.Value).ToString()
                                + @"')}},{'DATE' : { '$lte' : ISODate('" + new BsonDateTime(toDt.Value).ToString() + @"')}}] } },
                         { '$unwind' : '$multipleServiceList'},
                         {
                          '$project' : {
                                       'DATE' : 1, 'USER' : '$UserId', 
                                       'SERVICE' : '$multipleServiceList.SERVICE.DESCRIPTION',
                                       'ROOM' : '$multipleServiceList.ROOM._id',
                                       'EMPLOYEE' : '$multipleServiceList.EMPLOYEE.NAME',
                                       'EMPLOYEE_PREFERED' : {'$cond' : [ {'$eq' : ['$multipleServiceList.EMPLOYEE_BOOKED_BYCUSTOMER', 0]}, 'No', 'Yes']},
                                       'STARTTIME':'$multipleServiceList.STARTTIME',
                                       'ENDTIME':'$multipleServiceList.ENDTIME',
                                       'RATE' : '$multipleServiceList.RATE'
                                       }
                        }
                    ] ";

            // The shell-style parser accepts the single quotes and ISODate(...) calls, and throws
            // if the spliced values leave text that does not parse.
            var jsonArray = BsonSerializer.Deserialize<BsonArray>(jsonQuery);
            // Each element of the array is a stage document, so the as-cast hands each one over as
            // a BsonDocument.
            var pipelineStages = jsonArray.Select(x => x as BsonDocument).ToList();
            // Rows are not mapped to a model class; each comes back as an untyped object holding
            // the projected fields.
            IAsyncCursor<object> cursor = await _database.GetCollection<object>("Schedule").AggregateAsync<object>(pipelineStages);
            // ToList drains the cursor synchronously once the aggregate call has returned.
            return cursor.ToList();
        }

        /// <summary>
        /// Returns one row per service line handled by EMPLOYEEID within Date1..Date2, showing the
        /// customer name in place of the employee.
        /// </summary>
        public async Task<IEnumerable<object>> GetEmployeeReport(JToken rparam)
        {
            // The id is spliced in without quotes, so it is compared as a number against
            // EMPLOYEE._id.
            int? employeeId = (int?)rparam["EMPLOYEEID"];
            DateTime? fromDt = (DateTime?)rparam["Date1"];
            DateTime? toDt = (DateTime?)rparam["Date2"];
            // The first $match keeps whole schedules in which any service line has this employee,
            // so fewer documents are unwound. The second $match, after $unwind, drops the other
            // lines of those schedules. Example: a schedule with lines for employees 3 and 5
            // matches id 5 and yields only the line for 5.
            string jsonQuery = @"
                       [
                         { '$match' : { 'multipleServiceList.EMPLOYEE._id' :" + employeeId.ToString() + @",'$and':[{ 'DATE' : { '$gte' : ISODate('" + new BsonDateTime(fromDt.Value).ToString()
                                + @"')}},{'DATE' : { '$lte' : ISODate('" + new BsonDateTime(toDt.Value).ToString() + @"')}}] } },
                         { '$unwind' : '$multipleServiceList'},
                         { '$match' : { 'multipleServiceList.EMPLOYEE._id' :" + employeeId.ToString() + @"}},
                         {
                          '$project' : {
                                       'DATE' : 1, 'USER' : '$UserId', 
                                       'SERVICE' : '$multipleServiceList.SERVICE.DESCRIPTION',
                                       'ROOM' : '$multipleServiceList.ROOM._id',
                                       'CUSTOMER' : '$CUSTOMER.NAME',
                                       'EMPLOYEE_PREFERED' : {'$cond' : [ {'$eq' : ['$multipleServiceList.EMPLOYEE_BOOKED_BYCUSTOMER', 0]}, 'No', 'Yes']},
                                       'STARTTIME':'$multipleServiceList.STARTTIME',
                                       'ENDTIME':'$multipleServiceList.ENDTIME',
                                       'RATE' : '$multipleServiceList.RATE'
                                       }
                        }
                    ] ";
            var jsonArray = BsonSerializer.Deserialize<BsonArray>(jsonQuery);
            var pipelineStages = jsonArray.Select(x => x as BsonDocument).ToList();

            IAsyncCursor<object> cursor = await _database.GetCollection<object>("Schedule").AggregateAsync<object>(pipelineStages);
            return cursor.ToList();

        }

        /// <summary>
        /// Takes the same shape as the employee report, keyed on the room id. That id is a string,
        /// so JsonConvert.ToString quotes it; rows carry both the customer and the employee names.
        /// </summary>
        public async Task<IEnumerable<object>> GetRoomReport(JToken rparam)
        {
            // ROOMNO must be present, since ToString is called on the token directly.
            string roomNo = rparam["ROOMNO"].ToString();
            DateTime? fromDt = (DateTime?)rparam["Date1"];
            DateTime? toDt = (DateTime?)rparam["Date2"];
            string jsonQuery = @"
                       [
                         { '$match' : { 'multipleServiceList.ROOM._id' :" + JsonConvert.ToString(roomNo) + @",'$and':[{ 'DATE' : { '$gte' : ISODate('" + new BsonDateTime(fromDt.Value).ToString()
                                + @"')}},{'DATE' : { '$lte' : ISODate('" + new BsonDateTime(toDt.Value).ToString() + @"')}}] } },
                         { '$unwind' : '$multipleServiceList'},
                         { '$match' : { 'multipleServiceList.ROOM._id' :" + JsonConvert.ToString(roomNo) + @"}},
                         {
                          '$project' : {
                                       'DATE' : 1, 'USER' : '$UserId', 
                                       'SERVICE' : '$multipleServiceList.SERVICE.DESCRIPTION',
                                       'CUSTOMER' : '$CUSTOMER.NAME',
                                       'EMPLOYEE' : '$multipleServiceList.EMPLOYEE.NAME',
                                       'EMPLOYEE_PREFERED' : {'$cond' : [ {'$eq' : ['$multipleServiceList.EMPLOYEE_BOOKED_BYCUSTOMER', 0]}, 'No', 'Yes']},
                                       'STARTTIME':'$multipleServiceList.STARTTIME',
                                       'ENDTIME':'$multipleServiceList.ENDTIME',
                                       'RATE' : '$multipleServiceList.RATE'
                                       }
                        }
                    ] ";
            var jsonArray = BsonSerializer.Deserialize<BsonArray>(jsonQuery);
            var pipelineStages = jsonArray.Select(x => x as BsonDocument).ToList();
            IAsyncCursor<object> cursor = await _database.GetCollection<object>("Schedule").AggregateAsync<object>(pipelineStages);
            return cursor.ToList();
        }

        /// <summary>
        /// Filters by the numeric SERVICEID with the same two-step $match. The projection leaves
        /// out SERVICE, because every row has the one requested.
        /// </summary>
        public async Task<IEnumerable<object>> GetServiceReport(JToken rparam)
        {
            int? serviceId = (int?)rparam["SERVICEID"];
            DateTime? fromDt = (DateTime?)rparam["Date1"];
            DateTime? toDt = (DateTime?)rparam["Date2"];

            string jsonQuery = @"
                       [
                         { '$match' : { 'multipleServiceList.SERVICE._id' :" + serviceId.ToString() + @",'$and':[{ 'DATE' : { '$gte' : ISODate('" + new BsonDateTime(fromDt.Value).ToString()
                                + @"')}},{'DATE' : { '$lte' : ISODate('" + new BsonDateTime(toDt.Value).ToString() + @"')}}] } },
                         { '$unwind' : '$multipleServiceList'},
                         { '$match' : { 'multipleServiceList.SERVICE._id' :" + serviceId.ToString() + @"}},
                         {
                          '$project' : {
                                       'DATE' : 1, 'USER' : '$UserId', 
                                       'ROOM' : '$multipleServiceList.ROOM._id',
                                       'CUSTOMER' : '$CUSTOMER.NAME',
                                       'EMPLOYEE' : '$multipleServiceList.EMPLOYEE.NAME',
                                       'EMPLOYEE_PREFERED' : {'$cond' : [ {'$eq' : ['$multipleServiceList.EMPLOYEE_BOOKED_BYCUSTOMER', 0]}, 'No', 'Yes']},
                                       'STARTTIME':'$multipleServiceList.STARTTIME',
                                       'ENDTIME':'$multipleServiceList.ENDTIME',
                                       'RATE' : '$multipleServiceList.RATE'
                                       }
                        }
                    ] ";

            var jsonArray = BsonSerializer.Deserialize<BsonArray>(jsonQuery);
            var pipelineStages = jsonArray.Select(x => x as BsonDocument).ToList();
            IAsyncCursor<object> cursor = await _database.GetCollection<object>("Schedule").AggregateAsync<object>(pipelineStages);
            return cursor.ToList();
        }

        /// <summary>
        /// Lists each consumption recorded in ConsumedInfo for one customer's SeriesSales entry of
        /// one series, with no date limit; the series id comes from MappingCode.
        /// </summary>
        public async Task<IEnumerable<object>> GetSeriesConsumeReport(JToken rparam)
        {
            string customerId = rparam["CUSID"].ToString();
            string MappingCode = rparam["MappingCode"].ToString();

            // Both ids are quoted string literals. $unwind yields one row per ConsumedInfo entry,
            // and '_id':0 drops the sale's own id, leaving TranId as the row key.
            string jsonQuery = @"
                       [
                         { '$match' : { 'customer._id' :" + JsonConvert.ToString(customerId) + @", 'series._id':" + JsonConvert.ToString(MappingCode) + @"} },
                         { '$unwind' : '$ConsumedInfo'},
                         {
                            '$project' :{
                                            '_id':0,
                                            'TranId' : '$ConsumedInfo.TranId',
                                            'DATE' : '$ConsumedInfo.TrnDate',
                                            'Service' : '$ConsumedInfo.Service',
                                            'Operator' : '$ConsumedInfo.Employee',
                                            'Room' : '$ConsumedInfo.Room',
                                            'StartTime' : '$ConsumedInfo.StartTime',
                                            'EndTime' : '$ConsumedInfo.EndTime'                                            
                                        }
                        }
                    ] ";

            var jsonArray = BsonSerializer.Deserialize<BsonArray>(jsonQuery);
            var pipelineStages = jsonArray.Select(x => x as BsonDocument).ToList();
            IAsyncCursor<object> cursor = await _database.GetCollection<object>("SeriesSales").AggregateAsync<object>(pipelineStages);
            return cursor.ToList();
        }

        /// <summary>
        /// Returns MESSAGE documents whose date falls within Date1..Date2, both ends inclusive; _id
        /// stays in each row because $project does not exclude it.
        /// </summary>
        public async Task<IEnumerable<object>> GetMessageReport(JToken rparam)
        {
            DateTime? fromDt = (DateTime?)rparam["Date1"];
            DateTime? toDt = (DateTime?)rparam["Date2"];

            // Unlike the schedule reports, both dates pass through ToLocalTime before conversion,
            // so the range bounds depend on the server's time zone.
            string jsonQuery = @"[{ '$match':{ 'date' : { '$gte':ISODate('" + new BsonDateTime(fromDt.Value.ToLocalTime()).ToString() + @"'),'$lte':ISODate('" + new BsonDateTime(toDt.Value.ToLocalTime()).ToString() + @"')}} },{'$project' : {'customerName':'$customerName','mobile':'$mobile','date':'$date','status':'$status','messageSend':'$messageSend'}}]";

            var jsonArray = BsonSerializer.Deserialize<BsonArray>(jsonQuery);
            var pipelineStages = jsonArray.Select(x => x as BsonDocument).ToList();
            IAsyncCursor<object> cursor = await _database.GetCollection<object>("MESSAGE").AggregateAsync<object>(pipelineStages);
            return cursor.ToList();
        }

        /// <summary>
        /// Lists patients whose follow-up, counted from a Treatment's DATE, falls due on the day
        /// given by Date1.
        /// </summary>
        public async Task<IEnumerable<object>> GetFollowUpReport(JToken rparam)
        {
            // The cast throws if Date1 is missing. Only one date is used, and follow-ups due at
            // any time of that day match.
            DateTime? fromDt = new DateTime?((DateTime)rparam["Date1"]);

            // $unwind gives one document per Patient entry, and $group merges entries that share
            // treatment id, name, mobile, date and period. FollowUpDate adds FollowUpPeriod days
            // to DATE in milliseconds: 24*60*60000 = 86,400,000 per day, so a period of 7 adds
            // 604,800,000. The final $match must follow $project because it filters on that
            // computed field, and periods of 0 or less are skipped.
            string jsonQuery = @"[{'$unwind':'$Patient'},
                        { '$group' : {'_id':{ 'id':'$_id','Customer':'$Patient.NAME','Mobile':'$Patient.MOBILE','Date':'$DATE','FollowUp':'$FollowUpPeriod'}}},
                        {'$project':{'_id':'$_id.id','Customer':'$_id.Customer','Mobile':'$_id.Mobile','EntryDate':'$_id.Date','FollowUp':'$_id.FollowUp',
                        'FollowUpDate':{'$add':['$_id.Date',{'$multiply':['$_id.FollowUp',24,60,60000]}]}}},
                        { '$match':{ 'FollowUp' : { '$gt':0},
                         'FollowUpDate' : { '$gte' : ISODate('" + new BsonDateTime(fromDt.Value.Date.ToLocalTime()).ToString() + @"'), '$lt' : ISODate('" + new BsonDateTime(fromDt.Value.Date.AddDays(1).ToLocalTime()).ToString() + @"')}}}]";

            var jsonArray = BsonSerializer.Deserialize<BsonArray>(jsonQuery);
            var pipelineStages = jsonArray.Select(x => x as BsonDocument).ToList();
            IAsyncCursor<object> cursor = await _database.GetCollection<object>("Treatment").AggregateAsync<object>(pipelineStages);
            return cursor.ToList();
        }

        /// <summary>
        /// Returns UserActivityLog entries dated within Date1..Date2, optionally limited to one
        /// form, reshaped for display.
        /// </summary>
        public async Task<IEnumerable<object>> GetActivityLog(JToken rparam)
        {
            // SpecifyKind marks each value as UTC, so BsonDateTime uses the given clock time
            // without a time-zone shift. Both dates are required; the casts throw when they are
            // absent.
            BsonDateTime fromDt = (BsonDateTime)DateTime.SpecifyKind((DateTime)rparam["Date1"], DateTimeKind.Utc);
            BsonDateTime toDt = (BsonDateTime)DateTime.SpecifyKind(rparam.Value<DateTime>("Date2"), DateTimeKind.Utc);
            // An empty or missing form adds no filter; otherwise the quoted name joins the $match,
            // e.g. form Room gives , formName : "Room".
            string form = string.IsNullOrEmpty(rparam.Value<string>("form")) ? string.Empty : ", formName : " + JsonConvert.ToString(rparam.Value<string>("form"));
            // The keys are unquoted here, which the shell-style parser accepts; each BsonDateTime
            // is turned into text by the string concatenation.
            string jsonQuery = "[{ $match:{ date : { $gte:ISODate('" + fromDt + "'),$lte:ISODate('" + toDt + "')}" + form + @"}},
{ $project : { user:1,formName:1,activity:1,date:1, time : 1, documentId:1} }]";

            var jsonArray = BsonSerializer.Deserialize<BsonArray>(jsonQuery);
            var pipelineStages = jsonArray.Select(x => x as BsonDocument).ToList();
            IAsyncCursor<UserActivityLog> cursor = await _database.GetCollection<UserActivityLog>("UserActivityLog").AggregateAsync<UserActivityLog>(pipelineStages);
            // Each row becomes an anonymous object. The date is shown as dd-MMM-yyyy, and the time
            // is parsed with Convert.ToDateTime and shown as 12-hour hh:mm:ss with AM/PM. logId,
            // formName and documentId are renamed to id, form and formId.
            return cursor.ToList().Select(x => new { id = x.logId, date = x.date.ToString("dd-MMM-yyyy"), time = Convert.ToDateTime(x.time).ToString("hh:mm:ss tt"), form = x.formName, activity = x.activity, formId = x.documentId, user = x.user });
        }

        /// <summary>
        /// Fetches one log entry by its numeric _id, or null when none matches.
        /// </summary>
        public async Task<UserActivityLog> GetActivityLogDetail(int logId)
        {
            var filter = new BsonDocument();
            filter.Add("_id", logId);
            IAsyncCursor<UserActivityLog> cursor = await _database.GetCollection<UserActivityLog>("UserActivityLog").FindAsync(filter);
            return cursor.FirstOrDefault();
        }
    }
}
