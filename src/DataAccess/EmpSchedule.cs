/*
 * Holds busy time for employees and rooms as lists of time slots, each slot defined by a start and
 * a duration.
 */
using System;
using System.Collections.Generic;
using SPA_API.Models;

namespace SPA_API.DataAccess
{
    public class EmpSchedule
    {
        public Employee employee { get; set; }
        public List<TimeSlot> BusySlots { get; set; }

    }
    public class FacilitySchedule
    {
        public Room room { get; set; }
        public List<TimeSlot> BusySlots { get; set; }
        
    }
    public class TimeSlot
    {
        public DateTime Start { get; set; }
        /// <summary>
        /// Computed on every read rather than stored, so a Start of 9:00 with a Duration of 1:30
        /// gives 10:30.
        /// </summary>
        public DateTime End { get { return Start.Add(Duration); } }
        public TimeSpan Duration { get; set; }
    }
}
