// Stand-in for the nopCommerce host: request-bound contexts (customer, store, web helper) and the DI registration.
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Themes;

namespace Nop.Web.Framework
{
    // The visitor is known by a cookie holding the customer's GUID; a new visitor becomes a guest customer.
    public class WebWorkContext : IWorkContext
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly ICustomerService _customerService;
        private readonly ICurrencyService _currencyService;
        private readonly ILanguageService _languageService;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        private Customer _cachedCustomer;

        public WebWorkContext(IHttpContextAccessor httpContextAccessor, ICustomerService customerService, ICurrencyService currencyService,
            ILanguageService languageService, ISettingService settingService, IStoreContext storeContext)
        {
            _httpContextAccessor = httpContextAccessor;
            _customerService = customerService;
            _currencyService = currencyService;
            _languageService = languageService;
            _settingService = settingService;
            _storeContext = storeContext;
        }

        /// <summary>
        /// Only the cookie decides the customer here; nopCommerce first looks at background-task
        /// and search-engine requests and the signed-in user before falling back to the guest
        /// cookie.
        /// </summary>
        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_cachedCustomer != null)
                return _cachedCustomer;
            var cookie = _httpContextAccessor.HttpContext?.Request.Cookies[NopCustomerDefaults.CustomerCookieName];
            var customer = Guid.TryParse(cookie, out var customerGuid) ? await _customerService.GetCustomerByGuidAsync(customerGuid) : null;
            if (customer == null || customer.Deleted || !customer.Active)
            {
                await SetCurrentCustomerAsync();
                return _cachedCustomer;
            }
            return _cachedCustomer = customer;
        }

        public async Task SetCurrentCustomerAsync(Customer customer = null)
        {
            customer ??= await _customerService.InsertGuestCustomerAsync();
            var response = _httpContextAccessor.HttpContext?.Response;
            if (response != null && !response.HasStarted)
                response.Cookies.Append(NopCustomerDefaults.CustomerCookieName, customer.CustomerGuid.ToString(),
                    new CookieOptions { HttpOnly = true, IsEssential = true, Expires = DateTimeOffset.UtcNow.AddYears(1) });
            _cachedCustomer = customer;
        }

        /// <summary>
        /// This always gives the store's primary currency, or else the first one, and ignores any
        /// currency the customer picked, which nopCommerce would honour first.
        /// </summary>
        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            var storeId = (await _storeContext.GetCurrentStoreAsync())?.Id ?? 0;
            var currencySettings = await _settingService.LoadSettingAsync<CurrencySettings>(storeId);
            return await _currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId)
                ?? (await _currencyService.GetAllCurrenciesAsync(storeId: storeId)).FirstOrDefault();
        }

        /// <summary>
        /// Any language the customer picked is ignored, unlike nopCommerce; only the store's
        /// default language or the first listed one is returned.
        /// </summary>
        public async Task<Language> GetWorkingLanguageAsync()
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var languages = await _languageService.GetAllLanguagesAsync(storeId: store?.Id ?? 0);
            return languages.FirstOrDefault(l => l.Id == store?.DefaultLanguageId) ?? languages.FirstOrDefault();
        }
    }

    public class WebStoreContext : IStoreContext
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreService _storeService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IServiceProvider _serviceProvider;

        public WebStoreContext(IHttpContextAccessor httpContextAccessor, IStoreService storeService,
            IGenericAttributeService genericAttributeService, IServiceProvider serviceProvider)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeService = storeService;
            _genericAttributeService = genericAttributeService;
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// The store is looked up afresh on every call and is null when there are no stores,
        /// whereas nopCommerce caches it for the request and throws when no store can be loaded.
        /// </summary>
        public async Task<Store> GetCurrentStoreAsync()
        {
            var host = _httpContextAccessor.HttpContext?.Request.Host.Host;
            var stores = await _storeService.GetAllStoresAsync();
            return stores.FirstOrDefault(s => host != null && (s.Hosts ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                       .Contains(host, StringComparer.InvariantCultureIgnoreCase))
                   ?? stores.FirstOrDefault();
        }

        // With one store there is no store scope; with more, the admin's chosen store (0 = all stores).
        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var stores = await _storeService.GetAllStoresAsync();
            if (stores.Count < 2)
                return 0;
            var customer = await _serviceProvider.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
            var storeId = await _genericAttributeService.GetAttributeAsync<int>(customer, NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute);
            return stores.Any(s => s.Id == storeId) ? storeId : 0;
        }
    }

    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        private readonly IStoreContext _storeContext;

        public WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext)
        {
            _httpContextAccessor = httpContextAccessor;
            _storeContext = storeContext;
        }

        private HttpRequest Request => _httpContextAccessor.HttpContext?.Request;

        public string GetCurrentRequestProtocol() => Request?.IsHttps == true ? Uri.UriSchemeHttps : Uri.UriSchemeHttp;

        public string GetStoreLocation(bool? useSsl = null)
        {
            var request = Request;
            if (request == null || !request.Host.HasValue)
            {
                var url = _storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult()?.Url ?? string.Empty;
                return url.TrimEnd('/') + "/";
            }
            var scheme = useSsl.HasValue ? (useSsl.Value ? Uri.UriSchemeHttps : Uri.UriSchemeHttp) : request.Scheme;
            return $"{scheme}://{request.Host}{request.PathBase}/";
        }

        public string GetCurrentIpAddress()
        {
            var address = _httpContextAccessor.HttpContext?.Connection.RemoteIpAddress;
            if (address == null)
                return string.Empty;
            return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
        }

        public string GetThisPageUrl(bool includeQueryString)
        {
            var request = Request;
            if (request == null)
                return string.Empty;
            return includeQueryString ? request.GetDisplayUrl() : $"{request.Scheme}://{request.Host}{request.PathBase}{request.Path}";
        }
    }

    public static class NopServiceCollectionExtensions
    {
        public static IServiceCollection AddNopServices(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
#pragma warning disable ASPDEPR006
            services.AddSingleton<IActionContextAccessor, ActionContextAccessor>();
#pragma warning restore ASPDEPR006
            // The in-memory repository is registered as a singleton so its data lasts for the
            // whole application, whereas nopCommerce registers its database repository per scope.
            services.AddSingleton(typeof(IRepository<>), typeof(MemoryRepository<>));
            services.AddSingleton<IStaticCacheManager, MemoryStaticCacheManager>();
            services.AddSingleton<INopFileProvider, NopFileProvider>();
            services.AddSingleton<IPluginService, PluginService>();
            services.AddSingleton<IEventPublisher, EventPublisher>();
            services.AddSingleton<IThemeContext, ThemeContext>();

            services.AddScoped<IWorkContext, WebWorkContext>();
            services.AddScoped<IStoreContext, WebStoreContext>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IPriceFormatter, PriceFormatter>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IPermissionService, PermissionService>();
            services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
            services.AddScoped<IPaymentService, PaymentService>();
            services.AddScoped<IShoppingCartService, ShoppingCartService>();
            services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();

            return services.AddNopSettings(typeof(ISettings).Assembly);
        }

        // Each ISettings class of the assembly is loaded per request for the current store, as nopCommerce does.
        public static IServiceCollection AddNopSettings(this IServiceCollection services, Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(t => typeof(ISettings).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract))
                services.AddScoped(type, provider =>
                {
                    var storeId = provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0;
                    return provider.GetRequiredService<ISettingService>().LoadSettingAsync(type, storeId).GetAwaiter().GetResult();
                });
            return services;
        }
    }
}
