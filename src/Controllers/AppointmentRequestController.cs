/*
 * Serves authenticated endpoints under api/AppointmentRequest/{action} that list pending
 * appointment requests for a branch, show one request, and approve or reject it. Every action
 * hands the real work to ICartService. Any exception is logged and passed to getError, which turns
 * it into a 400 response. Approve and Reject take the caller's identity name and pass it to the
 * cart service as the acting user.
 */
using AutoMapper;
using BelneRa.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using SPA_API.Dtos;
using SPA_API.Interface.IDataAccessLayer;
using System;
using System.Security.Claims;
using System.Threading.Tasks;

namespace SPA_API.Controllers
{
    [Route("api/[controller]/[action]")]
    [ApiController]
    [Authorize]
    public class AppointmentRequestController : Controller
    {
        private readonly ICartService _cartService;
        private readonly ILogger<AppointmentRequestController> _logger;
        private readonly IMapper mapper;

        public AppointmentRequestController(ICartService cartService, IMapper mapper, ILogger<AppointmentRequestController> logger)
        {
            _cartService = cartService ?? throw new ArgumentNullException(nameof(cartService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.mapper = mapper;
        }

        /// <summary>
        /// GetBaseException walks inner exceptions, so the client gets the innermost message with
        /// status "error" instead of a wrapper's message.
        /// </summary>
        private BadRequestObjectResult getError(Exception ex)
        {
            return BadRequest(new FunctionResponse() { status = "error", result = ex.GetBaseException().Message });
        }

        [HttpGet]
        [Authorize]
        public async Task<ActionResult<AppointmentRequestDto[]>> Get(string branchId)
        {
            // Service failures are caught here, so the client sees a 400 carrying the error
            // message rather than an unhandled 500.
            try
            {   
                var requests = await _cartService.GetRequestsAsync(branchId);
                return Ok(requests);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error retrieving requests for outlet {branchId}");

                return getError(ex);
            }
        }

        [HttpGet]
        [Authorize]
        public async Task<ActionResult<CartDto>> Detail(string cartId)
        {
            try
            {
                var cart = await _cartService.GetCartAsync(cartId);
                // Only carts still in ApprovalPending are returned. A missing cart and an already
                // handled cart both throw, so the client gets the same 400 message in either case.
                if (cart == null || cart.status != (byte)CartStatus.ApprovalPending)
                {
                    throw new Exception("Request is already processed or does not exists");
                }

                return Ok(cart);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error retrieving request Detail for cart {cartId}");

                return getError(ex);
            }
        }

        [HttpPost]
        [Authorize]
        public async Task<ActionResult<FunctionResponse>> Approve([FromBody] ApproveAppointmentRequestDto model)
        {
            // The identity is read before the try block so the catch can include it in the log
            // message.
            var userId = User.Identity.Name;
            try
            {
                var cart = await _cartService.GetCartAsync(model.cartId);

                if (cart != null)
                {
                    // The cart moves to Approved with the schedule the caller chose, and the
                    // remarks argument is left empty.
                    await _cartService.UpdateCartStatusAsync(cart, CartStatus.Approved, model.scheduleId, userId, "");

                    return Ok(new FunctionResponse() { status="ok", result="Approved" });
                }
                else
                {
                    throw new Exception("Cart does not exist.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error checking out cart for user {userId}");

                return getError(ex);
            }
        }


        [HttpPost]
        [Authorize]
        public async Task<ActionResult<FunctionResponse>> Reject([FromBody] RejectAppointmentRequestDto model)
        {
            var userId = User.Identity.Name;
            try
            {
                var cart = await _cartService.GetCartAsync(model.cartId);

                if (cart != null)
                {
                    // A rejection passes 0 as the schedule id and forwards the caller's remarks as
                    // the reason.
                    await _cartService.UpdateCartStatusAsync(cart, CartStatus.Cancelled, 0, userId, model.remarks);

                    // Unlike Approve, success here returns an empty 200 with no FunctionResponse
                    // body.
                    return Ok();
                }
                else
                {
                    throw new Exception("Cart does not exist.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error checking out cart for user {userId}");

                return getError(ex);
            }
        }

        /// <summary>
        /// These positional records are bound from the JSON request body of Approve and Reject.
        /// </summary>
        public record ApproveAppointmentRequestDto(string cartId, int scheduleId);
        public record RejectAppointmentRequestDto(string cartId, string remarks);
    }
}
