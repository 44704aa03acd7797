/*
 * Wraps a remote WebPOS HTTP API. Each API operation gets a JWT through GetWebPosLogin, sends the
 * request with PosRequest, reads the reply through the inherited parseWebResponse, and throws when
 * the reply is not a success. Login tokens, the product list, item prices and a branch-sync flag
 * are kept in the shared IMemoryCache, so repeated calls within their expiry windows skip the
 * network. Most operations use the configured default client. SaveProforma picks a client by
 * database id, and GetDivisionOutlet walks every configured client, merging their divisions into
 * the caller's branch list and saving the new ones.
 */
using AutoMapper;
using BelneRa.Models;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPA_API.Helper;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.ModelsForMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using static Google.Apis.Requests.BatchRequest;

namespace SPA_API.DataAccess
{
    public class PosDataAccess : DAccess, IPosDataAccess
    {
        private readonly HttpClient _httpClient;
        private readonly IMapper _mapper;
        /// <summary>
        /// Options value read once at construction. It supplies the API base URL, the default
        /// client, the client list and the lookup by database id.
        /// </summary>
        private readonly PosCredentials posCredentials;
        private readonly IMemoryCache _memoryCache;
        /// <summary>
        /// Cache key for the mapped product list, which is shared by every caller of GetProduct.
        /// </summary>
        private const string CacheKey = "ProductItemList";
        private readonly BranchDataAccess branchDataAccess;
        private readonly ILogger _logger;
        public PosDataAccess(IAppState _appState, HttpClient httpClient, IMapper mapper, IOptions<PosCredentials> posCredentials,
            IMemoryCache memoryCache, BranchDataAccess branchDataAccess,
            ILogger<PosDataAccess> logger) : base(_appState, memoryCache)
        {
            this._httpClient = httpClient;
            this._mapper = mapper;
            this.posCredentials = posCredentials.Value;
            _memoryCache = memoryCache;
            _logger = logger;
            this.branchDataAccess = branchDataAccess;
        }
        /// <summary>
        /// Returns a login token for the given client, cached per client id. resetCache forces a
        /// fresh login even when a cached token exists; GetDivisionOutlet uses this after a 401
        /// reply.
        /// </summary>
        public async Task<string> GetWebPosLogin(PosClients client,bool resetCache = false)
        {
            string cacheKey = $"posToken_{client.id}";
            string existingToken;
            if(!resetCache && _memoryCache.TryGetValue(cacheKey, out existingToken))
            {
                return existingToken;
            }

            // The login call itself carries no Authorization header, because the token argument is
            // left at its empty default.
            var httpResponse = await this.PosRequest(HttpMethod.Post, posCredentials.ApiUrl, client, "jwt", new
            {
                username = client?.Username,
                password = client?.Password
            });
            var response = await parseWebResponse<dynamic>(httpResponse);
            if (response.isSuccess)
            {
                // response is dynamic here, so result.token is resolved at run time from the JSON
                // reply.
                string token = response.result.token;
                // The token is kept for 30 minutes from login, however often it is used, so a
                // client that keeps calling logs in again before the server expires it.
                _memoryCache.Set(cacheKey, token, new MemoryCacheEntryOptions()
               .SetAbsoluteExpiration(TimeSpan.FromMinutes(30)));
                return token;
            }
            else
            {
                throw new Exception("WebPOS Authentication failed. " + Environment.NewLine + response.message);
            }
        }
        /// <summary>
        /// Returns the full service item list mapped to ProductDto. One cache entry with a sliding
        /// 30-minute window serves all callers, so the list stays cached for as long as it is
        /// requested at least every 30 minutes.
        /// </summary>
        public async Task<List<ProductDto>> GetProduct()
        {
            List<ProductDto> cachedProduct;

            if (_memoryCache.TryGetValue(CacheKey, out cachedProduct))
            {
                return cachedProduct;
            }

            string webPosToken = await GetWebPosLogin(posCredentials.client);
            var httpResponse = await this.PosRequest(HttpMethod.Get, posCredentials.ApiUrl, posCredentials.client, "getServiceItemList", null, webPosToken);
            var response = await parseWebResponse<FunctionResponse<List<ProductItemDto>>>(httpResponse);
            if (response.isSuccess)
            {
                // The API wraps the list in its own result field, so the inner result.result is
                // what gets mapped to the DTO type.
                var lstProds = _mapper.Map<List<ProductDto>>(response.result.result);
                _memoryCache.Set(CacheKey, lstProds, new MemoryCacheEntryOptions()
                 .SetSlidingExpiration(TimeSpan.FromMinutes(30)));


                return lstProds;
            }
            else
            {
                throw new HttpRequestException("WebPos Api Error. " + Environment.NewLine + response.message);
            }
        }
        /// <summary>
        /// Returns one ItemPrice per requested code for the branch, filling mrp and imagePath first
        /// from the cached price list and then from the API for codes still at mrp 0. For example,
        /// with items A and B and a cached entry for A at 150 in that branch, A gets 150 from the
        /// cache and only B is sent in the request.
        /// </summary>
        public async Task<List<ItemPrice>> GetProductDetails(string branch, string[] items)
        {
            var itemDetails = items.Select(x => new ItemPrice { branch = branch, mcode = x }).ToList();
            //get from cache
            List<ItemPrice> cachedProduct;
            // A missing cache entry leaves cachedProduct null; it is replaced by an empty list
            // below so the later Concat has a source.
            if (_memoryCache.TryGetValue("itemPrice", out cachedProduct))
            {
                if (cachedProduct?.Count > 0)
                {
                    //attach price and image from cache
                    foreach (var item in itemDetails)
                    {
                        // Matches on both branch and code, since the same code can carry a
                        // different price in each branch.
                        var o = cachedProduct.FirstOrDefault(x => x.branch == item.branch && x.mcode == item.mcode);
                        if (o != null)
                        {
                            item.mrp = o.mrp;
                            item.imagePath = o.imagePath;
                        }
                    }
                }
            }
            if (cachedProduct == null)
            {
                cachedProduct = new List<ItemPrice>();
            }
            // An mrp of 0 marks an unpriced item, so an item whose cached price is 0 is fetched
            // again.
            if (itemDetails.Any(x => x.mrp == 0))
            {
                string webPosToken = await GetWebPosLogin(posCredentials.client);
                var httpResponse = await this.PosRequest(HttpMethod.Post, posCredentials.ApiUrl, posCredentials.client, "getItemDetailsForTranquility", new
                {
                    branch = branch,
                    items = itemDetails.Where(x => x.mrp == 0).Select(x => new { mcode = x.mcode }).ToArray(),
                }, webPosToken);
                var response = await parseWebResponse<FunctionResponse<List<ItemPrice>>>(httpResponse);
                if (response.isSuccess)
                {
                    // Copies each returned price and image onto the matching requested item, and
                    // stamps the branch so the cached entry can be found by branch later.
                    response.result.result.ForEach(x =>
                    {
                        var itm = itemDetails.FirstOrDefault(i => i.mcode == x.mcode);
                        if (!String.IsNullOrEmpty(x.imagePath))
                        {
                            // Relative image paths from the API are turned into absolute URLs
                            // before being stored; empty paths stay as they are.
                            x.imagePath = "https://pos-server.example/WEBPOS/" + x.imagePath;
                        }
                        x.branch = branch;
                        itm.mrp = x.mrp;
                        itm.imagePath = x.imagePath;
                    });
                    // New prices go into a copy of the shared list, so a request still reading
                    // the cached list is not disturbed, and the cache entry is reset to an
                    // absolute 10 minutes, so every stored price is refetched within ten minutes of
                    // the latest write.
                    cachedProduct = cachedProduct.Concat(response.result.result).ToList();
                    _memoryCache.Set("itemPrice", cachedProduct, new MemoryCacheEntryOptions()
                 .SetAbsoluteExpiration(TimeSpan.FromMinutes(10)));

                }
                else
                {
                    throw new HttpRequestException("WebPos Api Error. " + Environment.NewLine + response.message);
                }
            }

            // Items the API did not return keep mrp 0 and a null imagePath.
            return itemDetails;
        }
        /// <summary>
        /// Forwards the bill body unchanged. It returns the scheme lines from the reply's result
        /// field together with the grand total carried in result2.
        /// </summary>
        public async Task<(List<SchemeDetail>, decimal)> GetSchemeDetailsForBill(object body)
        {
            string webPosToken = await GetWebPosLogin(posCredentials.client);
            var httpResponse = await this.PosRequest(HttpMethod.Post, posCredentials.ApiUrl, posCredentials.client, "calculateMembershipSchemeDiscount", body, webPosToken);
            var response = await parseWebResponse<JObject>(httpResponse);
            if (response.isSuccess)
            {
                var result = response.result.Value<JToken>("result").ToObject<List<SchemeDetail>>();
                var grandTotal = response.result.Value<decimal>("result2");
                return (result, grandTotal);
            }
            else
            {
                throw new HttpRequestException("WebPos Api Error. " + Environment.NewLine + response.message);
            }
        }
        /// <summary>
        /// Builds a proforma bill with voucher type PP from the checkout and posts it for the
        /// client looked up by dbId. It returns the RefNo the POS assigns, wrapped in a
        /// FunctionResponse with status ok.
        /// </summary>
        public async Task<FunctionResponse> SaveProforma(Models.CheckOut checkOut, string dbId)
        {
            var client = this.posCredentials.getClient(dbId);
            string webPosToken = await GetWebPosLogin(client);
            // Customer fields and branch come from the checkout. referenceBillNo links the bill
            // back to the check-in, and each call sends a new GUID.
            var body = new Models.BillMain()
            {
                customerId=checkOut.CUSTOMER.CUSID,
                customerName= checkOut.CUSTOMER.NAME,
                address=checkOut.CUSTOMER.ADDRESS,
                mobileNo=checkOut.CUSTOMER.MOBILE,
                voucherType = "PP",
                transactionDate = DateTime.Today,
                branchCode = checkOut.branch.branchId,
                guid = Guid.NewGuid().ToString(),
                referenceBillNo = checkOut.checkInId.ToString(),
                transactionTime = DateTime.Now.ToString("HH:mm:ss"),
                remarks="Auto generated by AppointX. User : "+checkOut.userId+" | Customer : "+checkOut.CUSTOMER.NAME,
                items = new Models.BillProd[checkOut.Services.Where(x => x.netAmount > 0.01M).Count()],
            };
            // The array is sized by the same netAmount filter the loop applies, so idx fills every
            // slot exactly once. Services with a netAmount of 0.01 or less are left out: amounts
            // of 500, 0 and 0.01 give a one-item bill.
            int idx = 0;
            foreach (var item in checkOut.Services.Where(x => x.netAmount > 0.01M))
            {
                var prod = new Models.BillProd
                {
                    MCODE = item.mcode,
                    UNIT = item.unit,
                    Quantity = item.quantity,
                    RATE = item.rate,
                    INDDISCOUNT = item.discount,
                    itemName = item.service.name,
                };
                body.items[idx++] = prod;
            }
            var httpResponse = await this.PosRequest(HttpMethod.Post, posCredentials.ApiUrl, client, "SaveTransactionWrapper", body, webPosToken);
            var response = await parseWebResponse<JObject>(httpResponse);
            if (response.isSuccess)
            {
                var result = new FunctionResponse();
                result.status = "ok";
                // The reference number is read from the RefNo field inside the reply's result
                // object.
                result.result = response.result.Value<JObject>("result").Value<string>("RefNo");
                return result;
            }
            else
            {
                throw new HttpRequestException("Proforma Api Error. " + Environment.NewLine + response.message);
            }
        }
        /// <summary>
        /// Adds the divisions of every configured client to existingBranches, which is changed in
        /// place and also returned. The branch_sync cache flag has a sliding 30-minute window;
        /// while it is present, calls return the list untouched.
        /// </summary>
        public async Task<IEnumerable<OutletDto>> GetDivisionOutlet(List<OutletDto> existingBranches)
        {
            try
            {
                int status;
                if (_memoryCache.TryGetValue("branch_sync", out status))
                {
                    return existingBranches;
                }
                foreach (var client in posCredentials.clients)
                {


                    // Each client gets at most one retry. A 401 on the first attempt sets
                    // loggedAgain, so the next pass logs in afresh instead of reusing the cached
                    // token; a second 401, or any other failure, throws.
                    bool loggedAgain = false;
                    while (true)
                    {
                        string webPosToken = await GetWebPosLogin(client, resetCache: loggedAgain);
                        var httpResponse = await this.PosRequest(HttpMethod.Get, posCredentials.ApiUrl, client, "getDivisionList", null, webPosToken);
                        var response = await this.parseWebResponse<List<CompanyDTO>>(httpResponse);
                        if (response.isSuccess)
                        {
                            var outlets = _mapper.Map<IEnumerable<OutletDto>>(response.result).ToList();
                            // Drops divisions whose branchId is already in the list, so only new
                            // branches are tagged with this client's id, appended and saved.
                            outlets.RemoveAll(x => existingBranches.Any(a => a.branchId == x.branchId));
                            outlets.ForEach(x => x.dbId = client.id);
                            existingBranches.AddRange(outlets);
                            await this.branchDataAccess.SaveBranch(outlets.ToArray());
                            break;
                        }
                        else if (httpResponse.StatusCode == HttpStatusCode.Unauthorized && !loggedAgain)
                        {
                            loggedAgain = true;
                        }
                        else
                        {
                            throw new HttpRequestException("WebPos Api Error. " + Environment.NewLine + response.message);
                        }
                    }
                }
                // The flag is set only after every client has succeeded. A failure skips it, so
                // the next call syncs again.
                _memoryCache.Set("branch_sync", 1, new MemoryCacheEntryOptions()
                  .SetSlidingExpiration(TimeSpan.FromMinutes(30)));
                return existingBranches;
            }
            catch (Exception e)
            {
                // Any failure is logged and swallowed. Branches added from clients processed
                // before the failure remain in the returned list.
                _logger.LogError("Failed to get Branches from POS Dbs. " + e.GetBaseException().Message);
                return existingBranches;
            }
        }
        /// <summary>
        /// Sends one request to baseUrl/endPoint and returns the raw response without checking its
        /// status, leaving that check to the caller.
        /// </summary>
        public async Task<HttpResponseMessage> PosRequest(HttpMethod method, string baseUrl, PosClients client, string endPoint, object body = null, string token = "")
        {
            string url = baseUrl + "/" + endPoint;
            var request = new HttpRequestMessage(method, url);
            if (!String.IsNullOrEmpty(token))
            {
                // The token is sent as the whole Authorization value, with no scheme prefix.
                request.Headers.Add("Authorization", token);
            }
            // Origin and Referer come from the client's settings.
            request.Headers.Add("Origin", client?.Origin);
            request.Headers.Add("Referer", client?.Referer);
            if (body != null)
            {
                // A non-null body is sent as UTF-8 JSON. A null body, as in the GET calls here,
                // sends no content.
                string json = JsonConvert.SerializeObject(body);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            var response = await _httpClient.SendAsync(request);
            return response;
        }
    }
    /// <summary>
    /// Shape of one line in the result array of the scheme-discount reply. The property names must
    /// match the JSON fields for ToObject to fill them.
    /// </summary>
    public class SchemeDetail
    {
        public string MCODE { get; set; }
        public string DESCA { get; set; }
        public string BASEUNIT { get; set; }
        public decimal RATE_A { get; set; }
        public string DISMODE { get; set; }
        public decimal DISAMOUNT { get; set; }
    }
    /// <summary>
    /// One price entry, used both as the result of GetProductDetails and as the element of the
    /// itemPrice cache. branch plus mcode identify an entry, and an mrp of 0 means no price is
    /// known yet.
    /// </summary>
    public class ItemPrice
    {
        public string branch { get; set; }
        public string mcode { get; set; }
        public string imagePath { get; set; }
        public decimal mrp { get; set; }
    }
}
