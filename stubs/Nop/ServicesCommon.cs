// Stand-in for the nopCommerce host: customers, addresses, generic attributes, directory, catalog, messages, security, events.
using System.Globalization;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Customers;
using Nop.Services.Logging;

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
        Task InsertAddressAsync(Address address);
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;

        public AddressService(IRepository<Address> addressRepository) => _addressRepository = addressRepository;

        public Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);

        /// <summary>
        /// Only the creation time is set here, whereas nopCommerce also turns a CountryId or
        /// StateProvinceId of 0 into null before inserting.
        /// </summary>
        public Task InsertAddressAsync(Address address)
        {
            address.CreatedOnUtc = DateTime.UtcNow;
            return _addressRepository.InsertAsync(address);
        }
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository) =>
            _genericAttributeRepository = genericAttributeRepository;

        private GenericAttribute Find(BaseEntity entity, string key, int storeId)
        {
            var keyGroup = entity.GetType().Name;
            return _genericAttributeRepository.Table.FirstOrDefault(a => a.EntityId == entity.Id && a.KeyGroup == keyGroup
                && a.StoreId == storeId && a.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Non-string values are read back by JSON deserialization here, whereas nopCommerce
        /// converts the stored text with the target type's TypeConverter.
        /// </summary>
        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var value = Find(entity, key, storeId)?.Value;
            if (string.IsNullOrEmpty(value))
                return Task.FromResult(defaultValue);
            return Task.FromResult(typeof(TPropType) == typeof(string) ? (TPropType)(object)value : JsonConvert.DeserializeObject<TPropType>(value));
        }

        /// <summary>
        /// Non-string values are written as JSON here rather than through the value type's
        /// TypeConverter as nopCommerce does.
        /// </summary>
        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var text = value == null ? null : value is string s ? s : JsonConvert.SerializeObject(value);
            var attribute = Find(entity, key, storeId);
            if (string.IsNullOrEmpty(text))
            {
                if (attribute != null)
                    await _genericAttributeRepository.DeleteAsync(attribute);
                return;
            }
            if (attribute == null)
            {
                await _genericAttributeRepository.InsertAsync(new GenericAttribute
                {
                    EntityId = entity.Id,
                    KeyGroup = entity.GetType().Name,
                    Key = key,
                    Value = text,
                    StoreId = storeId,
                    CreatedOrUpdatedDateUTC = DateTime.UtcNow
                });
                return;
            }
            attribute.Value = text;
            attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
            await _genericAttributeRepository.UpdateAsync(attribute);
        }
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Customer> GetCustomerByGuidAsync(Guid customerGuid);
        Task<Customer> GetCustomerByEmailAsync(string email);
        Task<IList<Customer>> GetAllCustomersAsync();
        Task InsertCustomerAsync(Customer customer);
        Task<Customer> InsertGuestCustomerAsync();
        Task UpdateCustomerAsync(Customer customer);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
        Task<Address> GetCustomerShippingAddressAsync(Customer customer);
        Task<bool> IsAdminAsync(Customer customer);
        Task<bool> IsGuestAsync(Customer customer);
    }

    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<Address> _addressRepository;

        public CustomerService(IRepository<Customer> customerRepository, IRepository<Address> addressRepository)
        {
            _customerRepository = customerRepository;
            _addressRepository = addressRepository;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

        public Task<Customer> GetCustomerByGuidAsync(Guid customerGuid) =>
            Task.FromResult(customerGuid == Guid.Empty ? null : _customerRepository.Table.FirstOrDefault(c => c.CustomerGuid == customerGuid));

        public Task<Customer> GetCustomerByEmailAsync(string email) =>
            Task.FromResult(string.IsNullOrWhiteSpace(email) ? null : _customerRepository.Table.FirstOrDefault(c => string.Equals(c.Email, email.Trim(), StringComparison.OrdinalIgnoreCase)));

        public Task<IList<Customer>> GetAllCustomersAsync() => Task.FromResult<IList<Customer>>(_customerRepository.Table.Where(c => !c.Deleted).ToList());

        public Task InsertCustomerAsync(Customer customer)
        {
            if (customer.CustomerGuid == Guid.Empty)
                customer.CustomerGuid = Guid.NewGuid();
            customer.CreatedOnUtc = DateTime.UtcNow;
            return _customerRepository.InsertAsync(customer);
        }

        public async Task<Customer> InsertGuestCustomerAsync()
        {
            var customer = new Customer { CustomerRoles = new List<string> { NopCustomerDefaults.GuestsRoleName } };
            await InsertCustomerAsync(customer);
            return customer;
        }

        public Task UpdateCustomerAsync(Customer customer) => _customerRepository.UpdateAsync(customer);

        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) =>
            customer?.BillingAddressId is int id ? _addressRepository.GetByIdAsync(id) : Task.FromResult<Address>(null);

        public Task<Address> GetCustomerShippingAddressAsync(Customer customer) =>
            customer?.ShippingAddressId is int id ? _addressRepository.GetByIdAsync(id) : Task.FromResult<Address>(null);

        /// <summary>
        /// Roles are matched by system name against the customer's own string list, whereas
        /// nopCommerce reads role mappings from the database and by default counts only active
        /// roles.
        /// </summary>
        private static Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName) =>
            Task.FromResult(customer?.CustomerRoles.Contains(customerRoleSystemName, StringComparer.OrdinalIgnoreCase) == true);

        public Task<bool> IsAdminAsync(Customer customer) => IsInCustomerRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName);
        public Task<bool> IsGuestAsync(Customer customer) => IsInCustomerRoleAsync(customer, NopCustomerDefaults.GuestsRoleName);
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0);
        Task InsertCurrencyAsync(Currency currency);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;
        private readonly CurrencySettings _currencySettings;

        public CurrencyService(IRepository<Currency> currencyRepository, CurrencySettings currencySettings)
        {
            _currencyRepository = currencyRepository;
            _currencySettings = currencySettings;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

        /// <summary>
        /// storeId is ignored in this stub, whereas nopCommerce drops currencies not mapped to that
        /// store when storeId is above 0.
        /// </summary>
        public Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0) =>
            Task.FromResult<IList<Currency>>(_currencyRepository.Table.Where(c => showHidden || c.Published).OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id).ToList());

        public Task InsertCurrencyAsync(Currency currency) => _currencyRepository.InsertAsync(currency);

        private async Task<Currency> GetPrimaryStoreCurrencyAsync() =>
            await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId)
            ?? throw new NopException("Primary store currency cannot be loaded");

        public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
        {
            ArgumentNullException.ThrowIfNull(targetCurrency);
            var primary = await GetPrimaryStoreCurrencyAsync();
            // This stub always divides by the primary store currency's own rate, so a zero rate
            // gives a DivideByZeroException. nopCommerce converts through the primary
            // exchange-rate currency instead and throws a NopException on a zero rate.
            return primary.Id == targetCurrency.Id ? amount : amount / primary.Rate * targetCurrency.Rate;
        }
    }

    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
        Task<Country> GetCountryByAddressAsync(Address address);
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
        Task InsertCountryAsync(Country country);
    }

    public class CountryService : ICountryService
    {
        private readonly IRepository<Country> _countryRepository;

        public CountryService(IRepository<Country> countryRepository) => _countryRepository = countryRepository;

        public Task<Country> GetCountryByIdAsync(int countryId) => _countryRepository.GetByIdAsync(countryId);

        public Task<Country> GetCountryByAddressAsync(Address address) =>
            address?.CountryId is int id ? GetCountryByIdAsync(id) : Task.FromResult<Country>(null);

        public Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode) =>
            Task.FromResult(_countryRepository.Table.FirstOrDefault(c => string.Equals(c.TwoLetterIsoCode, twoLetterIsoCode, StringComparison.InvariantCultureIgnoreCase)));

        public Task InsertCountryAsync(Country country) => _countryRepository.InsertAsync(country);
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<IList<Product>> GetAllProductsAsync();
        Task InsertProductAsync(Product product);
    }

    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;

        public ProductService(IRepository<Product> productRepository) => _productRepository = productRepository;

        public Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

        public Task<IList<Product>> GetAllProductsAsync() =>
            Task.FromResult<IList<Product>>(_productRepository.Table.Where(p => p.Published && !p.Deleted).ToList());

        public Task InsertProductAsync(Product product) => _productRepository.InsertAsync(product);
    }

    public interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency, int languageId, bool priceIncludesTax, bool showTax);
    }

    public class PriceFormatter : IPriceFormatter
    {
        private readonly IWorkContext _workContext;

        public PriceFormatter(IWorkContext workContext) => _workContext = workContext;

        /// <summary>
        /// This stub always passes language 0 and treats the price as tax-inclusive, whereas
        /// nopCommerce takes both from the working language and the working tax display type.
        /// </summary>
        public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax) =>
            await FormatPriceAsync(price, showCurrency, await _workContext.GetWorkingCurrencyAsync(), 0, true, showTax);

        /// <summary>
        /// languageId is ignored and the tax suffix is fixed English text here, where nopCommerce
        /// builds the suffix from localized resource strings.
        /// </summary>
        public Task<string> FormatPriceAsync(decimal price, bool showCurrency, Currency targetCurrency, int languageId, bool priceIncludesTax, bool showTax)
        {
            price = Math.Round(price, 2, MidpointRounding.AwayFromZero);
            string text;
            if (!showCurrency || targetCurrency == null)
                text = price.ToString("N2", CultureInfo.InvariantCulture);
            else if (!string.IsNullOrEmpty(targetCurrency.CustomFormatting))
                text = price.ToString(targetCurrency.CustomFormatting, CultureInfo.InvariantCulture);
            else if (!string.IsNullOrEmpty(targetCurrency.DisplayLocale))
                text = price.ToString("C", new CultureInfo(targetCurrency.DisplayLocale));
            else
                text = $"{price.ToString("N2", CultureInfo.InvariantCulture)} ({targetCurrency.CurrencyCode})";
            if (showTax)
                text += priceIncludesTax ? " incl tax" : " excl tax";
            return Task.FromResult(text);
        }
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType
    {
        Success,
        Error,
        Warning
    }

    public class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
        public bool Encode { get; set; } = true;
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
        IList<NotifyData> TakeNotifications();
    }

    // Notifications wait in the visitor's session until the host's next page shows them.
    public class NotificationService : INotificationService
    {
        private const string SessionKey = "nop.notifications";
        private readonly IHttpContextAccessor _httpContextAccessor;

        public NotificationService(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        private ISession Session => _httpContextAccessor.HttpContext?.Session;

        /// <summary>
        /// Without an HTTP context or session the message is dropped silently. nopCommerce keeps
        /// notifications in TempData rather than in the session.
        /// </summary>
        private void Add(NotifyType type, string message, bool encode)
        {
            if (Session == null)
                return;
            var list = Session.GetAsync<List<NotifyData>>(SessionKey).GetAwaiter().GetResult() ?? new List<NotifyData>();
            list.Add(new NotifyData { Type = type, Message = message, Encode = encode });
            Session.SetAsync(SessionKey, list).GetAwaiter().GetResult();
        }

        public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);
        public void WarningNotification(string message, bool encode = true) => Add(NotifyType.Warning, message, encode);
        public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);

        public IList<NotifyData> TakeNotifications()
        {
            if (Session == null)
                return new List<NotifyData>();
            var list = Session.GetAsync<List<NotifyData>>(SessionKey).GetAwaiter().GetResult() ?? new List<NotifyData>();
            Session.Remove(SessionKey);
            return list;
        }
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermissionProvider
    {
        public const string AccessAdminPanel = "AccessAdminPanel";
        public const string ManagePaymentMethods = "ManagePaymentMethods";
        public const string ManageOrders = "ManageOrders";
    }

    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
        Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer);
    }

    // Every standard permission is granted to the Administrators role only.
    public class PermissionService : IPermissionService
    {
        private readonly ICustomerService _customerService;
        private readonly IWorkContext _workContext;

        public PermissionService(ICustomerService customerService, IWorkContext workContext)
        {
            _customerService = customerService;
            _workContext = workContext;
        }

        public async Task<bool> AuthorizeAsync(string permissionSystemName) =>
            await AuthorizeAsync(permissionSystemName, await _workContext.GetCurrentCustomerAsync());

        /// <summary>
        /// Any non-empty name is granted to an active, non-deleted admin, even one that is not a
        /// known permission, whereas nopCommerce checks permission records mapped to the customer's
        /// roles.
        /// </summary>
        public async Task<bool> AuthorizeAsync(string permissionSystemName, Customer customer) =>
            !string.IsNullOrEmpty(permissionSystemName) && customer is { Active: true, Deleted: false } && await _customerService.IsAdminAsync(customer);
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    public class EventPublisher : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            var consumers = EngineContext.Current.Resolve<IEnumerable<IConsumer<TEvent>>>() ?? Enumerable.Empty<IConsumer<TEvent>>();
            foreach (var consumer in consumers)
            {
                try
                {
                    await consumer.HandleEventAsync(@event);
                }
                catch (Exception exception)
                {
                    await EngineContext.Current.Resolve<ILogger>().ErrorAsync(exception.Message, exception);
                }
            }
        }
    }
}
