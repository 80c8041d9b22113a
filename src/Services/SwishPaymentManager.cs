/*
 * Manages the store side of Swish payments: loading settings, checking that a payee alias and
 * certificate are usable, building public callback URLs, converting primary-store amounts to SEK,
 * and keeping a customer's pending payment. Every SEK amount goes through RoundMoney, so results
 * always carry two decimals rounded away from zero. A pending payment is stored as JSON in two
 * places: a customer generic attribute per store, read by GetPendingAsync, and the static cache
 * keyed by the payment id, read by GetCachedPendingAsync. SavePendingAsync writes both copies,
 * while ClearPendingAsync resets only the attribute, so the cached copy stays until it expires.
 * Refund status notifications are deduplicated by storing the last notified status key on each
 * refund entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Domain.Api;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.SwishPayment.Services;

public partial class SwishPaymentManager : ISwishPaymentManager
{
    private readonly ISwishApiClient _apiClient;
    private readonly ISwishCertificateProvider _certificateProvider;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ICountryService _countryService;
    private readonly IOrderService _orderService;
    private readonly ICurrencyService _currencyService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IProductService _productService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IPaymentService _paymentService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreService _storeService;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly IWorkContext _workContext;
    private readonly OrderSettings _orderSettings;
    private readonly CurrencySettings _currencySettings;
    private readonly ShippingSettings _shippingSettings;
    /// <summary>
    /// Copied once from the settings in the constructor, so changing showDebugInfo later does not
    /// affect an already built instance.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    public SwishPaymentManager(
        ISwishApiClient apiClient,
        ISwishCertificateProvider certificateProvider,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ICountryService countryService,
        IOrderService orderService,
        ICurrencyService currencyService,
        IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService,
        ISettingService settingService,
        ILocalizationService localizationService,
        IOrderProcessingService orderProcessingService,
        IPaymentService paymentService,
        IStaticCacheManager staticCacheManager,
        IStoreService storeService,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        CurrencySettings currencySettings,
        IProductService productService,
        IPriceFormatter priceFormatter,
        IWorkContext workContext,
        OrderSettings orderSettings,
        ShippingSettings shippingSettings,
        SwishPaymentSettings swishPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _apiClient = apiClient;
        _certificateProvider = certificateProvider;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _countryService = countryService;
        _orderService = orderService;
        _currencyService = currencyService;
        _shoppingCartService = shoppingCartService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _settingService = settingService;
        _localizationService = localizationService;
        _orderProcessingService = orderProcessingService;
        _paymentService = paymentService;
        _productService = productService;
        _priceFormatter = priceFormatter;
        _staticCacheManager = staticCacheManager;
        _storeService = storeService;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _currencySettings = currencySettings;
        _workContext = workContext;
        _orderSettings = orderSettings;
        _shippingSettings = shippingSettings;
        _showDebugInfo = swishPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Passes each message with the captured debug flag; whether anything is written is decided by
    /// DebugLogger.LogAsync.
    /// </summary>
    private Task LogAsync(string message)
    {
        return DebugLogger.LogAsync(_logger, _showDebugInfo, message);
    }

    /// <summary>
    /// Keeps only characters that char.IsDigit accepts, so "123 456-78 90" becomes "1234567890" and
    /// null becomes an empty string; aliases typed with spaces or dashes therefore compare equal.
    /// </summary>
    private static string NormalizeDigits(string value)
    {
        return new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
    }

    /// <summary>
    /// Midpoints round away from zero: 10.125 gives 10.13 and -10.125 gives -10.13, where the
    /// default banker's rounding would give 10.12.
    /// </summary>
    private static decimal RoundMoney(decimal value)
    {
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Substitutes id into the key format and sets the key's CacheTime from time, so the same id
    /// and format always produce the same key.
    /// </summary>
    private static CacheKey ToCacheKey(string keyFormat, object id, int time)
    {
        return new CacheKey(string.Format(keyFormat, id)) { CacheTime = time };
    }

    /// <summary>
    /// Null, empty and whitespace-only values all count as equal to each other; other values are
    /// trimmed and compared ordinally, so " PAID " matches "PAID" but "paid" does not.
    /// </summary>
    private static bool SameTrimmed(
        string a,
        string b)
    {
        return string.Equals(
            string.IsNullOrWhiteSpace(a) ? null : a.Trim(),
            string.IsNullOrWhiteSpace(b) ? null : b.Trim(),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Only an error status takes the error code, trimmed and upper-cased after a colon, so " rf07
    /// " becomes ":RF07"; two errors with different codes give different keys, while any other
    /// status gives one key whatever code is passed.
    /// </summary>
    private static string BuildStatusKey(
        string status,
        string errorCode)
    {
        string key = SwishStatus.Normalize(status);
        if (SwishStatus.Is(key, SwishStatus.Error)
            && !string.IsNullOrWhiteSpace(errorCode))
        {
            key += ":" + errorCode.Trim().ToUpperInvariant();
        }

        return key;
    }

    /// <summary>
    /// Prefers the customer's working currency when it is SEK; otherwise it returns the first SEK
    /// currency of the current store, or of store 0 when there is no current store, or null. The
    /// false argument leaves hidden currencies out.
    /// </summary>
    private async Task<Currency> GetSekPaymentCurrencyAsync()
    {
        Currency currentCurrency = await _workContext.GetWorkingCurrencyAsync();
        if (currentCurrency != null
            && SwishStatus.Is(currentCurrency.CurrencyCode, SwishDefaults.Currency))
        {
            return currentCurrency;
        }

        Store store = await _storeContext.GetCurrentStoreAsync();
        return (await _currencyService.GetAllCurrenciesAsync(false, store?.Id ?? 0))
            .FirstOrDefault(currency =>
                SwishStatus.Is(currency.CurrencyCode, SwishDefaults.Currency));
    }

    /// <summary>
    /// Always reads the store-0 settings and requires the digits of their alias to match the digits
    /// of the alias the checkout was started with. For example "123 456 78 90" matches
    /// "1234567890", but a changed alias throws and asks the customer to refresh. A usable
    /// certificate file is checked only after the alias matches.
    /// </summary>
    private async Task<SwishPaymentSettings> RequireUsableSettingsAsync(
        string payeeAlias)
    {
        SwishPaymentSettings settings = await LoadSettingsAsync(0);
        string settingsAlias = NormalizeDigits(settings?.PayeeAlias);
        string requestedAlias = NormalizeDigits(payeeAlias);

        if (settings == null
            || !string.Equals(
                settingsAlias,
                requestedAlias,
                StringComparison.Ordinal))
        {
            throw new SwishException(
                "Swish payment is not available right now.",
                "The store settings changed. Please refresh the checkout and try again.");
        }

        if (!_certificateProvider.CertificateFileExists(settings))
        {
            throw new SwishException(
                "Swish payment is not configured correctly right now.");
        }

        return settings;
    }

    /// <summary>
    /// Throws instead of returning a bool, as IsConfigured does; an alias that holds no digits,
    /// such as "abc", counts as not configured.
    /// </summary>
    private void EnsureConfigured(SwishPaymentSettings settings)
    {
        if (string.IsNullOrWhiteSpace(NormalizeDigits(settings?.PayeeAlias)))
        {
            throw new SwishException(
                "Swish payment is not available right now.",
                "The Swish payee alias is not configured.");
        }

        if (!_certificateProvider.CertificateFileExists(settings))
        {
            throw new SwishException(
                "The Swish certificate could not be found.");
        }
    }

    /// <summary>
    /// A null pending payment is ignored. GetCachedPendingAsync trims and upper-cases the id before
    /// building its key, so the cached entry is found only when pending.Id is already in that form.
    /// </summary>
    private async Task CachePendingAsync(SwishPendingPayment pending)
    {
        if (pending == null)
        {
            return;
        }

        await _staticCacheManager.SetAsync(
            ToCacheKey(
                SwishDefaults.PaymentCacheKey,
                pending.Id,
                SwishDefaults.PaymentCacheMinutes),
            JsonConvert.SerializeObject(pending));
    }

    /// <summary>
    /// Returns true only the first time a given status key is recorded for a refund, and saves it,
    /// so a repeated callback carrying the same status returns false. A missing refund entry also
    /// returns false and nothing is saved.
    /// </summary>
    private async Task<bool> TryMarkRefundStatusNotifiedAsync(
        string refundId,
        string statusKey)
    {
        RefundEntry entry = await GetRefundEntryAsync(refundId);
        if (entry == null)
        {
            return false;
        }

        if (SameTrimmed(entry.NotifiedStatusKey, statusKey))
        {
            return false;
        }

        entry.NotifiedStatusKey = statusKey;
        await SaveRefundEntryAsync(refundId, entry);
        return true;
    }

    /// <summary>
    /// Store id 0 loads the settings shared by all stores, with no per-store overrides.
    /// </summary>
    public virtual async Task<SwishPaymentSettings> LoadSettingsAsync(int storeId)
    {
        return await _settingService.LoadSettingAsync<SwishPaymentSettings>(storeId);
    }

    /// <summary>
    /// Missing settings select the sandbox environment rather than production.
    /// </summary>
    public virtual string GetApiBaseUrl(SwishPaymentSettings settings)
    {
        return SwishEnvironment.GetApiBaseUrl(settings?.UseSandbox ?? true);
    }

    private string ResolveSwishPublicBaseUrl(SwishPaymentSettings settings)
    {
        var configured = settings?.CallbackBaseUrl?.Trim();
        if (!string.IsNullOrEmpty(configured) && configured.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return configured.TrimEnd('/') + "/";
        }

        return _webHelper.GetStoreLocation(true);
    }

    /// <summary>
    /// The relative callback path is appended directly, so it relies on the base always ending in a
    /// slash.
    /// </summary>
    public virtual string GetCallbackUrl(SwishPaymentSettings settings)
    {
        return ResolveSwishPublicBaseUrl(settings) + SwishDefaults.CallbackUrl;
    }

    public virtual string GetRefundCallbackUrl(SwishPaymentSettings settings)
    {
        return ResolveSwishPublicBaseUrl(settings) + SwishDefaults.RefundCallbackUrl;
    }

    /// <summary>
    /// Short-circuits in order: null settings return false before the alias is normalized or the
    /// certificate provider is asked.
    /// </summary>
    public virtual bool IsConfigured(SwishPaymentSettings settings)
    {
        return settings != null
               && !string.IsNullOrWhiteSpace(NormalizeDigits(settings.PayeeAlias))
               && _certificateProvider.CertificateFileExists(settings);
    }

    /// <summary>
    /// Picks a currency the same way as GetSekPaymentCurrencyAsync: the working currency if it is
    /// SEK, else the first SEK currency of the current store, else null.
    /// </summary>
    public virtual async Task<Currency> GetSekCurrencyAsync()
    {
        Currency currency = await GetSekPaymentCurrencyAsync();
        if (currency != null
            && SwishStatus.Is(currency.CurrencyCode, SwishDefaults.Currency))
        {
            return currency;
        }

        Store store = await _storeContext.GetCurrentStoreAsync();
        IList<Currency> currencies = await _currencyService.GetAllCurrenciesAsync(false, store?.Id ?? 0);
        return currencies.FirstOrDefault(c => SwishStatus.Is(c.CurrencyCode, SwishDefaults.Currency));
    }

    /// <summary>
    /// When the primary currency is already SEK the amount is only rounded. Otherwise it is
    /// converted with the SEK currency's rate, for example 10 in the primary currency at rate 11.5
    /// gives 115.00. With no SEK currency it throws a SwishException whose details come from a
    /// localized resource.
    /// </summary>
    public virtual async Task<decimal> ToSekAsync(decimal primaryAmount)
    {
        Currency primaryCurrency = await GetPrimaryCurrencyAsync();
        if (primaryCurrency != null
            && SwishStatus.Is(primaryCurrency.CurrencyCode, SwishDefaults.Currency))
        {
            return RoundMoney(primaryAmount);
        }

        Currency sekCurrency = await GetSekCurrencyAsync();
        if (sekCurrency == null)
        {
            string details = await _localizationService.GetResourceAsync(
                "Plugins.Payments.Swish.SekCurrencyMissing");
            throw new SwishException(
                "Swish payment requires the SEK currency.",
                details);
        }

        decimal converted = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(
            primaryAmount,
            sekCurrency);
        return RoundMoney(converted);
    }

    /// <summary>
    /// When the order was placed in SEK with a positive rate, the rate saved on the order is used,
    /// not the current one: 100.00 × 11.4567 gives 1145.67. A zero or negative rate falls back to
    /// today's conversion through ToSekAsync.
    /// </summary>
    public virtual async Task<decimal> OrderAmountInSekAsync(decimal primaryAmount, Order order)
    {
        Currency primaryCurrency = await GetPrimaryCurrencyAsync();
        if (primaryCurrency != null
            && SwishStatus.Is(primaryCurrency.CurrencyCode, SwishDefaults.Currency))
        {
            return RoundMoney(primaryAmount);
        }

        if (order != null
            && SwishStatus.Is(order.CustomerCurrencyCode, SwishDefaults.Currency)
            && order.CurrencyRate > decimal.Zero)
        {
            return RoundMoney(primaryAmount * order.CurrencyRate);
        }

        return await ToSekAsync(primaryAmount);
    }

    /// <summary>
    /// The order must not be null, because its OrderTotal is read before any check.
    /// </summary>
    public virtual async Task<decimal> OrderTotalInSekAsync(Order order)
    {
        return await OrderAmountInSekAsync(order.OrderTotal, order);
    }

    /// <summary>
    /// Returns null for an empty cart, and also when the total cannot be calculated and the first
    /// tuple item is null. The last argument asks for the payment method's additional fee to be
    /// included.
    /// </summary>
    public virtual async Task<decimal?> CartTotalInSekAsync(IList<ShoppingCartItem> cart)
    {
        if (cart == null || cart.Count == 0)
        {
            return null;
        }

        var totals = await _orderTotalCalculationService
            .GetShoppingCartTotalAsync(cart, null, true);
        if (totals.Item1 is not decimal primaryAmount)
        {
            return null;
        }

        return await ToSekAsync(primaryAmount);
    }

    /// <summary>
    /// JSON that cannot be read also returns null, so a corrupted attribute looks the same as
    /// having no pending payment.
    /// </summary>
    public virtual async Task<SwishPendingPayment> GetPendingAsync(Customer customer, int storeId)
    {
        if (customer == null)
        {
            return null;
        }

        string json = await _genericAttributeService.GetAttributeAsync<string>(customer,
            SwishDefaults.PendingPaymentAttribute, storeId);
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonConvert.DeserializeObject<SwishPendingPayment>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The attribute is saved under pending.StoreId, not the current store. Without a customer only
    /// the cache copy is written.
    /// </summary>
    public virtual async Task SavePendingAsync(Customer customer, SwishPendingPayment pending)
    {
        if (pending == null)
        {
            return;
        }

        if (customer != null)
        {
            await _genericAttributeService.SaveAttributeAsync(customer, SwishDefaults.PendingPaymentAttribute,
                JsonConvert.SerializeObject(pending), pending.StoreId);
        }

        await CachePendingAsync(pending);
    }

    /// <summary>
    /// With an order GUID, the attribute is cleared only if the stored pending payment belongs to
    /// that order, so a newer checkout is not wiped. The cached copy is not removed.
    /// </summary>
    public virtual async Task ClearPendingAsync(Customer customer, int storeId, Guid? orderGuid = null)
    {
        if (customer == null)
        {
            return;
        }

        if (orderGuid.HasValue)
        {
            SwishPendingPayment pending = await GetPendingAsync(customer, storeId);
            if (pending == null || pending.OrderGuid != orderGuid.Value)
            {
                return;
            }
        }

        await _genericAttributeService.SaveAttributeAsync<string>(customer, SwishDefaults.PendingPaymentAttribute,
            null, storeId);
    }

    /// <summary>
    /// Ids that SwishUuid rejects return null without touching the cache; a valid id is trimmed and
    /// upper-cased so the lookup does not depend on its case.
    /// </summary>
    public virtual async Task<SwishPendingPayment> GetCachedPendingAsync(string id)
    {
        if (!SwishUuid.IsValid(id))
        {
            return null;
        }

        var key = ToCacheKey(SwishDefaults.PaymentCacheKey,
            id.Trim().ToUpperInvariant(), SwishDefaults.PaymentCacheMinutes);
        string json = await _staticCacheManager.GetAsync<string>(key, default(string));
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonConvert.DeserializeObject<SwishPendingPayment>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A blank configured message falls back to the default template. Every placeholder is replaced
    /// ordinally, with a null order number becoming empty, so "1042" turns the default into "Order
    /// #1042" before SanitizeMessage runs.
    /// </summary>
    public virtual string BuildMessage(SwishPaymentSettings settings, string orderNumber)
    {
        string template = string.IsNullOrWhiteSpace(settings?.Message)
            ? "Order #{{OrderNumber}}"
            : settings.Message;
        return SwishTextHelper.SanitizeMessage(
            template.Contains("{{OrderNumber}}", StringComparison.Ordinal)
                ? template.Replace("{{OrderNumber}}", orderNumber ?? string.Empty)
                : template);
    }
}
