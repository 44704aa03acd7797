/*
 * Keeps customer records in the MongoDB "Customer" collection and, when the IntegratePos setting
 * is on, mirrors each create, update and delete into the SQL billing tables CustomerProfile and
 * MEMBERSHIP through Dapper. Create and update first reject a mobile number already held by
 * another customer. The SQL write then runs before the Mongo write, and on create it is the SQL
 * side that assigns the Division-prefixed customer id; without integration the id comes from
 * maxPatientid instead. Updates also push the new customer details into each treatment returned
 * for that customer through the schedule data access. Deletes are refused while any schedule
 * references the customer.
 */
using Dapper;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Options;
using MongoDB.Driver;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace SPA_API.DataAccess
{
    /// <summary>
    /// Data access class to perform customer related tasks
    /// </summary>
    public class CustomerDataAccess : DAccess, ICustomerDataAccess, IDataAccess
    {
        private IMongoCollection<Customer> CustomerCollection;
        private IMongoCollection<TokenInfo> currentLogins;
        /// <summary>
        /// Schedule data access used by UpdateCustomer to save each treatment after its embedded
        /// patient copy is refreshed.
        /// </summary>
        private readonly IScheduleDataAccess daSchedule;

        /// <summary>
        /// Data access class to perform customer related tasks
        /// </summary>
        public CustomerDataAccess(IAppState _appState, Microsoft.Extensions.Caching.Memory.IMemoryCache _memoryCache, IScheduleDataAccess daSchedule) : base(_appState, _memoryCache)
        {
            // Both collections come from the database object set up by the DAccess base
            // constructor, which runs before this body.
            CustomerCollection = _database.GetCollection<Customer>("Customer");
            currentLogins = _database.GetCollection<TokenInfo>("CurrentLogins");
            this.daSchedule = daSchedule;
        }

        /// <summary>
        /// List of all customers
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Customer> GetCustomerList()
        {
            var filter = new BsonDocument();
            // An empty filter matches every document; results are sorted by NAME ascending and
            // fully loaded into a list.
            return CustomerCollection.Find(filter).Sort(new BsonDocument { { "NAME", 1 } }).ToList();
        }

        /// <summary>
        /// Get Customer whith the matching id
        /// </summary>
        /// <param name="CustomerId"></param>
        /// <returns></returns>
        public async Task<Customer> GetCustomer(string CustomerId)
        {
            // A null or empty id returns null without querying, the same result as an id with no
            // match.
            if (string.IsNullOrEmpty(CustomerId))
            {
                return null;
            }
            var filter = new BsonDocument("_id", CustomerId);
            var result = await CustomerCollection.FindAsync(filter);

            return result.FirstOrDefault();
        }

        /// <summary>
        /// Create a new customer
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public async Task SaveCustomer(Customer c)
        {
            // Rejects the insert before any database write when another customer already has this
            // mobile; a null mobile is checked as an empty string.
            var mobileExists = await CheckMobileExists(c.MOBILE);
            if (mobileExists)
            {
                throw new Exception("Mobile number already exists. Mobile number must be unique");
            }

            string autoId;
            if (getSetting().IntegratePos)
            {
                // The billing database assigns the id, so the SQL insert has to run before the
                // Mongo insert; an empty id aborts before anything reaches Mongo.
                autoId = await SaveCustomerInSqlDatabase(c);
                if (string.IsNullOrEmpty(autoId))
                {
                    throw new Exception("Customer could not be saved on Billing Database");
                }
            }
            else
            {
                // Without POS integration the next id is the highest plain-number _id plus one,
                // left-padded to five digits: a highest _id of 41 gives "00042", an empty
                // collection gives "00001". The $max compares stored _id values as strings, so ids
                // only order correctly while they all share the same padded width.
                var maxCid = await maxPatientid();

                autoId = (maxCid > 0 ? maxCid + 1 : 1).ToString().PadLeft(5, '0');
            }

            // In the POS branch this repeats the value SaveCustomerInSqlDatabase already wrote
            // into c.CUSID.
            c.CUSID = autoId;
            await CustomerCollection.InsertOneAsync(c);
        }

        /// <summary>
        /// Gets the max patient Id
        /// </summary>
        /// <returns></returns>
        public async Task<int> maxPatientid()
        {
            // Groups all matched documents into one result whose Max field is the largest _id.
            var maxPipelineDefinition = "[{'$group': {_id:'Max', 'Max' : {'$max' : '$_id'}}}]";
            var maxPipelineBsonArray = BsonSerializer.Deserialize<BsonArray>(maxPipelineDefinition);
            var maxPipeline = maxPipelineBsonArray.Select(x => x as BsonDocument).ToList();
            // With POS integration the ids carry the Division prefix ("MMX000054" gives 54);
            // without it they are plain numbers ("00042" gives 42).
            var setting = getSetting();
            var idPattern = setting.IntegratePos ? "^" + setting.Division + "[0-9]+$" : "^[0-9]+$";
            // The $match stage is put in front of the group so that ids of the other form take no
            // part in the maximum.
            maxPipeline.Insert(0, new BsonDocument("$match", new BsonDocument("_id", new BsonRegularExpression(idPattern))));
            var max = await CustomerCollection.AggregateAsync<dynamic>(maxPipeline);
            var first = max.FirstOrDefault();
            // With no matching document the cursor is empty and the result is 0; otherwise the
            // trailing run of digits in Max is parsed, which drops any prefix.
            var maxCid = first != null ? Convert.ToInt32(Regex.Match((string)first.Max, "[0-9]+$").Value) : 0;
            return maxCid;
        }

        /// <summary>
        /// Update customer information
        /// and associated appointments
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public async Task UpdateCustomer(Customer c)
        {
            // This overload excludes the customer's own document, so keeping an unchanged mobile
            // does not count as a duplicate.
            var mobileExists = await CheckMobileExists(c.MOBILE, c.CUSID);
            if (mobileExists)
            {
                throw new Exception("Mobile number already exists. Mobile number must be unique");
            }

            if (getSetting().IntegratePos)
            {
                // Billing rows are updated before the Mongo replace, so an exception from SQL
                // leaves the Mongo document unchanged.
                await UpdateCustomerInSqlDatabase(c);
            }

            var filter = new BsonDocument();
            filter.Add("_id", c.CUSID);
            // Replaces the whole stored document with c, so any field c leaves at its default
            // overwrites the stored value rather than keeping it.
            await CustomerCollection.ReplaceOneAsync(filter, c);

            //We need to update all the treatments associated with this customer
            //This is necessary to capture the new patient name.
            //Getting the treatments
            var treatments = await GetTreatmentbyCustomer(c.CUSID);
            // Each treatment gets a newly built Customer holding only the fields listed below and
            // is saved one at a time through daSchedule; fields of c not listed here are not
            // carried over.
            foreach (var tr in treatments)
            {
                var customer = new Customer()
                {
                    CUSID = c.CUSID,
                    NAME = c.NAME,
                    ADDRESS = c.ADDRESS,
                    TELNO = c.TELNO,
                    MOBILE = c.MOBILE,
                    EMAIL = c.EMAIL,
                    BARCODE = c.BARCODE,
                    DOB = c.DOB,
                    MSTATUS = c.MSTATUS,
                    GENDER = c.GENDER,
                    OCCUPATION = c.OCCUPATION,
                    EMERGENCYCONTACTNAME = c.EMERGENCYCONTACTNAME,
                    EMERGENCYCONTACTNO = c.EMERGENCYCONTACTNO,
                    REGDATE = c.REGDATE,
                    PHOTO = c.PHOTO,
                    UserId = c.UserId,
                    PANNO = c.PANNO,
                    PATIENT_ID = c.PATIENT_ID,
                    Age = c.Age,
                    Patient_Weight = c.Patient_Weight,
                    Membership = c.Membership
                };
                tr.Patient = customer;
                await daSchedule.UpdateTreatment(tr);
            }
        }

        /// <summary>
        /// Delete customer
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public async Task DeleteCustomer(Customer c)
        {
            // The refusal happens before either database is touched.
            var canDelete = await CanDeleteCustomer(c.CUSID);
            if (!canDelete)
            {
                throw new Exception("An appintment has already been booked for this customer and cannot be deleted.");
            }

            if (getSetting().IntegratePos)
            {
                // Runs synchronously and before the Mongo delete, so a SQL exception leaves the
                // Mongo customer in place.
                DeleteCustomerInSqlDatabase(c);
            }

            var filter = new BsonDocument();
            filter.Add("_id", c.CUSID);
            await CustomerCollection.DeleteOneAsync(filter);
        }

        /// <summary>
        /// Check of customer is being used in any appointment
        /// If yes then customer cannot be deleted
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public async Task<bool> CanDeleteCustomer(string c)
        {
            var filter = new BsonDocument();
            // Matches schedules whose embedded CUSTOMER._id equals the id; any single match blocks
            // deletion.
            filter.Add("CUSTOMER._id", c);
            var scheduleCollection = _database.GetCollection<ScheduleInterface>("Schedule");
            var schedules = await scheduleCollection.FindAsync(filter);
            // True only when no schedule matched; the whole result is loaded into a list just to
            // be counted.
            return schedules.ToList().Count <= 0;
        }

        /// <summary>
        /// Check of mobile number already exists.
        /// This is so we don't read the same patient multiple times
        /// </summary>
        /// <param name="Mobile"></param>
        /// <returns></returns>
        public async Task<bool> CheckMobileExists(string Mobile)
        {
            // A null mobile is searched as an empty string, which matches customers stored with an
            // empty MOBILE but not those where the field is null or absent.
            var filter = new BsonDocument("MOBILE", Mobile ?? string.Empty);
            var result = await CustomerCollection.FindAsync(filter);
            return result.ToList().Count() > 0;
        }

        /// <summary>
        /// This is for update 
        /// This method excludes mobile numbers from the cusId
        /// </summary>
        /// <param name="Mobile"></param>
        /// <param name="Cusid"></param>
        /// <returns></returns>
        public async Task<bool> CheckMobileExists(string Mobile, string Cusid)
        {
            // Both conditions must hold: the same mobile and an _id other than Cusid. A null Cusid
            // becomes an empty string, so no document is excluded unless its _id is empty.
            var bson = new BsonDocument
            {
                { "MOBILE", Mobile ?? string.Empty },
                { "_id", new BsonDocument("$ne", Cusid ?? string.Empty) }
            };
            var result = await CustomerCollection.FindAsync(bson);
            return result.ToList().Count > 0;
        }

        private async Task<string> SaveCustomerInSqlDatabase(Customer c)
        {
            var connectionString = GetSqlConnectionString();
            var setting = getSetting();

            using (var conn = new SqlConnection(connectionString))
            {
                // Takes the highest numeric tail of the CUSTIDs whose first three characters equal
                // Division and adds one; ISNULL makes the first id in a division 1. For example, a
                // highest tail of 000053 gives 54, which is padded to Division followed by
                // "000054".
                var maxId = await conn.ExecuteScalarAsync<int>("SELECT ISNULL(MAX(CONVERT(INT,RIGHT(CUSTID, 6))), 0) + 1 FROM CustomerProfile WHERE LEFT(CUSTID, 3) = @Division", new { Division = setting.Division });
                c.CUSID = setting.Division + maxId.ToString().PadLeft(6, '0');

                // The mobile number fills MEMBERNO and BARCODE here and becomes MEMID of the
                // membership row, which is how the update and delete paths find the MEMBERSHIP row
                // again.
                var customer = new { CUSTID = c.CUSID, CUSTNAME = c.NAME, ADDRESS = c.ADDRESS, PANNO = c.PANNO, PHONE = c.TELNO, MOBILENO = c.MOBILE, MEMBERNO = c.MOBILE, BARCODE = c.MOBILE, EMAIL = c.EMAIL, weight = c.Patient_Weight, age = c.Age };
                var member = new { MEMID = c.MOBILE, FNAME = c.NAME, T_STREET = c.ADDRESS, PANNO = c.PANNO, MOBILE = c.MOBILE, REG_DATE = DateTime.Today, EDATE = DateTime.Today, EMAIL = c.EMAIL, BARCODE = c.BARCODE };
                // BeginTransaction needs an open connection. Both inserts share the transaction,
                // so either both rows are committed or, if one fails, disposing the uncommitted
                // transaction rolls both back.
                conn.Open();
                using (var tran = conn.BeginTransaction())
                {
                    await conn.ExecuteAsync("INSERT INTO MEMBERSHIP (MEMID,FNAME,T_STREET,PANNo,MOBILE,REG_DATE,EDATE, EMAIL, BARCODE) VALUES(@MEMID,@FNAME,@T_STREET,@PANNo,@MOBILE,@REG_DATE,@EDATE, @EMAIL, @BARCODE)", member, tran);
                    await conn.ExecuteAsync("INSERT INTO CustomerProfile(CUSTID, CUSTNAME, ADDRESS, PANNO, PHONE, MOBILENO, MEMBERNO, BARCODE, EMAIL) VALUES (@CUSTID, @CUSTNAME, @ADDRESS, @PANNO, @PHONE, @MOBILENO, @MEMBERNO, @BARCODE, @EMAIL)", customer, tran);
                    tran.Commit();
                }

                return customer.CUSTID;
            }
        }

        private async Task UpdateCustomerInSqlDatabase(Customer c)
        {
            var connectionString = GetSqlConnectionString();
            var setting = getSetting();
            using (var conn = new SqlConnection(connectionString))
            {
                var customer = new { CUSTID = c.CUSID, CUSTNAME = c.NAME, ADDRESS = c.ADDRESS, PANNO = c.PANNO, PHONE = c.TELNO, MOBILENO = c.MOBILE, EMAIL = c.EMAIL };

                // Runs before conn.Open(); Dapper opens a closed connection for the call and
                // closes it afterwards, so the following Open is still needed for the transaction.
                // MEMBERNO holds the mobile from creation time, so the membership row is still
                // found after the mobile changes.
                var memberno = await conn.ExecuteScalarAsync<string>("SELECT MEMBERNO FROM CustomerProfile WHERE CUSTID = @CUSTID", customer);
                // REG_DATE and EDATE are reset to today on every update, the same values written
                // at insert.
                var member = new { MEMID = memberno, FNAME = c.NAME, T_STREET = c.ADDRESS, PANNO = c.PANNO, MOBILE = c.MOBILE, REG_DATE = DateTime.Today, EDATE = DateTime.Today, EMAIL = c.EMAIL, BARCODE = c.BARCODE };
                conn.Open();
                using (var tran = conn.BeginTransaction())
                {
                    // Both updates share one transaction and are committed together.
                    await conn.ExecuteAsync("UPDATE MEMBERSHIP  SET FNAME = @FNAME, T_STREET = @T_STREET, PANNo = @PANNo, MOBILE = @MOBILE, REG_DATE = @REG_DATE, EDATE = @EDATE, EMAIL = @EMAIL, BARCODE = @BARCODE WHERE MEMID = @MEMID", member, tran);
                    await conn.ExecuteAsync("UPDATE CustomerProfile SET CUSTNAME = @CUSTNAME, ADDRESS = @ADDRESS, PANNO = @PANNO, PHONE = @PHONE, MOBILENO = @MOBILENO, EMAIL = @EMAIL WHERE CUSTID = @CUSTID", customer, tran);
                    tran.Commit();
                }
            }
        }

        private void DeleteCustomerInSqlDatabase(Customer c)
        {
            var connectionString = GetSqlConnectionString();
            var setting = getSetting();

            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                // The member number is read on the already open connection before the transaction
                // starts; the membership row is deleted first, then the profile, and both are
                // committed together.
                var memberno = conn.ExecuteScalar<string>("SELECT MEMBERNO FROM CustomerProfile WHERE CUSTID = @CUSTID", new { CUSTID = c.CUSID });

                using (var tran = conn.BeginTransaction())
                {
                    conn.Execute("DELETE FROM MEMBERSHIP WHERE MEMID = @MEMID", new { MEMID = memberno }, tran);
                    conn.Execute("DELETE FROM CustomerProfile WHERE CUSTID = @CUSTID", new { CUSTID = c.CUSID }, tran);
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// Both overloads throw NotSupportedException. This public one returns decimal and is the
        /// one reached when calling through the class type.
        /// </summary>
        public Task<decimal> getCustomerBalance(string couponId, string userId, decimal redeemAmount)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Explicit implementation of the giftCard-returning interface member, which is what calls
        /// made through ICustomerDataAccess resolve to.
        /// </summary>
        Task<giftCard> ICustomerDataAccess.getCustomerBalance(string couponId, string userId, decimal redeemAmount)
        {
            throw new NotSupportedException();
        }
    }
}
