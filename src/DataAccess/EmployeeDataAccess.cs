/*
 * Stores, reads, replaces and deletes employee documents in a MongoDB collection, using the
 * employee id as the document _id. SaveEmployee generates the next id from the current maximum
 * when none is set. SaveSalesMan copies an employee into a SQL SALESMAN table when a connection
 * string exists and POS integration is on, then writes the new id back onto the employee.
 * GetRoster maps the employees returned for a branch and marks each one unavailable on an off day
 * or on a holiday reported by the holiday data access.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using SPA_API.Models;
using SPA_API.Interface;
using MongoDB.Driver;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using SPA_API.Interface.IDataAccessLayer;
using System.Data.SqlClient;
using System.Data;
using IMSExtentionLibrary;
using AutoMapper;
using Microsoft.Extensions.Caching.Memory;
using Dapper;

namespace SPA_API.DataAccess
{
    public class EmployeeDataAccess : DAccess, IEmployeeDataAccess
    {
        private readonly IMongoCollection<Employee> EmployeeCollection;
        private readonly IMapper mapper;
        private readonly IHolidayDataAccess daHoliday;
        public EmployeeDataAccess(IAppState _appState, IMemoryCache _memoryCache, IMapper mapper, IHolidayDataAccess daHoliday) : base(_appState, _memoryCache)
        {
            EmployeeCollection = _database.GetCollection<Employee>("Employees");
            this.mapper = mapper;
            this.daHoliday = daHoliday;
        }

        public async Task<Employee> GetEmployee(int EmployeeId)
        {
            // EMPLOYEEID is stored as _id, so this matches at most one document; FirstOrDefault
            // gives null when none match.
            var filter = new BsonDocument(new BsonElement("_id", EmployeeId));
            var result = await EmployeeCollection.FindAsync(filter);
            return result.FirstOrDefault();
        }
        public async Task SaveEmployee(Employee e)
        {
            // An id of zero or less counts as unassigned, so one is generated before the insert.
            if (e.EMPLOYEEID <= 0)
            {
                // Groups every document into a single row holding the largest _id; for example,
                // ids 3 and 7 give Max 7 and a new id of 8.
                var pipelineJson = @"[{'$group': {_id:'Max', 'Max' : {'$max' : '$_id'}}}]";
                var pipelineBson = BsonSerializer.Deserialize<BsonArray>(pipelineJson);
                var newPipeline = pipelineBson.Select(x => x as BsonDocument).ToList();
                var res = EmployeeCollection.Aggregate<object>(newPipeline).ToList().FirstOrDefault();
                // An empty collection yields no row, so max becomes 0 and the first id is 1.
                var max = res == null ? 0 : (res as dynamic).Max;
                e.EMPLOYEEID = max != null ? max + 1 : 1;
            }
            await EmployeeCollection.InsertOneAsync(e);
        }
        public async Task UpdateEmployee(Employee e)
        {
            // The whole stored document is replaced by e; without upsert options, an unmatched id
            // changes nothing.
            var filter = new BsonDocument() { { "_id", e.EMPLOYEEID } };
            await EmployeeCollection.ReplaceOneAsync(filter, e);
        }

        public async Task DeleteEmployee(Employee e)
        {
            var filter = new BsonDocument() { { "_id", e.EMPLOYEEID } };
            await EmployeeCollection.DeleteOneAsync(filter);
        }
        /// <summary>
        /// Reports failure by returning a message; an empty string means the salesman row was
        /// written.
        /// </summary>
        internal async Task<string> SaveSalesMan(Employee emp)
        {
            string InsertQueryForSalesMan = "INSERT INTO SALESMAN(SALESMANID,NAME,ADDRESS,TELNO,MOBILE) VALUES(@id, @NAME, @ADDRESS, @TELNO, @MOBILE)";
            try
            {
                var conStr = GetSqlConnectionString();
                Settings setting = getSetting();

                if (!string.IsNullOrEmpty(conStr) && setting.IntegratePos)
                {
                    using (var conn = new SqlConnection(conStr))
                    {
                        // Takes the next id as the current maximum plus one, or 1 for an empty
                        // table; Dapper opens the closed connection for this call itself.
                        var id = await conn.ExecuteScalarAsync<int>("SELECT ISNULL(MAX(SALESMANID),0) + 1 SALESMANID FROM SALESMAN");
                        var salesMan = new { id, emp.NAME, emp.ADDRESS, emp.TELNO, emp.MOBILE };
                        // The connection must be open before BeginTransaction can be called.
                        conn.Open();
                        using (var tran = conn.BeginTransaction())
                        {
                            await conn.ExecuteAsync(InsertQueryForSalesMan, salesMan, tran);

                            tran.Commit();
                        }
                        // The generated id is written back only after the commit succeeds.
                        emp.SALESMANID = salesMan.id;
                    }
                    return string.Empty;
                }

                // Reached when the connection string is empty or integration is switched off.
                return "Billing connection setting not found.";
            }
            catch (Exception ex)

            {

                // Walks to the innermost exception so that the root cause's message is returned.
                while (ex.InnerException != null)
                {
                    ex = ex.InnerException;
                }
                return ex.Message;
            }
        }

        public async Task<IEnumerable<EmpRoster>> GetRoster(string branchId, DateTime date)
        {
            var employees = mapper.Map<EmpRoster[]>(await GetEmployees(branchId));
            foreach (var emp in employees)
            {
                // The day name, such as "Monday", is compared with each OFFDAY entry through
                // EqualsIgonoreCase; an off day skips the holiday lookup.
                emp.isAvailable = !emp.OFFDAY.Any(x => x.EqualsIgonoreCase(date.DayOfWeek.ToString()));
                if (!emp.isAvailable)
                {
                    emp.remarks = "Off Day";
                    continue;
                }
                (bool, string) isHoliday = await daHoliday.CheckEmployeeHoliday(emp.EMPLOYEEID, date, "12:00 AM", "11:59:59 PM");
                if (isHoliday.Item1)
                {
                    emp.isAvailable = false;
                    emp.remarks = isHoliday.Item2;
                }
            }
            return employees;
        }

    }
}
