/*
 * Holds the generic paging wrappers and the small DTOs used in list and appointment responses.
 * PagedResult carries raw query output, with the row count held inside a Total array.
 * PagedResponse pairs the rows with a Page computed from the page number, the total record count
 * and the page size. The service, check-in, check-out and upcoming-appointment DTOs reuse
 * IdNameDtos to pair an id of any type with a display name.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using SPA_API.Interface.IDataAccessLayer;
using System;

namespace SPA_API.Dtos
{
    public class PagedResult<T>
    {
        public T[] data { get; set; }
        public Total[] total { get; set; }
    }
    public class Total
    {
        public int count { get; set; }
    }
    public class Page
    {
        public Page(int page, int totalRecords, int pageSize)
        {
            this.page = page;
            this.totalRecords = totalRecords;
            this.pageSize = pageSize;

        }
        public int page { get; set; }
        public int totalRecords { get; set; }
        public int pageSize { get; set; }
        public int totalPages
        {
            get
            {
                // Rounds up so a partial last page counts: 45 records at 10 per page give (45 + 9)
                // / 10 = 5 pages. A page size of zero returns 0 instead of dividing by zero.
                if (pageSize != 0)
                    return (totalRecords + pageSize - 1) / pageSize;
                else return 0;
            }
        }
    }
    public class PagedResponse<T>
    {
        public T[] data { get; set; }
        public Page pageInfo { get; set; }
    }
    public class ServiceDtos
    {
        public int id { get; set; }
        public string serviceName { get; set; }
        public decimal mrp { get; set; }
        public string imagePath { get; set; }
        public int serviceDuration { get; set; }
    }
    public class IdNameDtos<T>
    {
        public T id { get; set; }
        public string name { get; set; }
    }
    public class CheckInDetailDto
    {
        public int scheduleId { get; set; }
        public IdNameDtos<int> service { get; set; }
        public IdNameDtos<int> employee { get; set; }
        public IdNameDtos<string> room { get; set; }
        public string startTime { get; set; }
        public string endTime { get; set; }
    }
    /// <summary>
    /// Adds billing line fields to the check-in details for the same schedule, service, employee
    /// and room.
    /// </summary>
    public class CheckOutDetailDto:CheckInDetailDto
    {
        public string mcode { get; set; }
        public string unit { get; set; }
        public decimal quantity { get; set; }
        public decimal rate { get; set; }
        public decimal amount { get; set; }
        public decimal discount { get; set; }
        public decimal vat { get; set; }
        public decimal netAmount { get; set; }
    }
    public class UpcommingAppointmentDto
    {
        public int scheduleId { get; set; }
        public IdNameDtos<string> customer { get; set; }
        public IdNameDtos<int> service { get; set; }
        public OutletDto outlet { get; set; }
        public string appoinmentTime { get; set; }
        public DateTime appoinmentDate { get; set; }
    }
}
