/*
 * Builds the API's service container and request pipeline. It binds the POS and loyalty settings
 * sections, registers the MongoDB, POS and loyalty data stores, and sets up JWT bearer checks
 * signed with the AppSettings:Token key. Controllers get their stores by dependency injection, and
 * customer access goes through a resolver delegate that picks a store on each call. Configure then
 * runs static files, routing, authentication and authorization, in that order, ahead of the
 * controllers.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using SPA_API.DataAccess;
using SPA_API.Helper;
using SPA_API.Interface;
using SPA_API.Interface.IDataAccessLayer;

namespace SPA_API
{
    public class Startup
    {
        /// <summary>
        /// Hands out the customer store: "1" gives the loyalty API when LoyaltySettings:LoyaltyEnable
        /// is on, anything else the MongoDB store.
        /// </summary>
        public delegate ICustomerDataAccess CustomerResolver(string key);

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // Activity logs and audits keep the program's own models in fields typed object.
            BsonSerializer.TryRegisterSerializer(new ObjectSerializer(type => ObjectSerializer.DefaultAllowedTypes(type) || type.FullName.StartsWith("SPA_API")));
            // Classes read these as IOptions of each type, filled from the named configuration
            // sections; the tests' in-memory settings override them.
            services.Configure<PosCredentials>(Configuration.GetSection("PosCredentials"));
            services.Configure<LoyaltyCredentials>(Configuration.GetSection("LoyaltyCredentials"));
            services.Configure<LoyaltySettings>(Configuration.GetSection("LoyaltySettings"));
            services.AddExternalJwtValidation(Configuration);
            services.AddMemoryCache();
            services.AddHttpContextAccessor();
            services.AddAutoMapper(typeof(Startup));

            // One AppState serves the whole process, so whatever it holds is shared by every
            // request; the stores below are scoped, one instance per request.
            services.AddSingleton<IAppState, AppState>();
            services.AddScoped<DAccess>();
            services.AddScoped<BranchDataAccess>();
            // The two customer stores are registered only by concrete type, so the resolver below
            // can ask for each one by name.
            services.AddScoped<CustomerDataAccess>();
            // Typed clients: the HTTP client factory builds each with an injected HttpClient; as
            // typed clients they are transient, not scoped.
            services.AddHttpClient<LoyaltyDataAccess>();
            services.AddHttpClient<IPosDataAccess, PosDataAccess>();
            services.AddScoped<IAuthService, AuthService>();
            services.AddScoped<IDiseaseDataAccess, DiseaseDataAccess>();
            services.AddScoped<IMedicationDataAccess, MedicationDataAccess>();
            services.AddScoped<IPrescriptionDataAccess, PrescriptionDataAccess>();
            services.AddScoped<IHolidayDataAccess, HolidayDataAccess>();
            services.AddScoped<IRoomDataAccess, RoomDataAccess>();
            services.AddScoped<IServiceDataAccess, ServiceDataAccess>();
            services.AddScoped<IEmployeeDataAccess, EmployeeDataAccess>();
            services.AddScoped<IScheduleDataAccess, ScheduleDataAccess>();
            services.AddScoped<ISeriesDataAccess, SeriesDataAccess>();
            services.AddScoped<ICheckInDataAccess, CheckInDataAccess>();
            services.AddScoped<IReportDataAccess, ReportDataAccess>();
            services.AddScoped<ICartService, CartDataAccess>();
            // The lambda captures the request's service provider, so the store it returns lives in
            // that request's scope. When the key is not "1", the && stops early and the loyalty
            // options are never read.
            services.AddScoped<CustomerResolver>(sp => key =>
                key == "1" && sp.GetRequiredService<IOptions<LoyaltySettings>>().Value.LoyaltyEnable
                    ? sp.GetRequiredService<LoyaltyDataAccess>()
                    : sp.GetRequiredService<CustomerDataAccess>());

            // Request and response bodies go through Newtonsoft.Json, so model binding follows its
            // rules, not those of System.Text.Json.
            services.AddControllers().AddNewtonsoftJson();
            // Only the signature is checked here: the issuer and audience are not validated, and
            // lifetime gets the handler's default check. The key is the UTF-8 bytes of
            // AppSettings:Token, read when the bearer options are first built; a missing setting
            // makes GetBytes throw then.
            services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
            {
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(Configuration["AppSettings:Token"])),
                    ValidateIssuer = false,
                    ValidateAudience = false
                };
            });
        }

        /// <summary>
        /// Routing must come before authentication and authorization so they can see the chosen
        /// endpoint's metadata, and both must run before MapControllers executes that endpoint.
        /// </summary>
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
                app.UseDeveloperExceptionPage();
            // Files under the web root are answered here, before routing, so those requests never
            // reach authentication.
            app.UseStaticFiles();
            app.UseRouting();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseEndpoints(endpoints => endpoints.MapControllers());
        }
    }
}
