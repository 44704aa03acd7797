/*
 * Reads and writes customer records and gift card balances through a remote loyalty HTTP API
 * rather than a local store. Each call builds an endpoint path and sends it through
 * LoyaltyRequest, which joins it to the configured base URL and adds the credential headers. The
 * response then goes to parseWebResponse, and the payload is either mapped with AutoMapper or
 * turned into an HttpRequestException carrying the API's message. Save and update share
 * getCustomerForSave, which packs extra customer fields into one JSON string that GetCustomer
 * unpacks again.
 */
using AutoMapper;
using BelneRa.Models;
using IMSExtentionLibrary;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SPA_API.Helper;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;
using SPA_API.Models;
using SPA_API.ModelsForMapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace SPA_API.DataAccess {
    /// <summary>
    /// Envelope that the loyalty API wraps its replies in, with T set to the payload type by each
    /// reader below; save and update parse their replies as a plain string instead.
    /// </summary>
    public class ApiResponse<T> {
        public string Status { get; set; }
        public T Result { get; set; }
        public string message { get; set; }
    }
    /// <summary>
    /// Payload of the paginated list: TotalCount is the server's total across all pages, while Data
    /// holds only the requested page.
    /// </summary>
    public class ResultData {
        public int TotalCount { get; set; }
        public List<CustomerL> Data { get; set; }
    }
    public class LoyaltyDataAccess : DAccess, ICustomerDataAccess {
        private readonly LoyaltyCredentials loyaltyCredentials;
        private readonly HttpClient _httpClient;
        private readonly IMapper _mapper;
        private readonly IServiceDataAccess _serviceDataAccess;
        public LoyaltyDataAccess(IOptions<LoyaltyCredentials> loyaltyCredentials, HttpClient httpClient, IMapper mapper, IServiceDataAccess serviceDataAccess, IAppState _appState, IMemoryCache _memoryCache)
            : base(_appState, _memoryCache) {
            this._httpClient = httpClient;
            this._mapper = mapper;
            _serviceDataAccess = serviceDataAccess;
            // IOptions gives one fixed value, so the credentials read here stay the same for this
            // instance's lifetime.
            this.loyaltyCredentials = loyaltyCredentials.Value;
        }

        public Task<bool> CanDeleteCustomer(string customerId) {
            throw new NotImplementedException();
        }

        public Task<bool> CheckMobileExists(string mobile) {
            throw new NotImplementedException();
        }

        public Task<bool> CheckMobileExists(string mobile, string customerId) {
            throw new NotImplementedException();
        }

        public Task DeleteCustomer(Customer customer) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// An empty id returns null with no request; otherwise the API record is mapped, and a
        /// failed reply or a null mapping result throws.
        /// </summary>
        public async Task<Customer> GetCustomer(string customerId) {
            if (string.IsNullOrEmpty(customerId)) return null;

            string endPoint = "GetMemberDetailFromId?id=" + customerId;
            var response = await LoyaltyRequest(HttpMethod.Get, loyaltyCredentials.ApiUrl, endPoint);
            var result = await parseWebResponse<ApiResponse<CustomerL>>(response);

            if (result.isSuccess) {
                var cust = _mapper.Map<Customer>(result.result.Result);

                if (cust == null) {
                    throw new Exception("Invalid Customer");
                }

                // appointXFields holds the JSON written by getCustomerForSave, and the ten fields
                // copied below are the same set serialized there, so adding a field means changing
                // both places.
                var data = result.result.Result.appointXFields.DeserializeObject<Customer>();

                if (data != null) {
                    cust.EMERGENCYCONTACTNAME = data.EMERGENCYCONTACTNAME;
                    cust.EMERGENCYCONTACTNO = data.EMERGENCYCONTACTNO;
                    cust.RELATION = data.RELATION;
                    cust.MSTATUS = data.MSTATUS;
                    cust.MedicalHistory = data.MedicalHistory;
                    cust.OCCUPATION = data.OCCUPATION;
                    cust.ORGANIZATION = data.ORGANIZATION;
                    cust.PATIENT_ID = data.PATIENT_ID;
                    cust.Patient_Weight = data.Patient_Weight;
                    cust.UserId = data.UserId;
                }

                return cust;
            }
            else {
                throw new HttpRequestException("Loyalty Api Error. " + Environment.NewLine + result.message);
            }
        }

        /// <summary>
        /// Fetches every member in one unpaged request.
        /// </summary>
        public async Task<IEnumerable<Customer>> GetCustomerList() {
            string endPoint = "GetAllMemberList";
            var response = await LoyaltyRequest(
                HttpMethod.Get,
                loyaltyCredentials.ApiUrl,
                endPoint
            );

            var result = await parseWebResponse<ApiResponse<List<CustomerL>>>(response);
            if (result.isSuccess) {
                var customers = result.result.Result;
                var mapped = _mapper.Map<IEnumerable<Customer>>(customers);
                return mapped;
            }
            else {
                throw new HttpRequestException("Loyalty Api Error. " + Environment.NewLine + result.message);
            }
        }

        public async Task<IEnumerable<Customer>> GetCustomers() {
            var data = await GetCustomerList();
            // Sorts in memory by NAME with the default string comparer, after the whole list has
            // been fetched.
            var customers = data.OrderBy(x => x.NAME).ToList();
            return customers;
        }

        public async Task<FunctionResponse> GetCustomers(int currentPage, int maxResultCount, string Name = null, string Mobile = null, string MemId = null) {
            string filters = "";
            // Only the first non-empty one of Name, Mobile and MemId is sent as a server filter;
            // %27 is the URL-encoded apostrophe. For example, Name "Ann" adds a Filters entry with
            // Field fname and Value Ann, and a Mobile passed alongside it is not sent.
            if (!string.IsNullOrEmpty(Name)) filters = "&Filters=[{%27Field%27:%27fname%27,%27Value%27:%27" + WebUtility.UrlEncode(Name) + "%27}]";
            else if (!string.IsNullOrEmpty(Mobile)) filters = "&Filters=[{%27Field%27:%27mob%27,%27Value%27:%27" + WebUtility.UrlEncode(Mobile) + "%27}]";
            else if (!string.IsNullOrEmpty(MemId)) filters = "&Filters=[{%27Field%27:%27memid%27,%27Value%27:%27" + WebUtility.UrlEncode(MemId) + "%27}]";
            // For example, page 2 of 20 with no filters gives
            // "getPaginatedCustomerList?currentPage=2&maxResultCount=20".
            string endPoint = string.Format("getPaginatedCustomerList?currentPage={0}&maxResultCount={1}{2}", currentPage, maxResultCount, filters);
            var response = await LoyaltyRequest(
                HttpMethod.Get,
                loyaltyCredentials.ApiUrl,
                endPoint
            );

            var result = await parseWebResponse<ApiResponse<ResultData>>(response);
            if (result.isSuccess) {
                var data = result.result;
                var customers = data.Result.Data;

                // These checks narrow only the page already returned, and Mobile is applied here
                // even when Name took the server filter; total below still reports the server's
                // TotalCount, which can exceed the count in result.
                if (!string.IsNullOrWhiteSpace(Name)) {
                    customers = customers.Where(c => c.memName.Contains(Name, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                if (!string.IsNullOrWhiteSpace(Mobile)) {
                    customers = customers.Where(c => c.mob.Contains(Mobile, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                var mapped = _mapper.Map<IEnumerable<Customer>>(customers);
                return new FunctionResponse() {
                    status = "OK",
                    result = mapped,
                    total = data.Result.TotalCount
                };
            }
            else {
                throw new HttpRequestException("Loyalty Api Error. " + Environment.NewLine + result.message);
            }
        }

        private void setLoyaltyHeaders(HttpRequestMessage request) {
            request.Headers.Add("x-clientId", loyaltyCredentials.xClientId);
            request.Headers.Add("x-api-key", loyaltyCredentials.xApiKey);
            request.Headers.Add("x-api-secret", loyaltyCredentials.xApiSecret);
            request.Headers.Add("x-companyId", loyaltyCredentials.xCompanyId);
            request.Headers.Add("Referer", loyaltyCredentials.Referer);
        }

        /// <summary>
        /// Returns 0 without calling the API.
        /// </summary>
        public Task<int> maxPatientid() {
            return Task.FromResult(0);
        }

        /// <summary>
        /// Posts the built member and, on success, writes its memid back to customer.CUSID so the
        /// caller sees the id the API was given.
        /// </summary>
        public async Task SaveCustomer(Customer customer) {
            CustomerL posCustomer = getCustomerForSave(customer);
            string endPoint = "CreateLoyaltyMemberFromAppointX";

            var response = await LoyaltyRequest(HttpMethod.Post, loyaltyCredentials.ApiUrl, endPoint, posCustomer);
            var result = await parseWebResponse<string>(response);
            if (!result.isSuccess) {
                throw new HttpRequestException("Loyalty Api Error. " + Environment.NewLine + result.message);
            }
            customer.CUSID = posCustomer.memid;
        }

        private CustomerL getCustomerForSave(Customer customer) {
            CustomerL posCustomer = _mapper.Map<CustomerL>(customer);
            // For "Asha Rao", fname is "Asha" and lname is "Rao"; for a name with no space,
            // IndexOf gives -1, so lname becomes the whole name.
            posCustomer.fname = customer.NAME.Split(' ')[0];
            posCustomer.lname = customer.NAME.Substring(customer.NAME.IndexOf(' ') + 1);

            // Null fields are left out of the JSON, so GetCustomer's deserialization leaves those
            // properties at their defaults.
            posCustomer.appointXFields = JsonConvert.SerializeObject(
                            new {
                                customer.EMERGENCYCONTACTNAME,
                                customer.EMERGENCYCONTACTNO,
                                customer.RELATION,
                                customer.MSTATUS,
                                customer.MedicalHistory,
                                customer.OCCUPATION,
                                customer.ORGANIZATION,
                                customer.PATIENT_ID,
                                customer.Patient_Weight,
                                customer.UserId
                            }, new JsonSerializerSettings {
                                NullValueHandling = NullValueHandling.Ignore
                            });
            // Only the street part of the address is filled, from ADDRESS.
            posCustomer.add = new addredd_detail() { street = customer.ADDRESS };

            // memid is always reset here, whatever the mapper copied: it becomes the mobile
            // number, or, when there is none, one ShortGuid value fills both mob and memid.
            if (!string.IsNullOrEmpty(posCustomer.mob)) posCustomer.memid = posCustomer.mob;
            else posCustomer.mob = posCustomer.memid = ShortGuid();
            return posCustomer;
        }

        public async Task UpdateCustomer(Customer customer) {
            // Uses the same builder as SaveCustomer, so memid is derived again from the mobile
            // number rather than taken from CUSID.
            CustomerL posCustomer = getCustomerForSave(customer);
            string endPoint = "UpdateLoyaltyMemberFromAppointX";

            var response = await LoyaltyRequest(HttpMethod.Post, loyaltyCredentials.ApiUrl, endPoint, posCustomer);
            var result = await parseWebResponse<string>(response);
            if (!result.isSuccess) {
                throw new HttpRequestException("Loyalty Api Error. " + Environment.NewLine + result.message);
            }
        }

        /// <summary>
        /// An empty coupon number returns null with no request; otherwise it posts the card number,
        /// user and amount and returns the giftCard payload from the reply.
        /// </summary>
        public async Task<giftCard> getCustomerBalance(string couponId, string userId, decimal redeemAmount) {
            if (string.IsNullOrEmpty(couponId)) return null;
            string endPoint = "GiftCardValidation";
            var content = new { gcno = couponId, UserId = userId, redeemAmount = redeemAmount };
            var response = await LoyaltyRequest(HttpMethod.Post, loyaltyCredentials.ApiUrl, endPoint, content);
            var result = await parseWebResponse<ApiResponse<giftCard>>(response);
            if (result.isSuccess) {
                return result.result.Result;
            }
            else {
                throw new HttpRequestException("Loyalty Api Error. " + Environment.NewLine + result.message);
            }
        }

        /// <summary>
        /// Joins baseUrl and endPoint with one slash, so a baseUrl that already ends in a slash
        /// gives a double slash. A non-empty token is added as the raw Authorization value. The
        /// response is returned without checking its status, so callers rely on parseWebResponse
        /// for that.
        /// </summary>
        public async Task<HttpResponseMessage> LoyaltyRequest(HttpMethod method, string baseUrl, string endPoint, object body = null, string token = "") {
            var url = baseUrl + "/" + endPoint;
            var request = new HttpRequestMessage(method, url);

            if (!string.IsNullOrEmpty(token))
                request.Headers.Add("Authorization", token);

            request.Headers.Add("x-clientId", loyaltyCredentials.xClientId);
            request.Headers.Add("x-api-key", loyaltyCredentials.xApiKey);
            request.Headers.Add("x-api-secret", loyaltyCredentials.xApiSecret);
            request.Headers.Add("x-companyId", loyaltyCredentials.xCompanyId);
            request.Headers.Add("Referer", loyaltyCredentials.Referer);

            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");

            var response = await _httpClient.SendAsync(request);
            return response;
        }
    }
}
