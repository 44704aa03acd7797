/*
 * Keeps each customer's cart of spa services in a MongoDB Cart collection and moves it through its
 * statuses. Most operations find the customer's single Active cart through
 * GetUserCartAsync(userId). They change the in-memory cart and write it back by replacing the
 * whole document matched on cartId. Item prices come from the POS lookup when an item is added.
 * UpdateCartStatusAsync can store a scheduleId, which UpdatePaymentStatusAsync later uses to
 * update the linked Schedule record. GetApprovedCartAsync reprices an Approved cart with POS
 * scheme discounts, adds 13% VAT and works out a 30% minimum advance.
 */
using static SPA_API.Startup;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MongoDB.Driver;
using SPA_API.Dtos;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using Microsoft.AspNetCore.Http;
using SPA_API.Models;
using AutoMapper;
using Microsoft.Extensions.Caching.Memory;

namespace SPA_API.DataAccess
{
    public class CartDataAccess : DAccess, ICartService
    {
        /// <summary>
        /// Every write in this class replaces a whole document matched on cartId, so the stored
        /// cart takes on all fields of the object passed in.
        /// </summary>
        private readonly IMongoCollection<CartDto> CartCollection;
        /// <summary>
        /// Used only when payment completes, to find the schedule record whose ScheduleId equals
        /// the cart's scheduleId.
        /// </summary>
        private readonly IMongoCollection<ScheduleInterface> ScheduleCollection;
        private readonly IPosDataAccess posDataAccess;
        private readonly IServiceDataAccess daService;
        private readonly IMapper mapper;
        private readonly BranchDataAccess daBranch;

        public CartDataAccess(IAppState _appState, IMapper mapper, CustomerResolver serviceResolver, IPosDataAccess daPOS, IServiceDataAccess daService, IHttpContextAccessor contextAccessor, BranchDataAccess daBranch, IMemoryCache memoryCache)
            : base(_appState, memoryCache)
        {
            this.CartCollection = _database.GetCollection<CartDto>("Cart");
            this.ScheduleCollection = _database.GetCollection<ScheduleInterface>("Schedule");
            this.posDataAccess = daPOS;
            this.daService = daService;
            this.mapper = mapper;
            this.daBranch = daBranch;
        }

        //POST
        public async Task<CartDto> AddItemToCartAsync(Customer customer, string outletId, DateTime appointmentDate, CartItemDto cartItem)
        {
            // A zero or negative quantity is rejected before any database call.
            if (cartItem.quantity <= 0)
            {
                throw new Exception("Quantity must be greater than zero.");
            }

            // With one argument this call binds to the overload returning a single cart, because
            // C# prefers the candidate that needs no default parameter.
            CartDto cart = await this.GetUserCartAsync(customer.CUSID);

            // With no active cart, a new one is inserted for this outlet and date. An existing
            // cart must match both, and may hold each serviceId only once.
            if (cart == null)
            {
                //CREATE A NEW CART FOR THIS USER WITH THE SERVICE ITEM
                cart = await this.CreateCartAsync(customer, outletId, appointmentDate);
            }
            else
            {
                //VALIDATE IF ADDITION OF ORDER FOR SAME BRANCH 
                if (cart.outlet.branchId != outletId)
                {
                    throw new Exception("Cannot add multiple outlet service in the same cart.");
                }

                //VALIDATE IF ADDITION OF MULTIPLE DATES NOT ALLOWED

                if (cart.appointmentDate.Date != appointmentDate.Date)
                {
                    // Only the calendar date is compared, so 10:00 and 15:00 on the same day both
                    // pass.
                    throw new Exception("Cannot add multiple appointment dates in the same cart.");
                }

                //CHECK IF THIS PRODUCT EXISTS IN THE CART
                if (cart.items.Any(x => x.serviceId.Equals(cartItem.serviceId)))
                {
                    throw new Exception("Service already exists in the cart.");
                }
            }

            // The service's MappingCode is the key for the POS lookup. The name comes from the
            // service record, while the image and price come from POS.
            Service service = await daService.GetService(cartItem.serviceId);
            if (service == null)
                throw new Exception("Service not found.");
            List<ItemPrice> serviceDetails = await posDataAccess.GetProductDetails(outletId, new string[] { service.MappingCode });
            if (serviceDetails == null)
                throw new Exception("Failed to fetch service details from POS.");

            //POPULATE PRODUCT DETAILS 

            cartItem.serviceName = service.DESCRIPTION;
            // Only the first POS row is used. Example: mrp 500 and quantity 3 give unitPrice 500
            // and totalPrice 1500.
            cartItem.imagePath = serviceDetails[0].imagePath;
            cartItem.unitPrice = serviceDetails[0].mrp;
            cartItem.totalPrice = cartItem.unitPrice * cartItem.quantity;

            //ADD ITEM TO THE CART
            cart.items.Add(cartItem);

            cart.updatedAt = DateTime.Now.ToLocalTime();

            //UPDATE THE CART IN THE DB
            await this.CartCollection.ReplaceOneAsync(x => x.cartId == cart.cartId, cart);

            //RETURN UPDATED CART DATA
            return cart;
        }

        //POST
        public async Task UpdateCartStatusAsync(CartDto cart, CartStatus status, int scheduleId, string modifiedBy, string remarks)
        {
            // The enum is stored as a byte, the same type GetUserCartAsync filters on.
            cart.status = (byte)status;
            cart.updatedAt = DateTime.Now.ToLocalTime();

            // Remarks, modifiedBy and scheduleId are written only when supplied, so passing null,
            // empty or 0 keeps the stored values.
            if (!string.IsNullOrEmpty(remarks))
            {
                cart.remarks = remarks;
            }

            if (!string.IsNullOrEmpty(modifiedBy))
            {
                cart.modifiedBy = modifiedBy;
            }
            if (scheduleId > 0)
            {
                // This stored scheduleId is what UpdatePaymentStatusAsync later uses to find the
                // schedule record.
                cart.scheduleId = scheduleId;
            }
            //UPDATE THE CART IN THE DB
            await this.CartCollection.ReplaceOneAsync(x => x.cartId == cart.cartId, cart);
        }

        /// <summary>
        /// Attaches the payment, marks the cart Completed and sets the linked schedule's STATUS to
        /// 0. The schedule is written before the cart.
        /// </summary>
        public async Task UpdatePaymentStatusAsync(CartDto cart, PaymentRequestDto payment)
        {
            cart.payment = payment;
            
            cart.updatedAt = DateTime.Now.ToLocalTime();
            cart.status = (int)CartStatus.Completed;

            var cursor = await ScheduleCollection.FindAsync(x => x.ScheduleId == cart.scheduleId);
            var scheduleRequest = cursor.FirstOrDefault();
            scheduleRequest.STATUS = 0;//WAITING FOR PAYMENT AFTER ADVANCE, ASSIGN TO BUSY

            await this.ScheduleCollection.ReplaceOneAsync(x => x.ScheduleId == scheduleRequest.ScheduleId, scheduleRequest);
            await this.CartCollection.ReplaceOneAsync(x => x.cartId == cart.cartId, cart);
        }

        //DELETE
        public async Task ClearCartAsync(string userId)
        {
            CartDto cart = await this.GetUserCartAsync(userId);
            if (cart != null)
            {
                // Clearing marks the cart as cancelled instead of deleting it. This frees the
                // customer to create a new active cart.
                cart.status = (byte)CartStatus.Cancelled;
                // Once cancelled, the cart no longer matches the Active filter, so CreateCartAsync
                // will allow a new one.
                await this.CartCollection.ReplaceOneAsync(x => x.cartId == cart.cartId, cart);
            }
            else
            {
                // Clearing when no active cart exists throws instead of doing nothing.
                throw new Exception("Cart does not exist.");
            }
        }

        //POST
        public async Task<CartDto> CreateCartAsync(Customer customer, string outletId, DateTime appointmentDate)
        {
            //VALIDATE DUPLICATE CART IF ANY
            CartDto cart = await this.GetUserCartAsync(customer.CUSID);

            // At most one active cart per customer. AddItemToCartAsync reaches here only after
            // finding none.
            if (cart != null)
                throw new Exception("Cart already exists for this user.");


            //VALIDATE IF THIS OUTLET IS A VALID OUTLET
            OutletDto outlet = await daBranch.GetBranch(outletId);
            // The branch record found here is embedded in the cart. Its branchId is what
            // AddItemToCartAsync compares and GetRequestsAsync filters on.
            if (outlet == null)
                throw new Exception("Invalid Outlet.");

            //INITIALIZE A NEW CART
            cart = new CartDto()
            {
                Customer = customer,
                cartId = this.ShortGuid(),
                createdAt = DateTime.Now.ToLocalTime(),
                outlet = outlet,
                appointmentDate = appointmentDate.ToLocalTime(),
                items = new List<CartItemDto>()
            };

            // The cartId from ShortGuid above is the key every later replace matches on.
            await this.CartCollection.InsertOneAsync(cart);
            return cart;
        }

        //GET
        public async Task<CartDto[]> GetUserCartAsync(string userId, byte status = (byte)CartStatus.Active)
        {
            // Matches the nested Customer.CUSID together with the status, which defaults to
            // Active.
            var filter = Builders<CartDto>.Filter.And(
                                            Builders<CartDto>.Filter.Eq(item => item.Customer.CUSID, userId),
                                            Builders<CartDto>.Filter.Eq(item => item.status, status)
                                            );
            var cursor = await this.CartCollection.FindAsync(filter);
            // Returns an empty array, not null, when nothing matches.
            return cursor.ToList<CartDto>().ToArray();
        }

        public async Task<CartDto> GetUserCartAsync(string userId)
        {
            // Only carts still in the Active state count as the user's active cart. If several
            // match, the first one returned is used.
            var carts = await this.GetUserCartAsync(userId, (byte)CartStatus.Active);
            // Returns null when the customer has no Active cart, which callers treat as no cart.
            return carts.FirstOrDefault();
        }

        //GET
        public async Task<CartDto> GetCartAsync(string cartId)
        {
            // Looks up by cartId alone, whatever the cart's owner or status.
            var filter = Builders<CartDto>.Filter.Eq(item => item.cartId, cartId);

            var cursor = await this.CartCollection.FindAsync(filter);
            return cursor.FirstOrDefault();
        }

        //POST
        public async Task<CartDto> RemoveItemFromCartAsync(string userId, int serviceId)
        {
            //GET THE USER CART 
            var cart = await this.GetUserCartAsync(userId);
            if (cart != null)
            {
                //UPDATE THE LIST OF ITEMS
                int index = cart.items.FindIndex(x => x.serviceId == serviceId);
                // FindIndex returns -1 when no item has this serviceId.
                if (index < 0)
                    throw new Exception("Service not found in the cart.");
                // Only one entry is removed, and AddItemToCartAsync stops the same serviceId being
                // added twice.
                cart.items.RemoveAt(index);

                await this.CartCollection.ReplaceOneAsync(x => x.cartId == cart.cartId, cart);

                return cart;
            }

            throw new Exception("Cart does not exist.");
        }

        public async Task<CartDto> UpdateCartItemAsync(string userId, UpdateCartItemRequest service)
        {
            if (service.quantity <= 0)
            {
                throw new Exception("Quantity must be greater than zero.");
            }

            //GET THE USER CART 
            var cart = await this.GetUserCartAsync(userId);
            if (cart != null)
            {
                //UPDATE THE LIST OF ITEMS
                CartItemDto cartitem = cart.items.FirstOrDefault(x => x.serviceId == service.serviceId);

                if (cartitem != null)
                {
                    cartitem.quantity = service.quantity;
                    // The total is recomputed from the stored unitPrice with no new POS lookup.
                    // Example: 500 × 4 gives 2000.
                    cartitem.totalPrice = cartitem.unitPrice * cartitem.quantity;
                    await this.CartCollection.ReplaceOneAsync(x => x.cartId == cart.cartId, cart);
                    return cart;

                }

                throw new Exception("Service not found in the cart.");

            }

            throw new Exception("Cart does not exist.");
        }

        public async Task<AppointmentRequestDto[]> GetRequestsAsync(string outletId)
        {
            // Lists the carts at one outlet that are awaiting approval, mapped to request DTOs
            // through AutoMapper.
            var filter = Builders<CartDto>.Filter.And(
                                            Builders<CartDto>.Filter.Eq(item => item.outlet.branchId, outletId),
                                            Builders<CartDto>.Filter.Eq(item => item.status, (int)CartStatus.ApprovalPending)
                                            );
            var cursor = await this.CartCollection.FindAsync(filter);

            return this.mapper.Map<List<AppointmentRequestDto>>(cursor.ToList()).ToArray();
        }

        public async Task<ApprovedCartDto> GetApprovedCartAsync(string userId, string cartId)
        {
            // All three conditions must hold, so a cart owned by another customer or not yet
            // Approved gives null.
            var filter = Builders<CartDto>.Filter.And(
                                            Builders<CartDto>.Filter.Eq(item => item.Customer.CUSID, userId),
                                            Builders<CartDto>.Filter.Eq(item => item.cartId, cartId),
                                            Builders<CartDto>.Filter.Eq(item => item.status, (byte)CartStatus.Approved)
                                            );

            var cursor = await this.CartCollection.FindAsync(filter);
            CartDto cart = cursor.FirstOrDefault();
            if (cart == null)
                return null;

            var allservices = await this.GetServices("");
            // The inner join keeps only cart items whose serviceId matches a known service and
            // pairs each with that service's mapping code.
            var items = allservices.Join(cart.items, x => x.SERVICEID, y => y.serviceId,
                          (x, y) => new { MCODE = x.MappingCode, service = y });

            // The bill request sends only mapping codes for the customer and branch. Item1 of the
            // result holds the scheme rows.
            var billrequest = new { CUSID = cart.Customer.CUSID, items = items.Select(x => new { IMCODE = x.MCODE }), branchId = cart.outlet.branchId, amount = 0 };
            var schemeDetailsForBill = await posDataAccess.GetSchemeDetailsForBill(billrequest);

            var schemedetails = schemeDetailsForBill.Item1;


            ApprovedCartDto request = this.mapper.Map<ApprovedCartDto>(cart);
            // The items mapped from the cart are discarded and rebuilt below from the joined,
            // repriced list.
            request.items.Clear();
            foreach (var service in items)
            {
                // The scheme row is matched to the item by mapping code, and its rate replaces the
                // price stored in the cart; an item with no scheme row keeps that price, undiscounted.
                var currentscheme = schemedetails.FirstOrDefault(x => x.MCODE == service.MCODE);
                ApprovedCartItemDto newItem = this.mapper.Map<ApprovedCartItemDto>(service.service);
                newItem.rate = currentscheme?.RATE_A ?? newItem.unitPrice;
                newItem.amount = newItem.rate * newItem.quantity;
                newItem.discount = currentscheme?.DISAMOUNT ?? 0;
                // Example: rate 1000 and quantity 2 give amount 2000. With discount 200, VAT is
                // 1800 × 0.13 = 234 and netAmount is 2034.
                newItem.vat = (newItem.amount - newItem.discount) * 0.13M;
                newItem.netAmount = Math.Round(newItem.amount - newItem.discount + newItem.vat, 2);

                request.items.Add(newItem);
            }

            // Cart totals are sums over the rebuilt items, so they already include scheme rates
            // and discounts.
            request.totalAmount = request.items.Sum(x => x.amount);
            request.discount = request.items.Sum(x => x.discount);
            request.vat = request.items.Sum(x => x.vat);
            request.grandTotal = request.items.Sum(x => x.netAmount);
            // The advance is rounded up to a whole unit. Example: a grandTotal of 2034 gives
            // 610.2, so minAdvanceDue is 611.
            request.minAdvanceDue = Math.Ceiling(request.grandTotal * 0.3M);

            return request;

        }
    }
}
