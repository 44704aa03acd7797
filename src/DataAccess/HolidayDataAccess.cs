/*
 * Reads and writes Holiday documents in the MongoDB "Holiday" collection, keyed by an integer _id,
 * and checks whether an employee's appointment falls on a holiday. The constructor binds the
 * collection from the inherited database handle. Saving gives the record the next id after the
 * current maximum before inserting it, and update and delete match on that id. The holiday check
 * loads holidays whose date range covers the appointment date and tests each one for time overlap
 * and employee membership.
 */
using Microsoft.Extensions.Caching.Memory;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SPA_API.DataAccess
{
    public class HolidayDataAccess : DAccess, IHolidayDataAccess
    {
        private IMongoCollection<Holiday> HolidayCollection;

        public HolidayDataAccess(IAppState _appstate, IMemoryCache _memoryCache) : base(_appstate, _memoryCache )
        {
            HolidayCollection = _database.GetCollection<Holiday>("Holiday");
        }

        public async Task<Holiday> GetHoliday(int HolidayId)
        {
            // Matches the integer primary key; returns null when no document has this id.
            var filter = new BsonDocument("_id", HolidayId);
            var holidays = await HolidayCollection.FindAsync(filter);
            return holidays.FirstOrDefault();
        }

        public async Task<IEnumerable<Holiday>> GetHolidayList()
        {
            var filter = new BsonDocument();
            var holidays = await _database.GetCollection<Holiday>("Holiday").FindAsync(filter);
            return holidays.ToList();
        }

        public async Task SaveHoliday(Holiday e)
        {
            // The pipeline groups every document into one bucket and takes the largest _id, so ids
            // 1, 2 and 5 give Max 5 and a new id of 6.
            var groupMax = "[{'$group': {_id:'Max', 'Max' : {'$max' : '$_id'}}}]";
            var GroupSt = BsonSerializer.Deserialize<BsonArray>(groupMax);
            var pipeline = GroupSt.Select(x => x as BsonDocument).ToList();

            var result = await HolidayCollection.AggregateAsync<dynamic>(pipeline);
            var first = result.FirstOrDefault();
            // An empty collection yields no group document, so max becomes 0 and the first id is
            // 1.
            var max = first == null ? 0 : first.Max;
            e.HOLIDAYID = max != null ? max + 1 : 1;

            await HolidayCollection.InsertOneAsync(e);
            return;
        }

        public async Task UpdateHoliday(Holiday e)
        {
            var filter = new BsonDocument();
            filter.Add("_id", e.HOLIDAYID);
            await HolidayCollection.ReplaceOneAsync(filter, e);
        }

        public async Task DeleteHoliday(Holiday e)
        {
            var filter = new BsonDocument();
            filter.Add("_id", e.HOLIDAYID);
            await HolidayCollection.DeleteOneAsync(filter);
        }

        public async Task<(bool, string)> CheckEmployeeHoliday(int EmpId, DateTime AppDate, string StartTime, string EndTime)
        {
            // Only the time of day from each string is kept and added onto AppDate, so "09:30"
            // gives AppDate plus 9.5 hours.
            var startTime = AppDate.Add(DateTime.Parse(StartTime).TimeOfDay);
            var endTime = AppDate.Add(DateTime.Parse(EndTime).TimeOfDay);
            (bool, string) response = (false, null);



            var filter = new BsonDocument();
            // Keeps holidays whose BEGINDATE is on or before the appointment date and whose
            // ENDDATE is on or after it.
            filter.Add("BEGINDATE", new BsonDocument { { "$lte", new BsonDateTime ( AppDate.ToLocalTime() ) } });
            filter.Add("ENDDATE", new BsonDocument { { "$gte", new BsonDateTime( AppDate.ToLocalTime() ) } });


            var holidays = await _database.GetCollection<Holiday>("Holiday").FindAsync(filter);

            // Every holiday covering the date is checked, until one applies.
            foreach (var holiday in holidays.ToList())
            {
                bool TimeMatch =  true;
                bool EmpMatch = true;
                // The description is set before matching, so when nothing applies, the result is
                // false with the last holiday's description.
                response.Item2 = holiday.DESCRIPTION;

                // A holiday with no start time and no employee list covers everyone all day.
                if ( (string.IsNullOrEmpty(holiday.StartTime)) && (holiday.EmployeeList == null))
                {
                    response.Item1 =  true ;
                    return response;
                }
                else
                {
                    // If either time is missing, TimeMatch stays true and only the employee list
                    // decides.
                    if ((!string.IsNullOrEmpty(holiday.StartTime)) && (!string.IsNullOrEmpty(holiday.EndTime)))
                    {
                        var startTimeofDay = AppDate.Add(DateTime.Parse(holiday.StartTime).TimeOfDay);
                        var endTimeofDay = AppDate.Add(DateTime.Parse(holiday.EndTime).TimeOfDay);

                        // Overlap holds when the appointment starts inside the holiday, ends
                        // inside it, or encloses it. For a 12:00–13:00 holiday, 11:30–12:30
                        // matches on its end, and 13:30–14:00 does not match.
                        if ((startTime >= startTimeofDay) && (startTime <= endTimeofDay))
                        {
                            TimeMatch = true;
                        }
                        else if ((endTime >= startTimeofDay) && (endTime <= endTimeofDay))
                        {
                            TimeMatch = true;
                        }
                        else if ((startTime < startTimeofDay) && (endTime > endTimeofDay))
                        {
                            TimeMatch = true;
                        }
                        else
                        {
                            TimeMatch = false;
                        }

                    }

                    int[] Employees = holiday.EmployeeList;

                    // A null list means the holiday applies to every employee.
                    if (Employees != null)
                    {
                        if (Employees.Any(x => x == EmpId))
                        {
                            EmpMatch = true;
                        }
                        else
                        {
                            EmpMatch = false;
                        }
                    }


                    // Both the time and the employee must match; otherwise the next holiday is
                    // tried.
                    response.Item1 = TimeMatch & EmpMatch;
                    if (response.Item1) return response;
                }
            }
            return response;
        }
    }
}
