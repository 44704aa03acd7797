/*
 * An ASP.NET Core controller that exposes cart endpoints for the signed-in user. They cover
 * reading the current or approval-pending cart, creating a cart, adding, updating and removing
 * items, clearing the cart, submitting it for approval, fetching an approved cart and recording
 * payment. Every action takes the user ID from User.Identity.Name, hands the work to ICartService,
 * and turns any exception into a 400 response through getError. The customer data access object is
 * picked per request in the constructor, and only CreateCart and AddItemToCart use it, to load the
 * customer record they pass to the service.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using BelneRa.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using SPA_API.Dtos;
using SPA_API.Helper;
using SPA_API.Interface.IDataAccessLayer;

namespace SPA_API.Controllers
{
    [ValidateExternalJwt]
    public class CartController : Controller
    {
        private readonly ICartService _cartService;
        private readonly ILogger<CartController> _logger;
        private readonly IMapper mapper;
        /// <summary>
        /// Not injected directly: it is picked per request by the resolver delegate in the
        /// constructor.
        /// </summary>
        private readonly ICustomerDataAccess daCustomer;

        public CartController(
            ICartService cartService,
            IMapper mapper,
            ILogger<CartController> logger,
            Startup.CustomerResolver serviceResolver,
            IHttpContextAccessor contextAccessor)
        {
            // The resolver gets the value of the first "LoyaltyEnabled" claim, or "1" when there
            // is no such claim or its value is null. A caller without the claim therefore gets the
            // same data access object as one whose claim value is "1".
            daCustomer = serviceResolver(contextAccessor.HttpContext.User.Claims.FirstOrDefault(x => x.Type.Equals("LoyaltyEnabled"))?.Value ?? "1");
            // A null service or logger makes construction throw at once instead of failing later
            // inside an action.
            _cartService = cartService ?? throw new ArgumentNullException(nameof(cartService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.mapper = mapper;
        }
        /// <summary>
        /// GetBaseException returns the innermost exception, so the response carries the root
        /// cause's message in a FunctionResponse with status "error", not the message of a wrapping
        /// exception.
        /// </summary>
        private BadRequestObjectResult getError(Exception ex)
        {
            FunctionResponse response = new FunctionResponse
            {
                status = "error",
                result = ex.GetBaseException().Message,
            };
            return BadRequest(response);
        }
        [Route("api/getCart")]
        [HttpGet]
        public async Task<ActionResult<CartDto>> GetCart()
        {

            // A null or empty name returns 401 before any service call; most actions below start
            // with the same check.
            var userId = User.Identity.Name;
            if (string.IsNullOrEmpty(userId))
            {
                return Unauthorized();
            }

            _logger.LogInformation($"Getting cart for user: {userId}");

            try
            {
                var cart = await _cartService.GetUserCartAsync(userId);

                // The service signals "no cart" with null, which becomes a 404 with a message
                // rather than a 200 with an empty body.
                if (cart == null)
                {
                    return NotFound($"Cart for user {userId} not found");
                }

                return Ok(cart);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error retrieving cart for user {userId}");
                return getError(ex);
            }
        }
        [Route("api/getApprovalPendingCarts")]
        [HttpGet]
        public async Task<ActionResult<CartDto[]>> getApprovalPendingCarts()
        {

            var userId = User.Identity.Name;
            if (string.IsNullOrEmpty(userId))
            {
                return Unauthorized();
            }

            _logger.LogInformation($"Getting cart for user: {userId}");

            try
            {
                // This is the same lookup as GetCart, but it passes the ApprovalPending status as
                // a byte, so the service looks for a cart in that status.
                var cart = await _cartService.GetUserCartAsync(userId, (byte)CartStatus.ApprovalPending);

                if (cart == null)
                {
                    return NotFound($"Cart for user {userId} not found");
                }

                return Ok(cart);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error retrieving cart for user {userId}");
                return getError(ex);
            }
        }
        [Route("api/createCart")]
        [HttpPost]
        public async Task<ActionResult<CartDto>> CreateCart([FromBody] CreateCartRequest request)
        {
            // Model binding and validation errors are returned as a 400 holding the ModelState
            // dictionary, before the user is checked.
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var userId = User.Identity.Name;
            if (string.IsNullOrEmpty(userId))
            {
                return Unauthorized();
            }

            try
            {
                // The customer record comes from the data access object picked in the constructor.
                // The service then receives the customer together with the outlet and appointment
                // date.
                var customer = await daCustomer.GetCustomer(userId);
                var cart = await _cartService.CreateCartAsync(customer, request.outletId, request.appointmentDate);

                // Returns 201 with the cart in the body. The Location header is generated for
                // GetCart, and the customer's CUSID is added as an extra route value; GetCart's
                // route has no such parameter, so it becomes a query string value.
                return CreatedAtAction(nameof(GetCart), new { customerId = cart.Customer.CUSID }, cart);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating cart");
                return getError(ex);
            }
        }

        /// <summary>
        /// With no HTTP method attribute, this route accepts any verb.
        /// </summary>
        [Route("api/addItemToCart")]
        public async Task<ActionResult<CartDto>> AddItemToCart([FromBody] AddCartItemRequest request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var userId = User.Identity.Name;
            if (string.IsNullOrEmpty(userId))
            {
                return Unauthorized();
            }

            try
            {
                var customer = await daCustomer.GetCustomer(userId);
                // AutoMapper builds the CartItemDto from the request. The outlet ID and
                // appointment date are also passed to the service as separate arguments.
                var cart = await _cartService.AddItemToCartAsync(customer, request.outletId, request.appointmentDate,mapper.Map<CartItemDto>(request));

                return Ok(cart);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error adding item to cart for user {userId}");
                return getError(ex);
            }
        }

        [Route("api/updateCartItem")]
        [HttpPost]
        public async Task<ActionResult<CartDto>> UpdateCartItem([FromBody] UpdateCartItemRequest request)
        {
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var userId = User.Identity.Name;
            if (string.IsNullOrEmpty(userId))
            {
                return Unauthorized();
            }

            try
            {
                // Unlike create and add, this call passes the user ID and the raw request instead
                // of a loaded customer record.
                var cart = await _cartService.UpdateCartItemAsync(userId, request);
                return Ok(cart);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error updating cart item for user {userId}");
                return getError(ex);
            }
        }

        [Route("api/removeCartItem/{serviceId}")]
        [HttpGet]
        public async Task<ActionResult<CartDto>> RemoveCartItem(int serviceId)
        {
            var userId = User.Identity.Name;
            if (string.IsNullOrEmpty(userId))
            {
                return Unauthorized();
            }

            try
            {
                // User.Identity.Name is the same value already checked as userId.
                var cart = await _cartService.RemoveItemFromCartAsync(User.Identity.Name, serviceId);

                return Ok(cart);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error removing cart item for user {userId}");
                return getError(ex);
            }
        }

        [Route("api/clearCart")]
        [HttpGet]
        public async Task<ActionResult> ClearCart()
        {
            var userId = User.Identity.Name;
            if (string.IsNullOrEmpty(userId))
            {
                return Unauthorized();
            }

            try
            {
                await _cartService.ClearCartAsync(userId);
                // Success returns 204 with no body.
                return NoContent();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error clearing cart for user {userId}");
                return getError(ex);
            }
        }
        [Route("api/confirmCart")]
        [HttpPost]
        public async Task<ActionResult<OrderDto>> CheckoutCart()
        {
            var userId = User.Identity.Name;
            try
            {
                var cart = await _cartService.GetUserCartAsync(userId);
                if (cart != null)
                {
                    // This moves the cart to ApprovalPending, the status that
                    // getApprovalPendingCarts looks up. The response is a 200 with no body.
                    await _cartService.UpdateCartStatusAsync(cart, Dtos.CartStatus.ApprovalPending);
                    return Ok();
                }
                else {
                    // Throwing sends a missing cart to the catch block, so the caller gets a 400
                    // with "Cart does not exist." rather than a 404.
                    throw new Exception("Cart does not exist.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error checking out cart for user {userId}");
                return getError(ex);
            }
        }
        [Route("api/getApprovedCart")]
        [HttpGet]
        public async Task<ActionResult<ApprovedCartDto>> GetApprovedCart(string cartId)
        {

            var userId = User.Identity.Name;
            if (string.IsNullOrEmpty(userId))
            {
                return Unauthorized();
            }

            _logger.LogInformation($"Getting cart for userId: {cartId}");

            try
            {
                // Both the user ID and the cart ID go to the service, which returns null when it
                // finds no match; null becomes a 404.
                var cart = await _cartService.GetApprovedCartAsync(userId, cartId);
                if (cart == null)
                {
                    return NotFound($"Cart for user {userId} not found");
                }
                return Ok(cart);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error retrieving cart for user {userId}");
                return getError(ex);
            }
        }
        [Route("api/confirmPayment")]
        [HttpPost]
        public async Task<ActionResult<FunctionResponse>> updatePayment([FromBody] PaymentRequestDto model)
        {

            var userId = User.Identity.Name;
            if (string.IsNullOrEmpty(userId))
            {
                return Unauthorized();
            }

            _logger.LogInformation($"Getting cart for userId: {userId}");

            try
            {
                // The cart is looked up by its ID alone, so ownership is checked separately on the
                // next step.
                var cart = await _cartService.GetCartAsync(model.cartId);
                if (cart == null)
                {
                    return NotFound("Cart not found");
                }
                // The compare ignores case, so an owner CUSID of "ab12" matches a signed-in name
                // of "AB12". Any other owner gets a 401 with a message.
                if(!cart.Customer.CUSID.Equals(userId,StringComparison.OrdinalIgnoreCase))
                    return Unauthorized("Cart does not belong to this user.");
                // The payment status is updated only after the cart is known to exist and to
                // belong to the caller. Success returns a 200 with no body.
                await _cartService.UpdatePaymentStatusAsync(cart, model);
                return Ok();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error retrieving cart for user {userId}");
                return getError(ex);
            }
        }
    }
}
