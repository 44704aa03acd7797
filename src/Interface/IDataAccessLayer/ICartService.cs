/*
 * Contract for booking carts: carts are built per customer, outlet and appointment date, edited by
 * user id, listed per outlet as appointment requests, and advanced through CartStatus stages with
 * schedule and payment data.
 */
using System;
using System.Threading.Tasks;
using SPA_API.Dtos;
using SPA_API.Models;

namespace SPA_API.Interface.IDataAccessLayer
{
    public interface ICartService
    {
        Task<CartDto> GetCartAsync(string cartId);
        Task<CartDto> GetUserCartAsync(string userId);
        /// <summary>
        /// Returns all of a user's carts in the given status, a CartStatus cast to byte; a call
        /// with only userId binds to the single-cart overload above instead, so the status must be
        /// passed to reach this one.
        /// </summary>
        Task<CartDto[]> GetUserCartAsync(string userId, byte status = (byte)CartStatus.Active);
        Task<CartDto> CreateCartAsync(Customer customer, string outletId, DateTime appointmentDate);
        Task<CartDto> AddItemToCartAsync(Customer customer, string outletId, DateTime appointmentDate, CartItemDto cartItem);
        Task<CartDto> UpdateCartItemAsync(string userId, UpdateCartItemRequest service);
        Task<CartDto> RemoveItemFromCartAsync(string userId, int serviceId);
        Task ClearCartAsync(string userId);
        Task<AppointmentRequestDto[]> GetRequestsAsync(string outletId);
        Task UpdateCartStatusAsync(CartDto cart, CartStatus status, int scheduleId = 0, string modifiedBy = "", string remarks = "");
        Task<ApprovedCartDto> GetApprovedCartAsync(string userId, string cartId);
        Task UpdatePaymentStatusAsync(CartDto cart, PaymentRequestDto payment);
    }
}
