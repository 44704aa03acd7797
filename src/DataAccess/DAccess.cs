/*
 * Serves as the MongoDB and SQL Server data layer for the program. Many reads build a filter or
 * aggregation pipeline as JSON text, with caller values escaped by ToJsonString, then parse it
 * into BsonDocument or BsonArray stages before running it. The constructor picks the Mongo
 * connection from a local file or from local defaults and binds the message, notification,
 * activity log and login collections that later methods share. SQL Server access goes through
 * GetSqlConnectionString, which builds on getSetting; both cache their result in IMemoryCache for
 * one hour. Message and activity-log ids are the collection's highest _id plus one, and GetAudits
 * with CompareArray produce the change list that SetUserActivityLog stores for edits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using BelneRa.Models;
using IMSExtentionLibrary;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System.Data.SqlClient;
using Microsoft.Extensions.Primitives;

namespace SPA_API.DataAccess
{
	public partial class DAccess : IDisposable
    {
		/// <summary>
		/// Set once by the constructor and cleared by Dispose; every query reads _database, so the
		/// instance cannot run queries after Dispose.
		/// </summary>
		protected MongoClient _client;
		protected IMongoDatabase _database;
		/// <summary>
		/// Checked first by GetConnectingUser(HttpRequest) to turn the Authorization header into a
		/// user.
		/// </summary>
		protected IAppState appState;
		/// <summary>
		/// Holds the cached Settings and the SQL connection string, each under its own key with a
		/// one-hour absolute expiry.
		/// </summary>
		private readonly IMemoryCache memoryCache;

		/// <summary>
		/// Bound in the constructor; SaveMessageLog numbers new messages from the highest _id in
		/// this collection.
		/// </summary>
		private IMongoCollection<Messages> MessageCollection;
		private IMongoCollection<Notification> NotificationCollection;

		/// <summary>
		/// Activity log store; SetUserActivityLog appends to it and GetForms reads the distinct
		/// form names from it.
		/// </summary>
		protected IMongoCollection<UserActivityLog> LogCollection;
		/// <summary>
		/// Login records whose expiry is a Unix time in seconds, compared against
		/// ToUnixEpochDate(DateTime.UtcNow).
		/// </summary>
		private IMongoCollection<TokenInfo> _currentLogins;
		/// <summary>
		/// Per-instance token cache keyed by the raw Authorization header value; it starts empty,
		/// and GetConnectingUser reads it when the app state does not know the token.
		/// </summary>
		public IDictionary<string, TokenInfo> users;
		/// <summary>
		/// Static, so one count is shared by every DAccess instance in the process; with a limit of
		/// one, only one SetUserActivityLog at a time can read the highest id and insert.
		/// </summary>
		private static readonly SemaphoreSlim logIdLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Held from reading the next POS bill number (KOTID) until its bill is committed, by the
		/// appointment and the series sale billing alike.
		/// </summary>
		protected static readonly SemaphoreSlim billingLock = new SemaphoreSlim(1, 1);


		public DAccess(IAppState _appState, IMemoryCache _memoryCache)
        {
			this.appState = _appState;
			// When MongoCon.dat exists in the working directory, its first line is the connection
			// string and its second line is the database name; a file with fewer than two lines
			// makes this constructor throw IndexOutOfRangeException.
			if (File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "MongoCon.dat")))
			{
				var SettingsPath = Path.Combine(Directory.GetCurrentDirectory(), "MongoCon.dat");
				var con = File.ReadAllLines(SettingsPath);
				this._client = new MongoClient(con[0]);
				this._database = this._client.GetDatabase(con[1]);
			}
			else
			{
				// Without the file, a server on this machine's default port and the SKINCLINIC
				// database are used.
				this._client = new MongoClient("mongodb://localhost:27017");
				this._database = this._client.GetDatabase("SKINCLINIC");
			}

			// GetCollection only binds handles, so no round trip to the server happens here.
			MessageCollection = _database.GetCollection<Messages>("MESSAGE");
			NotificationCollection = _database.GetCollection<Notification>("Notification");
			this.LogCollection = _database.GetCollection<UserActivityLog>("UserActivityLog");
			this._currentLogins = this._database.GetCollection<TokenInfo>("CurrentLogins");
			this.memoryCache = _memoryCache;
			this.users = new Dictionary<string, TokenInfo>();
		}

		/// <summary>
		/// The whole Authorization header text is the lookup key for both appState.checkUser and
		/// the users dictionary. An absent header leaves SessionToken empty, so both lookups see an
		/// empty string.
		/// </summary>
		public ConnectingUser GetConnectingUser(HttpRequest Request)
		{
			try
			{
				var SessionToken = new StringValues();
				Request.Headers.TryGetValue("Authorization", out SessionToken);
				
				var user = appState.checkUser(SessionToken.ToString());
				if (user == null)
				{
					users.TryGetValue(SessionToken, out TokenInfo info);
					// Looks for any stored login whose expiry, in Unix seconds, has already
					// passed.
					var userSession = _currentLogins.Find(x => x.expiry < ToUnixEpochDate(DateTime.UtcNow)).ToList();
					if (userSession.Count > 0)
					{
						// Deletes those expired logins and returns user, which is null on this
						// branch.
						_currentLogins.DeleteMany(x => x.expiry < ToUnixEpochDate(DateTime.UtcNow));
						return user;
					}
					else
						return new ConnectingUser()
						{
							user = info.user,
							password = info.password,
							userProfile = info.userProfile,
							setting = info.setting
						};
				}
				else
				{
					return user;
				}
			}
			catch (Exception)
			{
				// Any exception returns null. This includes a token missing from users, where info
				// stays null and reading info.user throws.
				return null;
			}
		}

		/// <summary>
		/// Seconds since 1970-01-01 UTC.
		/// </summary>
		public static long ToUnixEpochDate(DateTime date)
		{
			// ToUniversalTime shifts Local values, and treats Unspecified ones as local, before
			// the difference is taken. The seconds are rounded to the nearest whole number, so 1.6
			// seconds past the epoch gives 2.
			return (long)Math.Round((date.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds);
		}

		/// <summary>
		/// Builds a user from an id alone plus the current cached settings; no password, profile or
		/// token lookup is involved.
		/// </summary>
		public ConnectingUser GetConnectingUser(string UserId) 
		{
			return new ConnectingUser()
			{
				user = UserId,
				setting = getSetting()
			};
		}

		/// <summary>
		/// Returns a double-quoted JSON string literal with quotes and backslashes escaped, so a
		/// caller value placed in query text stays a single string value; for example, a"b becomes
		/// "a\"b". Null becomes an empty quoted string.
		/// </summary>
		private static string ToJsonString(string value)
		{
			return JsonConvert.ToString(value ?? string.Empty);
		}

		/// <summary>
		/// Numbers the message by grouping every document into one whose Max is the highest _id,
		/// then adding one; with a highest _id of 41, the new id is 42.
		/// </summary>
		public void SaveMessageLog(Messages tm)
		{
			try {
				var str = @"[{'$group': {_id:'Max', 'Max' : {'$max' : '$_id'}}}]";
				var array = BsonSerializer.Deserialize<BsonArray>(str);
				var bArray = array.Select(x => x as BsonDocument).ToList();
				dynamic result = MessageCollection.Aggregate<object>(bArray).ToList().FirstOrDefault();
				// An empty collection returns no group document, so result is null, max becomes 0
				// and the id is 1.
				var max = result == null ? 0 : result.Max;
				tm.id = max != null ? Convert.ToInt32(max) + 1 : 1;
				MessageCollection.InsertOne(tm);
			}
			catch(Exception ex) {
				throw ex;
			}
		}
		/// <summary>
		/// Inserts the notification as given; unlike messages, no id is assigned here.
		/// </summary>
		public void SaveNotification(Notification notification)
		{		

			NotificationCollection.InsertOne(notification);
		}
		/// <summary>
		/// Returns the first EmailSetting document deserialized as a plain object, or null when the
		/// collection is empty; callers read its fields dynamically.
		/// </summary>
		public dynamic GetEmailSetting ()
		{			
			var cursor = this._database.GetCollection<object>("EmailSetting").Find(new BsonDocument()).FirstOrDefault();
			return cursor;
		}
		/// <summary>
		/// Loads every customer and sorts the list by NAME in memory.
		/// </summary>
		public async Task<IEnumerable<Customer>> GetCustomers()
        {
            var filter = BsonDocument.Parse("{}");
            var cursor = await _database.GetCollection<Customer>("Customer").FindAsync(filter);
            var customers = cursor.ToList();
            return customers.OrderBy(x => x.NAME);
        }
        /// <summary>
        /// $unwind emits one copy of each treatment per Patient entry, and $match keeps the copies
        /// whose patient _id equals id compared as a string. A treatment that lists the same
        /// patient twice is therefore returned twice.
        /// </summary>
        public async Task<IEnumerable<Treatment>> GetTreatmentbyCustomer(string id)
        {
            var matchQry = "[{'$unwind':'$Patient'},{'$match':{'Patient._id':" + ToJsonString(id) + "}}]";

            var array = BsonSerializer.Deserialize<BsonArray>(matchQry);
            var bArray = array.Select(x => x as BsonDocument).ToArray();

            var cursor = await _database.GetCollection<Treatment>("Treatment").AggregateAsync<Treatment>(bArray);
            var treatments = cursor.ToList();

            return treatments.ToList();
        }
        /// <summary>
        /// Matches DATE by exact equality with this instant, so the stored DATE must carry the same
        /// time of day as the argument, not just the same day.
        /// </summary>
        public async Task<IEnumerable<Treatment>> GetTreatments(DateTime date)
        {
            var filter = new BsonDocument();
            filter.Add("DATE", new BsonDateTime(date.ToLocalTime()));
            var cursor = await _database.GetCollection<Treatment>("Treatment").FindAsync(filter);
            return cursor.ToList();
        }
        /// <summary>
        /// Pages treatments newest first. Skip is (currentPage - 1) * maxResultCount, so page 3 at
        /// 20 per page skips 40; currentPage must be at least 1, because MongoDB rejects a negative
        /// skip.
        /// </summary>
        public async Task<FunctionResponse> GetTreatment(int currentPage, int maxResultCount, string Mobile, string Patient, string Healer, DateTime date)
        {
            var qry = "";
            var qrymatch = "";
            var skip = (currentPage - 1) * maxResultCount;
            // new DateTime(2000, 1, 1) is the value that means "no date filter"; the match stage
            // is built only when at least one filter is given.
            if (!string.IsNullOrEmpty(Mobile) || !string.IsNullOrEmpty(Patient) || !string.IsNullOrEmpty(Healer) || date != new DateTime(2000, 1, 1))
            {
                // Mobile is a case-sensitive regex, while patient and healer names use option i.
                // All three match anywhere in the field, and regex characters in the input, such
                // as . or +, keep their regex meaning.
                var sMobile = string.IsNullOrEmpty(Mobile) ? "" : "'Patient.MOBILE' : {'$regex' : " + ToJsonString(Mobile) + "},";
                var sPatient = string.IsNullOrEmpty(Patient) ? "" : "'Patient.NAME' : {'$regex' : " + ToJsonString(Patient) + ", '$options' : 'i'},";
                var sHealer = string.IsNullOrEmpty(Healer) ? "" : "'Healer.NAME' : {'$regex' : " + ToJsonString(Healer) + ", '$options' : 'i'},";
                // The date's own clock fields are written followed by a literal Z, with no
                // time-zone conversion, so a value holding 10:00 is matched as 10:00 UTC.
                var sDate = date == new DateTime(2000, 1, 1) ? "" : string.Format("'DATE' : ISODate('{0:yyyy-MM-ddTHH:mm:ss.fffZ}'),", date);

                qrymatch = "{$match : {" + sMobile + sPatient + sHealer + sDate + "}}, ";
            }

            qry = "[" + qrymatch + " {'$sort':{'DATE':-1}}";
            // After paging, $lookup joins each treatment's DATE to the DateMiti _id, and $unwind
            // then drops any treatment on the page that has no DateMiti entry.
            qry += "\r\n,{'$skip':" + skip + "}\r\n,{'$limit':" + maxResultCount + "}\r\n,{\r\n    $lookup:\r\n         {\r\n           from: 'DateMiti',\r\n           localField: 'DATE',\r\n           foreignField: '_id',\r\n           as: 'dateMiti'\r\n         }\r\n},\r\n{$unwind : '$dateMiti'}";
            // $size needs TreatmentDocuments to be an array on every document of the page, or the
            // aggregation fails; hasDocument is Yes when the array has at least one entry.
            qry += ",{$project:{_id:1, DocumentId: '$_id', DATE : {$dateToString: { format: \"%Y-%m-%d\", date: '$DATE' }}, Miti : '$dateMiti.MITI'" +
                ",Patient : '$Patient.NAME', Mobile : '$Patient.MOBILE'" +
                ",Healer : '$Healer.NAME', hasDocument : { $cond: { if: {$gt : [{ $size: '$TreatmentDocuments' }, 0]}, then: 'Yes', else: 'No'} },}" +
                "}]";

            var array = BsonSerializer.Deserialize<BsonArray>(qry);
            var bArray = array.Select(x => x as BsonDocument).ToArray();
            var cursor = await _database.GetCollection<Treatment>("Treatment").AggregateAsync<object>(bArray);

            var tlist = cursor.ToList();

            // The count pipeline reuses the same match stage, so total covers all matching
            // treatments rather than only this page.
            var qry2 = "[" + qrymatch + " {$group: {_id: -1, count : {$sum:1}}}]";
            var array2 = BsonSerializer.Deserialize<BsonArray>(qry2);
            var bArray2 = array2.Select(x => x as BsonDocument).ToArray();
            var cursor2 = await _database.GetCollection<Treatment>("Treatment").AggregateAsync<object>(bArray2);
            dynamic first = cursor2.FirstOrDefault();
            // When nothing matches, $group emits no document and total stays 0.
            int total = first == null ? 0 : first.count;

            return new FunctionResponse { status = "ok", result = tlist, total = total };
        }
        /// <summary>
        /// Pages customers by name with the same skip arithmetic as GetTreatment; Mobile is matched
        /// case-sensitively and Name case-insensitively, both as regexes.
        /// </summary>
        public async Task<FunctionResponse> GetCustomers(int currentPage, int maxResultCount, string Name, string Mobile, string MemId)
        {
            var qry = "";
            var qrymatch = "";
            var skip = (currentPage - 1) * maxResultCount;
            if (!string.IsNullOrEmpty(Mobile) || !string.IsNullOrEmpty(Name))
            {
                var sMobile = string.IsNullOrEmpty(Mobile) ? "" : "'MOBILE' : {'$regex' : " + ToJsonString(Mobile) + "},";
                var sName = string.IsNullOrEmpty(Name) ? "" : "'NAME' : {'$regex' : " + ToJsonString(Name) + ", '$options' : 'i'},";
                qrymatch = "{$match : {" + sMobile + sName + "}}, ";
            }
            qry = "[" + qrymatch + " {'$sort':{'NAME':1}}";
            qry += "{'$skip':" + skip + "},{'$limit':" + maxResultCount + "}]";

            var array = BsonSerializer.Deserialize<BsonArray>(qry);
            var bArray = array.Select(x => x as BsonDocument).ToArray();
            var cursor = await _database.GetCollection<Customer>("Customer").AggregateAsync<Customer>(bArray);

            var tlist = cursor.ToList();
            int total = 0;
            // The count runs only when the page has rows, so a page past the end reports total 0
            // even when some customers match.
            if (tlist.Count > 0)
            {                
                var qry2 = "[" + qrymatch + "{$group: {_id: -1, count : {$sum:1}}}]";
                var array2 = BsonSerializer.Deserialize<BsonArray>(qry2);
                var bArray2 = array2.Select(x => x as BsonDocument).ToArray();
                var cursor2 = await _database.GetCollection<Customer>("Customer").AggregateAsync<object>(bArray2);
                total = ((dynamic)cursor2.FirstOrDefault()).count;
            }

            return new FunctionResponse { status = "ok", result = tlist, total = total };
        }
        /// <summary>
        /// An empty BranchId keeps rooms from every branch; otherwise rooms must belong to that
        /// branch.
        /// </summary>
        public async Task<IEnumerable<Room>> GetRooms(string BranchId, bool includeInactive = false)
        {
            FilterDefinition<Room> filter = Builders<Room>.Filter.Empty;
            if (!string.IsNullOrEmpty(BranchId))
            {
                filter = Builders<Room>.Filter.Eq(room => room.branch.branchId, BranchId);
            }
            if (!includeInactive)
            {
                // Rooms with no IsActive field count as active. With includeInactive false, only
                // rooms whose IsActive is present and not true are dropped.
                filter = Builders<Room>.Filter.And(filter, 
                    Builders<Room>.Filter.Or(
                        Builders<Room>.Filter.Exists(room => room.IsActive, false),
                        Builders<Room>.Filter.Eq(room => room.IsActive, true)
                ));
            }

            var cursor = await _database.GetCollection<Room>("Room").FindAsync(filter);
            return cursor.ToList();
        }
        /// <summary>
        /// Returns every Branch document as an OutletDto, unsorted.
        /// </summary>
        public async Task<IEnumerable<OutletDto>> GetBranches()
        {
            FilterDefinition<OutletDto> filter = Builders<OutletDto>.Filter.Empty;
            var cursor = await _database.GetCollection<OutletDto>("Branch").FindAsync(filter);
            return cursor.ToList();
        }

		/// <summary>
		/// With a BranchId, keeps services whose branches array holds an entry with that branchId;
		/// without one, all services are returned. Both cases are sorted by DESCRIPTION.
		/// </summary>
		public async Task<IEnumerable<Service>> GetServices(string BranchId)
        {
			var filter = FilterDefinition<Service>.Empty;
			if (!string.IsNullOrEmpty(BranchId))
            {
				filter = Builders<Service>.Filter.ElemMatch(doc => doc.branches,
					Builders<OutletDto>.Filter.Eq(item => item.branchId, BranchId));
			}
			var cursor = await _database.GetCollection<Service>("Service").FindAsync(filter);
            var services = await cursor.ToListAsync();
            return services.OrderBy(x => x.DESCRIPTION);
        }
        /// <summary>
        /// Loads all series and sorts them by SeriesName in memory.
        /// </summary>
        public async Task<IEnumerable<Series>> GetSerieses()
        {
            var filter = BsonDocument.Parse("{}");
            var cursor = await _database.GetCollection<Series>("Series").FindAsync(filter);
            var series = cursor.ToList();
            return series.OrderBy(x => x.SeriesName);
        }
        /// <summary>
        /// Reads POS menu items only when the settings enable IntegratePos; otherwise the empty
        /// list is returned. getSetting returns null when no dbpath document exists, and this call
        /// then throws.
        /// </summary>
        public async Task<IEnumerable<object>> GetItems(string PType = "10")
        {
            IEnumerable<object> items = new List<object>();
            if (getSetting().IntegratePos)
            {
                // PType is passed as a SQL parameter through Dapper's anonymous object, not as
                // text; the default "10" applies when the caller passes nothing.
                var query = "SELECT MCODE, DESCA, RATE_A FROM MENUITEM WHERE PTYPE = @PType ORDER BY DESCA";
                using (var conn = new SqlConnection(GetSqlConnectionString())) {
                    // Dapper buffers QueryAsync results by default, so the rows stay readable
                    // after the connection is disposed.
                    items = await conn.QueryAsync(query, new { PType });
                }
            }
            return items;
        }

        /// <summary>
        /// Uses the same branch filter as GetRooms, against the Employees collection, and sorts by
        /// NAME.
        /// </summary>
        public async Task<IEnumerable<Employee>> GetEmployees(string BranchId)
        {
			var filter = Builders<Employee>.Filter.Empty;
			if (!string.IsNullOrEmpty(BranchId))
			{
				filter = Builders<Employee>.Filter.Eq(employee => employee.branch.branchId, BranchId);
			}
			var cursor = await _database.GetCollection<Employee>("Employees").FindAsync(filter);
            var emp = cursor.ToList();
            return emp.OrderBy(x => x.NAME);
        }
        /// <summary>
        /// Reads its filters from the JObject keys FDate, TDate, CUSID, SERVICEID, EMPLOYEEID,
        /// ROOMNO and outletId. A missing key casts to null and adds no condition, while a
        /// non-numeric SERVICEID or EMPLOYEEID throws.
        /// </summary>
        public async Task<IEnumerable<ScheduleInterface>> GetSchedules(JObject param)
        {
            var FromDate = (DateTime?)param["FDate"];
            var ToDate = (DateTime?)param["TDate"];
            var CUSTOMERID = param.Value<string>("CUSID");
            var SERVICEID = (int?)param["SERVICEID"];
            var EMPLOYEEID = (int?)param["EMPLOYEEID"];
            var ROOMNO = (string)param["ROOMNO"];
			var BranchId = param.Value<string>("outletId");
			// The default date condition admits every schedule dated from 2000 onward. Each later
			// condition is appended after it with a leading comma, so doc must always start with
			// one field.
			var doc = "'DATE' : {'$gte' : ISODate('2000-01-01T00:00:00.000Z')}";

            if (FromDate.HasValue && ToDate.HasValue)
            {
                var fromDate = new BsonDateTime(FromDate.Value);
                // The range runs from FromDate as given to ToDate plus 23:59:59; unlike
                // GetEmpSchedules, FromDate is neither cut to midnight nor converted to local
                // time.
                var toDate = new BsonDateTime(ToDate.Value.Add(new TimeSpan(23, 59, 59)));

                doc = "'$and' : [{'DATE' : {'$gte' : ISODate('" + fromDate + "')}}, {'DATE': {'$lte' : ISODate('" + toDate + "')}}]";
            }

            else if (FromDate.HasValue)
            {
                var dt = new BsonDateTime(FromDate.Value.ToLocalTime());
                // With only FromDate, DATE must equal that instant exactly.
                doc = "'DATE' : ISODate('" + dt + "')";
            }

            if (CUSTOMERID != null)
            {
                doc += ", 'CUSTOMER._id' : " + ToJsonString(CUSTOMERID);
            }

            if (SERVICEID.HasValue)
            {
                // Numeric ids are written unquoted. Each dotted multipleServiceList path is
                // matched on its own, so a service condition and an employee condition can be met
                // by different entries of the same schedule.
                doc += ", 'multipleServiceList.SERVICE._id' : " + SERVICEID.Value;
            }

            if (EMPLOYEEID.HasValue)
            {
                doc += ", 'multipleServiceList.EMPLOYEE._id' : " + EMPLOYEEID.Value;
            }

            if (!string.IsNullOrEmpty(ROOMNO))
            {
                doc += ", 'multipleServiceList.ROOM._id' : " + ToJsonString(ROOMNO);
            }
			if (!string.IsNullOrEmpty(BranchId))
			{
				doc += ", 'branch._id':" + ToJsonString(BranchId);
			}

			// Wrapping the text in braces turns the comma-joined fields into one filter document.
			doc = "{" + doc + "}";
            var filter = BsonDocument.Parse(doc);
            var cursor = await _database.GetCollection<ScheduleInterface>("Schedule").FindAsync(filter);
            var sdList = cursor.ToList();
            return sdList;
        }
        
        /// <summary>
        /// Flattens schedules into one document per date, holding per-employee lists of booked
        /// services in start-time order. An empty or missing FDate counts as no start date. The
        /// branches key must be present, because a missing key makes ToString throw.
        /// </summary>
        public async Task<IEnumerable<EmployeeSchedule>> GetEmpSchedules(JObject param)
        {       
            var FromDate = string.IsNullOrEmpty(param["FDate"]?.ToString()) 
                ? (DateTime?)null : (DateTime?)param["FDate"];
            var ToDate = (DateTime?)param["TDate"]; 
            var CUSTOMERID = (string)param["CUSID"];
            var SERVICEID = (int?)param["SERVICEID"];
            var EMPLOYEEID = (int?)param["EMPLOYEEID"];
            var ROOMNO = (string)param["ROOMNO"];
            var CUSTOMER = (string)param["CUSTOMER"];
            var branches = param.Value<JToken>("branches").ToString();
            var doc = "'DATE' : {'$gte' : ISODate('2000-01-01T00:00:00.000Z')}";
            if (FromDate.HasValue && ToDate.HasValue)
            {
                // Both dates are cut to midnight, so the range covers whole days, from FromDate
                // through ToDate at 23:59:59.
                var fromDate = new BsonDateTime(FromDate.Value.Date.ToLocalTime());
                var toDate = new BsonDateTime(ToDate.Value.Date.Add(new TimeSpan(23, 59, 59)).ToLocalTime());

                doc = "'$and' : [{'DATE' : {'$gte' : ISODate('" + fromDate + "')}}, {'DATE': {'$lte' : ISODate('" + toDate + "')}}]";
            }

            else if (FromDate.HasValue && !string.IsNullOrEmpty(CUSTOMER))
            {
                // With a customer mobile and only FDate, the given FDate is replaced by today at
                // midnight, and the match is every schedule from today onward for that exact
                // mobile.
                FromDate = DateTime.Now;
                FromDate = FromDate.Value.Date;
				var dt = new BsonDateTime(FromDate.Value.ToLocalTime());
                doc = "'DATE' : {'$gte' : ISODate('" + dt + "')}, 'CUSTOMER.MOBILE' : " + ToJsonString(CUSTOMER);
            }

            else if (FromDate.HasValue && string.IsNullOrEmpty(CUSTOMER))
            {
                // With only FDate, DATE must equal that day's midnight exactly.
                var dt = new BsonDateTime(FromDate.Value.Date.ToLocalTime());
                doc = "'DATE' : ISODate('" + dt + "')";
            }

            if (!string.IsNullOrEmpty(branches))
            {
                // Only scalar branch ids are kept and written back as a $in list, so ["B1",
                // {"x":1}, "B2"] becomes $in ["B1","B2"]. Branches text that is not a JSON array
                // makes Deserialize throw.
                var branchIds = BsonSerializer.Deserialize<BsonArray>(branches)
                    .Where(x => !x.IsBsonDocument && !x.IsBsonArray && !x.IsBsonRegularExpression);
                doc += ", 'branch._id' : { $in: " + new BsonArray(branchIds).ToJson() + "}";
            }

            if (!string.IsNullOrEmpty(CUSTOMERID))
            {
                doc += ", 'CUSTOMER._id' : " + ToJsonString(CUSTOMERID);
            }

            if (SERVICEID.HasValue)
            {
                doc += ", 'multipleServiceList.SERVICE._id' : " + SERVICEID.Value;
            }

            if (EMPLOYEEID.HasValue)
            {
                doc += ", 'multipleServiceList.EMPLOYEE._id' : " + EMPLOYEEID.Value;
            }
          
            if (!string.IsNullOrEmpty(ROOMNO))
            {
                doc += ", 'multipleServiceList.ROOM._id' : " + ToJsonString(ROOMNO);
            }

            // $unwind turns each entry of multipleServiceList into its own document before
            // matching, so the service, employee and room conditions here all apply to a single
            // entry.
            doc = "[{'$unwind':'$multipleServiceList'}, {'$match' : {" + doc + "}},";
            
            // STARTTIME is read as h:mm AM or hh:mm AM, depending on whether its second character
            // is a colon: 9:30 AM gives HH 09, MM 30 and AMPM AM, and 10:15 PM gives HH 10, MM 15
            // and AMPM PM. ST is AMPM, then HH with 12 turned into 00, then MM. So 12:05 PM gives
            // PM0005 and sorts before 1:00 PM at PM0100, and every AM time sorts before every PM
            // time. The sort comes before the group, so each employee's pushed BOOKEDTIMES follow
            // ST.
            doc += @"
{
    '$project': 
    {
        'DATE': '$DATE', 
        'branch': 1,
        'EMPLOYEEID' : '$multipleServiceList.EMPLOYEE._id', 
        'EMPLOYEENAME': '$multipleServiceList.EMPLOYEE.NAME',
        'BOOKEDTIME': 
        {             
            'SCHEDULEID':'$_id',
            'ROOM' : '$multipleServiceList.ROOM._id',
            'SERVICE' : '$multipleServiceList.SERVICE.DESCRIPTION',
            'CUSTOMER' : '$CUSTOMER.NAME',
            'customerId' : '$CUSTOMER._id',
            'MOBILE' : '$CUSTOMER.MOBILE',
            'HH' : {'$cond' :[ {'$eq' : [{'$substr' : ['$multipleServiceList.STARTTIME',1 , 1]},':']},{'$concat' : ['0' , {'$substr' : ['$multipleServiceList.STARTTIME',0 , 1]}]},{'$substr' : ['$multipleServiceList.STARTTIME',0 , 2]}]},           
            'MM' : {'$cond' :[ {'$eq' : [{'$substr' : ['$multipleServiceList.STARTTIME',1 , 1]},':']},{'$substr' : ['$multipleServiceList.STARTTIME',2 , 2]},{'$substr' : ['$multipleServiceList.STARTTIME',3 , 2]}]},           
            'AMPM' : {'$cond' :[ {'$eq' : [{'$substr' : ['$multipleServiceList.STARTTIME',1 , 1]},':']},{'$substr' : ['$multipleServiceList.STARTTIME',5 , 2]},{'$substr' : ['$multipleServiceList.STARTTIME',6 , 2]}]},                       
            'STARTTIME': '$multipleServiceList.STARTTIME', 
            'ENDTIME': '$multipleServiceList.ENDTIME', 
            'EMPLOYEE_BOOKED_BYCUSTOMER': '$multipleServiceList.EMPLOYEE_BOOKED_BYCUSTOMER',
            'TYPE': '$multipleServiceList.TYPE',
            'STATUS' : '$STATUS',
            'checkInId': '$checkInId',
        }
    }
},
{
    '$project' : 
    {
        'DATE' : 1, 
        'branch' : 1,
        'EMPLOYEEID' : 1, 
        'EMPLOYEENAME' : 1, 
        'BOOKEDTIME' : 1, 
        'ST' : {'$concat' : ['$BOOKEDTIME.AMPM',{'$cond' : [{ '$eq' :['$BOOKEDTIME.HH', '12']}, '00','$BOOKEDTIME.HH']},'$BOOKEDTIME.MM']}}
},
{'$sort' : {'EMPLOYEEID' : 1, 'ST' : 1 }},
{
    '$group':
    {
         '_id':
        {
            'DATE' : '$DATE', 
            'branch' : '$branch',
            'EMPLOYEEID': '$EMPLOYEEID',
            'EMPLOYEENAME' : '$EMPLOYEENAME'
        }, 
        'BOOKEDTIMES' : {'$push' : '$BOOKEDTIME'}
    }
},
{
    '$project':
    {
        'DATE' : '$_id.DATE', 
        'EMPLOYEE' : 
        {
            'EMPLOYEEID': '$_id.EMPLOYEEID',
            'EMPLOYEENAME' : '$_id.EMPLOYEENAME',
            'branch' : '$_id.branch',
            'BOOKEDTIMES' : '$BOOKEDTIMES'
        }
    }
},
{
    '$group':
    {
         '_id': '$DATE', 
        'EMPLOYEES' : {'$push':'$EMPLOYEE'}
    }
}]";
            // The last two stages regroup the per-employee rows by DATE alone, so employees from
            // several branches on one day share one EmployeeSchedule, and each entry keeps its own
            // branch.
            var array = BsonSerializer.Deserialize<BsonArray>(doc);
            var bArray = array.Select(x => x as BsonDocument).ToList();

            var cursor = await _database.GetCollection<object>("Schedule").AggregateAsync<EmployeeSchedule>(bArray);
            var sdList = cursor.ToList();
            // Employees are ordered by name in memory. Each STARTTIME is parsed with the current
            // culture into STARTDATETIME, with time-only text taking today's date, then rewritten
            // as hh:mmtt, so 9:30 AM becomes 09:30AM under an English culture. Text that cannot be
            // parsed throws FormatException.
            foreach (var sd in sdList)
            {
                sd.EMPLOYEES = sd.EMPLOYEES.OrderBy(x => x.EMPLOYEENAME).ToArray();
                foreach (var emp in sd.EMPLOYEES)
                {
                    foreach (var time in emp.BOOKEDTIMES)
                    {
                        var st = time.STARTTIME;
                        time.STARTDATETIME = Convert.ToDateTime(st);
                        time.STARTTIME = time.STARTDATETIME.ToString("hh:mmtt");
                    }
                }
            }
            return sdList;
        }
        /// <summary>
        /// Builds the same kind of per-date view keyed by room instead of employee, reading a
        /// single branchId key; the date and filter rules match GetEmpSchedules.
        /// </summary>
        public async Task<IEnumerable<RoomSchedule>> GetRoomSchedules(JObject param)
        {
            var FromDate = (DateTime?)param["FDate"];
            var ToDate = (DateTime?)param["TDate"];
            var CUSTOMERID = (string)param["CUSID"];
            var SERVICEID = (int?)param["SERVICEID"];
            var EMPLOYEEID = (int?)param["EMPLOYEEID"];
            var ROOMNO = (string)param["ROOMNO"];
            var CUSTOMER = (string)param["CUSTOMER"];
            var BranchId = param.Value<string>("branchId");
            var doc = "'DATE' : {'$gte' : ISODate('2000-01-01T00:00:00.000Z')}";
            if (FromDate.HasValue && ToDate.HasValue)
            {
                var fromDate = new BsonDateTime(FromDate.Value.Date.ToLocalTime());
                var toDate = new BsonDateTime(ToDate.Value.Date.Add(new TimeSpan(23, 59, 59)).ToLocalTime());

                doc = "'$and' : [{'DATE' : {'$gte' : ISODate('" + fromDate + "')}}, {'DATE': {'$lte' : ISODate('" + toDate + "')}}]";
            }

            else if (FromDate.HasValue && !string.IsNullOrEmpty(CUSTOMER))
            {
                FromDate = DateTime.Now;
                FromDate = FromDate.Value.Date;
                var dt = new BsonDateTime(FromDate.Value.ToLocalTime());
                doc = "'DATE' : {'$gte' : ISODate('" + dt + "')}, 'CUSTOMER.MOBILE' : " + ToJsonString(CUSTOMER);
            }

            else if (FromDate.HasValue && string.IsNullOrEmpty(CUSTOMER))
            {
                var dt = new BsonDateTime(FromDate.Value.Date.ToLocalTime());
                doc = "'DATE' : ISODate('" + dt + "')";
            }

            if (!string.IsNullOrEmpty(BranchId))
            {
                doc += ", 'branch._id' : " + ToJsonString(BranchId);
            }

            if (!string.IsNullOrEmpty(CUSTOMERID))
            {
                doc += ", 'CUSTOMER._id' : " + ToJsonString(CUSTOMERID);
            }

            if (SERVICEID.HasValue)
            {
                doc += ", 'multipleServiceList.SERVICE._id' : " + SERVICEID.Value;
            }

            if (EMPLOYEEID.HasValue)
            {
                doc += ", 'multipleServiceList.EMPLOYEE._id' : " + EMPLOYEEID.Value;
            }

            if (!string.IsNullOrEmpty(ROOMNO))
            {
                doc += ", 'multipleServiceList.ROOM._id' : " + ToJsonString(ROOMNO);
            }

            // Bookings are pushed per room in the order the pipeline meets them; no start-time
            // sort is applied here.
            doc = "[{'$unwind':'$multipleServiceList'}, {'$match' : {" + doc + "}},";
            doc += @"
{
    '$project': 
    {
        'DATE': '$DATE', 
        'ROOMNO' : '$multipleServiceList.ROOM._id', 
        'DESCRIPTION': '$multipleServiceList.ROOM.DESCRIPTION',
        'BOOKEDTIME': 
        { 
            'SCHEDULEID':'$_id',
            'EMPLOYEE' : '$multipleServiceList.EMPLOYEE.NAME',
            'SERVICE' : '$multipleServiceList.SERVICE.DESCRIPTION',
            'CUSTOMER' : '$CUSTOMER.NAME',
            'MOBILE' : '$CUSTOMER.MOBILE',
            'TYPE': '$multipleServiceList.TYPE',
            'STARTTIME': '$multipleServiceList.STARTTIME', 
            'ENDTIME': '$multipleServiceList.ENDTIME', 
            'EMPLOYEE_BOOKED_BYCUSTOMER': '$multipleServiceList.EMPLOYEE_BOOKED_BYCUSTOMER', 
        }
    }
},
{
    '$group':
    {
         '_id':
        {
            'DATE' : '$DATE', 
            'ROOMNO': '$ROOMNO',
            'DESCRIPTION' : '$DESCRIPTION'
        }, 
        'BOOKEDTIMES' : {'$push' : '$BOOKEDTIME'}
    }
},
{
    '$project':
    {
        'DATE' : '$_id.DATE', 
        'ROOM' : 
        {
            'ROOMNO': '$_id.ROOMNO',
            'DESCRIPTION' : '$_id.DESCRIPTION',
            'BOOKEDTIMES' : '$BOOKEDTIMES'
        }
    }
},
{
    '$group':
    {
         '_id': '$DATE', 
        'ROOMS' : {'$push':'$ROOM'}
    }
}]";
            var array = BsonSerializer.Deserialize<BsonArray>(doc);
            var bArray = array.Select(x => x as BsonDocument).ToList();

            var cursor = await _database.GetCollection<object>("Schedule").AggregateAsync<RoomSchedule>(bArray);
            var sdList = cursor.ToList();
            // STARTDATETIME is filled from STARTTIME as in GetEmpSchedules, but STARTTIME keeps
            // its stored text here.
            foreach (var sd in sdList)
            {
                foreach (var room in sd.ROOMS)
                {
                    foreach (var time in room.BOOKEDTIMES)
                    {
                        var st = time.STARTTIME;
                        time.STARTDATETIME = Convert.ToDateTime(st);
                    }
                }
            }
            return sdList;
        }

        /// <summary>
        /// Reads the database's clock by stamping currentDate on the _id 1 document of the setting
        /// collection, and returns that value in UTC.
        /// </summary>
        public DateTime getServerDate()
        {
            try {
				var settingCollection = _database.GetCollection<BsonDocument>("setting");
                // Upsert creates the document on the first call, and the updated document is
                // returned, so currentDate is the time of this call.
                var options = new FindOneAndUpdateOptions<BsonDocument> { IsUpsert = true, ReturnDocument = ReturnDocument.After };
                BsonDocument result = settingCollection.FindOneAndUpdate(
                                   new BsonDocument("_id", 1),
                                   new BsonDocument("$currentDate", new BsonDocument
                                   {
                                            { "currentDate",  true }
                                   }),
                                   options
                               );

                return result.GetValue("currentDate").ToUniversalTime();
            }
            catch
            {
                // When the database call fails for any reason, the application machine's UTC clock
                // is used instead.
                return DateTime.UtcNow;
            }
        }
   
        /// <summary>
        /// Activates a series sale from the POS database. When a dbpath document exists, it looks
        /// up the REMARKS of the BILLED status row for the sale's TranId, sets ActivationRefNo and
        /// Activated from it, and replaces the stored SeriesSales document. With no dbpath
        /// document, nothing is read or saved and the current Activated value is returned.
        /// </summary>
        protected async Task<bool> CheckActivation(SeriesSales s)
        {
            try
            {
                // Reads dbpath directly rather than through the cached getSetting, so a change to
                // that document takes effect here at once.
                var filter = new BsonDocument();
                var cursor = await _database.GetCollection<object>("dbpath").FindAsync(filter);
                dynamic dbPath = cursor.FirstOrDefault();
                if (dbPath != null)
                {
                    var connString = new SqlConnectionStringBuilder()
                    {
                        DataSource = dbPath.DataSource,
                        UserID = dbPath.UserId,
                        Password = dbPath.Password,
                        InitialCatalog = dbPath.InitialCatalog
                    };
                    using (SqlConnection conn = new SqlConnection(connString.ConnectionString))
                    {
                        // No matching row yields null, so Activated becomes false and the saved
                        // sale records that.
                        var refNo = await conn.ExecuteScalarAsync<string>("SELECT REMARKS FROM RMD_KOTMAIN_STATUS WHERE KOTID = @KOTID AND STATUS = 'BILLED'", new { KOTID = s.TranId });
                        s.ActivationRefNo = refNo;
                        s.Activated = !string.IsNullOrEmpty(s.ActivationRefNo);
                    }
                    await this._database
                                    .GetCollection<SeriesSales>("SeriesSales")
                                    .ReplaceOneAsync(new BsonDocument("_id", s.TranId), s);

                }
                return s.Activated;
            }
            catch (Exception)
            {
                throw;
            }
        }
        
        /// <summary>
        /// SearchQry is filter JSON text, for example {} for every document; text that does not
        /// parse throws.
        /// </summary>
        public List<T> GetObjects<T>(string Collection, string SearchQry) {
            var collection = _database.GetCollection<T>(Collection);
            var resultList = collection.Find(BsonDocument.Parse(SearchQry)).ToList();
            if (resultList == null)
                return new List<T>();
            else
                return resultList;            
        }
        /// <summary>
        /// Built from the cached settings and cached again under its own key for one hour, so a
        /// change to the dbpath document can take up to an hour to reach SQL Server calls.
        /// </summary>
        public string GetSqlConnectionString()
        {
            var cacheKey = "cache_sql_connStr";
            //Check if the Connection string is cached
            var entry = string.Empty;
            if (this.memoryCache.TryGetValue(cacheKey, out entry) && !string.IsNullOrEmpty(entry))
                return entry;

            var setting = this.getSetting();
            var connString = new SqlConnectionStringBuilder()
            {
                DataSource = setting.DataSource,
                UserID = setting.UserId,
                Password = setting.Password,
                InitialCatalog = setting.InitialCatalog
            };

            this.memoryCache.Set(cacheKey, connString.ConnectionString, new MemoryCacheEntryOptions() { AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(1) });
            return connString.ConnectionString;
        }
        /// <summary>
        /// Returns the first dbpath document, cached for one hour. When the collection is empty,
        /// null is cached, but the null check on read treats that as a miss, so every call queries
        /// again until a document exists.
        /// </summary>
        public Settings getSetting()
        {
            var cacheKey = "cache_setting";
            
            //Check if the Setting is cached
            Settings entry;
            if (this.memoryCache.TryGetValue(cacheKey, out entry) && entry != null)
                return entry;

            //Fetch data from the database
            entry = _database.GetCollection<Settings>("dbpath").AsQueryable().FirstOrDefault();
            this.memoryCache.Set(cacheKey, entry, new MemoryCacheEntryOptions() { AbsoluteExpirationRelativeToNow = TimeSpan.FromHours(1) });
            return entry;
        }

        /// <summary>
        /// Returns each distinct formName in the activity log, in no set order; logs without a
        /// formName add a null entry.
        /// </summary>
        public async Task<string[]> GetForms()
        {
            var query = @"[{$group: {_id : '$formName'}}, {$project : {_id : 0 ,formName : '$_id'}}]";
            var array = BsonSerializer.Deserialize<BsonArray>(query);
            var bArray = array.Select(x => x as BsonDocument).ToList();
            var cursor = await LogCollection.AggregateAsync<UserActivityLog>(bArray);
            return cursor.ToList().Select(x => x.formName).ToArray();            
        }

        /// <summary>
        /// Looks up one FormPreferences document by its string _id and returns null when none
        /// exists.
        /// </summary>
        public async Task<dynamic> getFormPreference(string id)
        {
            var filter = new BsonDocument();
            filter.Add("_id", id);
            var cursor = await _database.GetCollection<dynamic>("FormPreferences").FindAsync(filter);
            return cursor.FirstOrDefault();            
        }

        /// <summary>
        /// Returns the ticks elapsed since a fixed local start date, written in lowercase
        /// hexadecimal; 255 ticks would give ff.
        /// </summary>
        public string ShortGuid()
        {
            var epoch = new DateTime(2016, 1, 1).Ticks;
            var key = DateTime.Now.Ticks - epoch;
            return key.ToString("x");
        }
        /// <summary>
        /// Turns an HTTP response into a FunctionResponse. A success body is deserialized to T with
        /// status ok. A failure becomes status error with the status code and the message
        /// parseWebError extracts, and a response without content reports its reason phrase.
        /// </summary>
        protected async Task<FunctionResponse<T>> parseWebResponse<T>(HttpResponseMessage response)
        {
            if (response.Content != null)
            {
                var responseStr = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var result = responseStr.DeserializeObject<T>();
                    return new FunctionResponse<T> { status = "ok", result = result };
                }
                else
                {
                    return new FunctionResponse<T> { status = "error", message = $"{response.StatusCode} : {parseWebError(responseStr)}" };
                }
            }
            else
            {
                return new FunctionResponse<T> { status = "error", message = $"{response.StatusCode} : {response.ReasonPhrase}" };
            }
        }

        /// <summary>
        /// Prefers a string message field, then a string result field, and otherwise returns the
        /// raw body. So {"message":"Not found"} gives Not found, and a result that is an object
        /// gives the whole body.
        /// </summary>
        private string parseWebError(string responseStr)
        {
            var jsonObj = responseStr.DeserializeObject<JObject>();
            if (jsonObj != null)
            {
                if (jsonObj.ContainsKey("message") && jsonObj.GetValue("message").Type == JTokenType.String)
                {
                    return jsonObj.Value<string>("message");
                }
                else if (jsonObj.ContainsKey("result") && jsonObj.GetValue("result").Type == JTokenType.String)
                {
                    return jsonObj.Value<string>("result");
                }                
            }
            return responseStr;
        }

        /// <summary>
        /// Records one activity entry stamped with the local date at midnight and the local time of
        /// day as text. The action is compared case-insensitively: edit stores the audits, delete
        /// stores the removed model, and any other action stores neither.
        /// </summary>
        public async Task SetUserActivityLog(string user, string action, string formName, string documentId, object model, List<SpaAudit> audits)
        {
            var activityLog = new UserActivityLog()
            {
                user = user,
                formName = formName,
                activity = action,
                documentId = documentId,
                date = DateTime.Today,
                time = DateTime.Now.TimeOfDay.ToString()
            };

            if (action.Equals("edit", StringComparison.CurrentCultureIgnoreCase))
            {
                activityLog.audits = audits;
            }
            else if (action.Equals("delete", StringComparison.CurrentCultureIgnoreCase))
            {
                activityLog.model = model;
            }

            // Same max-plus-one numbering as message ids. The first log entry gets logId 1;
            // otherwise the new logId is one past the highest _id. The lock keeps two saves at the
            // same moment from taking the same logId.
            await logIdLock.WaitAsync();
            try
            {
                var str = @"[{'$group': {_id:'Max', 'Max' : {'$max' : '$_id'}}}]";
                var array = BsonSerializer.Deserialize<BsonArray>(str);
                var bArray = array.Select(x => x as BsonDocument).ToList();
                var result = await LogCollection.AggregateAsync<object>(bArray);
                dynamic first = result.FirstOrDefault();
                var max = first == null ? 0 : first.Max;
                // With a highest _id of 99, the new logId is 100.
                activityLog.logId = max != null ? max + 1 : 1;
                await LogCollection.InsertOneAsync(activityLog);
            }
            finally
            {
                logIdLock.Release();
            }
        }

        /// <summary>
        /// Compares an old and a new value and returns one SpaAudit per difference, each naming its
        /// path. Two nulls give none; one null or differing runtime types give a single entry for
        /// the whole value. Arrays and IEnumerable&lt;object&gt; go to CompareArray, listed types
        /// compare by ToString, and anything else recurses into each public property. Comparing
        /// {Name:"A"} with {Name:"B"} at the top level gives one audit, Name, from A to B.
        /// </summary>
        public List<SpaAudit> GetAudits(object prop1, object prop2, string Parent = "")
        {
            // Only these types are compared as values; any other type is compared property by
            // property.
            var primitiveTypes = new System.Type[] {
                typeof(String),
                typeof(Int32),
                typeof(Decimal),
                typeof(Double),
                typeof(Boolean),
                typeof(Single),
                typeof(Byte),
                typeof(Int16),
                typeof(DateTime),
                typeof(TimeSpan)
                };
            var audits = new List<SpaAudit>();
            if (prop1 == null && prop2 == null)
                return audits;
            if (prop1 == null && prop2 != null)
            {
                audits.Add(new SpaAudit(Parent, prop1, prop2));
                return audits;
            }
            if (prop1 != null && prop2 == null)
            {
                audits.Add(new SpaAudit(Parent, prop1, prop2));
                return audits;
            }
            if (prop1.GetType() != prop2.GetType())
            {
                audits.Add(new SpaAudit(Parent, prop1, prop2));
                return audits;
            }            
            // string is not IEnumerable<object>, so it reaches the ToString comparison below
            // rather than CompareArray.
            if (prop1.GetType().IsArray || prop1 is IEnumerable<object>)
            {
                audits.AddRange(CompareArray(prop1, prop2, Parent));
                return audits;
            }

            if (!primitiveTypes.Any(x => x == prop1.GetType()))
            {
                // Child paths are joined with a dot, so a property NAME under Customer is reported
                // as Customer.NAME; at the top level no dot is added.
                Parent = string.IsNullOrEmpty(Parent) ? Parent : Parent + ".";            
                foreach (var prop in prop1.GetType().GetProperties())
                {
                    var lParent = Parent + prop.Name;
                    object val1 = prop.GetValue(prop1, null);
                    // prop2 has the same runtime type as prop1, as checked above, so reading each
                    // property on it is valid.
                    object val2 = prop.GetValue(prop2, null);
                    audits.AddRange(GetAudits(val1, val2, lParent));
                }
                return audits;
            }
            else
            {
                if (prop1.ToString() != prop2.ToString())
                {
                    audits.Add(new SpaAudit(Parent, prop1, prop2));
                    return audits;
                }
                return audits;
            }
        }
        /// <summary>
        /// int[] is tested first because it cannot be cast to object[]; its padding value is 0.
        /// Object lists and reference-type arrays such as string[], which pass the cast through
        /// array covariance, pad with null.
        /// </summary>
        public List<SpaAudit> CompareArray(object prop1, object prop2, string Parent = "")
        {
            if (prop1 is int[])
                return CompareArray((int[])prop1, (int[])prop2, 0, Parent);
            if (prop1 is IEnumerable<object>)
                return CompareArray(((IEnumerable<object>)prop1).ToArray(), ((IEnumerable<object>)prop2).ToArray(), null, Parent);
            return CompareArray((object[])prop1, (object[])prop2, null, Parent);
        }
        /// <summary>
        /// Walks up to the longer length, fills the shorter side with blank, and reports each index
        /// as Parent[j]. Comparing the int arrays [1,2] and [1,2,3] gives one audit, Parent[2],
        /// from 0 to 3.
        /// </summary>
        public List<SpaAudit> CompareArray<T>(T[] arr1, T[] arr2, T blank, string Parent = "")
        {
            var audit = new List<SpaAudit>();
            var m = Math.Max(arr1.Length, arr2.Length);
            for (var j = 0; j < m; j++)
            {
                var val1 = arr1.Length > j ? arr1[j] : blank;
                var val2 = arr2.Length > j ? arr2[j] : blank;
                audit.AddRange(GetAudits(val1, val2, string.Format("{0}[{1}]", Parent, j)));
            }
            return audit;
        }
        /// <summary>
        /// Only drops the references; any later query on this instance hits a null _database.
        /// </summary>
        public void Dispose()
        {
            this._database = null;
            this._client = null;
        }
    }
}
