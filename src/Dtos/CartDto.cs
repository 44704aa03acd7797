/*
 * Defines the shapes a cart takes when stored in MongoDB and handled by the API, plus the request
 * bodies for cart, appointment and payment calls. CartDto holds the customer, outlet, appointment
 * date and a list of CartItemDto lines, and ApprovedCartDto and ApprovedCartItemDto extend these
 * with priced totals. The computed members outletId and displayTime are marked BsonIgnore, so they
 * are worked out on read and never written to the database. ExtraElements on the cart and on each
 * item carries stored fields that the classes do not declare.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SPA_API.Dtos
{
    public class CartDto
    {
        /// <summary>
        /// The BsonId attribute maps cartId to the document's _id field, so it is the key used to
        /// store and look up a cart.
        /// </summary>
        [BsonId]
        public string? cartId { get; set; }
        public Customer Customer { get; set; }
        public OutletDto outlet { get; set; }
        [BsonIgnore]
        public string outletId => outlet?.branchId;
        public DateTime appointmentDate { get; set; }
        public DateTime createdAt { get; set; }
        public DateTime updatedAt { get; set; }
        /// <summary>
        /// Starts as an empty list so a new cart can take items without a null check.
        /// </summary>
        public List<CartItemDto> items { get; set; } = new();
        public byte status { get; set; } = 0;
        public string? remarks { get; set; }
        public string? modifiedBy { get; set; }
        public int scheduleId { get; set; } = 0;
        public PaymentRequestDto payment { get; set; } = null;
        /// <summary>
        /// Stored fields with no matching property are kept here on load and written back on save.
        /// The JsonIgnore attribute keeps them out of API output.
        /// </summary>
        [JsonIgnore]
        [BsonExtraElements]
        public BsonDocument ExtraElements { get; set; }
    }
    public class ApprovedCartDto: CartDto
    {
        /// <summary>
        /// Declares a new items list of the priced item type that hides the base list; code holding
        /// the object as CartDto reads and writes the base items, which is a separate list.
        /// </summary>
        public List<ApprovedCartItemDto> items { get; set; } = new();
        public decimal totalAmount { get; set; }
        public decimal discount { get; set; }
        public decimal vat { get; set; }
        public decimal grandTotal { get; set; }
        public decimal minAdvanceDue { get; set; }
    }
    public class CartItemDto
    {
        public int serviceId { get; set; }
        public string serviceName { get; set; }
        public string imagePath { get; set; }
        public int quantity { get; set; }
        public string appointmentTime { get; set; }
        [BsonIgnore]
        public string displayTime
        {
            get
            {

                // Parses a time span such as 14:30, adds it to midnight today and formats it in
                // 12-hour form, giving 02:30 PM; text that does not parse, including null, is
                // returned unchanged.
                if (TimeSpan.TryParse(appointmentTime, out TimeSpan parsedTime))
                {
                    DateTime dt = DateTime.Today;
                    dt = dt.Add(parsedTime);
                    return dt.ToString("hh:mm tt");
                }
                return appointmentTime;
            }
        }
        public decimal unitPrice { get; set; }
        public decimal totalPrice { get; set; }
        [JsonIgnore]
        [BsonExtraElements]
        public BsonDocument ExtraElements { get; set; }
    }
    public class ApprovedCartItemDto : CartItemDto
    {
        public decimal rate { get; set; }
        public decimal amount { get; set; }
        public decimal discount { get; set; }
        public decimal vat { get; set; }
        public decimal netAmount { get; set; }

    }
    public record CreateCartRequest(string outletId, DateTime appointmentDate);
    public class AddCartItemRequest
    {
        public int serviceId { get; set; }
        public string appointmentTime { get; set; }
        public int quantity { get; set; } = 1;
        public string? outletId { get; set; }
        public DateTime appointmentDate { get; set; }
    }

    public record UpdateCartItemRequest(int serviceId, int quantity);
    public class OrderDto
    {
        public string? Id { get; set; }
        public string UserId { get; set; }
        public List<CartItemDto> Items { get; set; }
        public decimal TotalPrice { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class AppointmentRequestDto
    {
        public string cartId { get; set; }
        public string customerId { get; set; }
        public string outlet { get; set; }
        public string? customerName { get; set; }
        public string? customerMobile { get; set; }
        public string appointmentDate { get; set; }
        public int serviceCount { get; set; }
        public string updatedAt { get; set; }
    }
    public class PaymentRequestDto
    {
        public string cartId { get; set; }
        public string paymentMode { get; set; }
        public string? traceId { get; set; }
        public decimal amount { get; set; }
    
    }
}
