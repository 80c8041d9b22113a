/*
 * Builds and renders the Swish payment panel by filling a PaymentInfoModel and choosing the view
 * resolved for "Swish/PaymentInfo". InvokeAsync loads the current store's settings and then runs
 * checks in a fixed order: license, configuration, SEK currency, cart, total, minimum amounts and
 * billing address. The first five each add one warning and return the view at once. The amount,
 * minimum and billing checks instead collect their warnings and return together. When no warning
 * remains, it sets a start-payment URL in AfterPayment mode, flags rendering outside the Checkout
 * controller, and can write a debug line.
 */
using System.Net;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Helpers;
using MelveVo.Plugin.Payments.SwishPayment.Models;
using MelveVo.Plugin.Payments.SwishPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;

namespace MelveVo.Plugin.Payments.SwishPayment.Components;

/// <summary>
/// Public part view component.
/// </summary>
[ViewComponent(Name = "SwishPayment")]
public class SwishPaymentViewComponent : NopViewComponent
{
    private readonly ISwishPaymentManager _swishPaymentManager;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly ILocalizationService _localizationService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly Nop.Core.Domain.Orders.OrderSettings _orderSettings;
    private readonly TestDataPlugin _testDataPlugin;
    /// <summary>
    /// Read once in the constructor from the injected settings. Debug logging follows this value,
    /// not the per-store settings that InvokeAsync loads.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    public SwishPaymentViewComponent(
        ISwishPaymentManager swishPaymentManager,
        IOrderTotalCalculationService orderTotalCalculationService,
        IShoppingCartService shoppingCartService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IOrderProcessingService orderProcessingService,
        ILocalizationService localizationService,
        IPriceFormatter priceFormatter,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        Nop.Core.Domain.Orders.OrderSettings orderSettings,
        SwishPaymentSettings swishPaymentSettings,
        TestDataPlugin testDataPlugin
        , ZENDATRALogger zendatraLogger)
    {
        _swishPaymentManager = swishPaymentManager;
        _orderTotalCalculationService = orderTotalCalculationService;
        _shoppingCartService = shoppingCartService;
        _currencyService = currencyService;
        _customerService = customerService;
        _orderProcessingService = orderProcessingService;
        _localizationService = localizationService;
        _priceFormatter = priceFormatter;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _orderSettings = orderSettings;
        _testDataPlugin = testDataPlugin;
        _showDebugInfo = swishPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    /// <summary>
    /// Returns without writing when debug info is off or no ZENDATRALogger was supplied, so callers
    /// need no guard of their own.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (!_showDebugInfo || _zendatraLogger == null)
            return;
        await _zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Uses the RedirectionTip setting localized for the working language and the given store, and
    /// returns it as stored. When that is blank or whitespace, it falls back to the resource
    /// string, which is HTML-encoded and wrapped in a paragraph. If the resource is blank too, it
    /// returns an empty string.
    /// </summary>
    private async Task<string> GetLocalizedRedirectionTipSafeAsync(SwishPaymentSettings settings, int storeId)
    {
        var language = await _workContext.GetWorkingLanguageAsync();
        var localized = await _localizationService.GetLocalizedSettingAsync(settings, s => s.RedirectionTip, language.Id, storeId, true, false);
        if (!string.IsNullOrWhiteSpace(localized))
            return localized;

        // fallback to default resource
        var fallback = await _localizationService.GetResourceAsync("ZENDATRA.Swish.RedirectionTip.Hint");
        return string.IsNullOrWhiteSpace(fallback) ? string.Empty : $"<p>{WebUtility.HtmlEncode(fallback)}</p>";
    }

    public async Task<IViewComponentResult> InvokeAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        // Settings are loaded for the current store, so modes, sandbox flag and phone-field option
        // can differ between stores.
        var settings = await _swishPaymentManager.LoadSettingsAsync(store.Id);

        var model = new PaymentInfoModel
        {
            CreateOrderMode = settings.CreateOrderMode,
            ShowPhoneNumberField = settings.ShowPhoneNumberField,
            LifetimeSeconds = SwishDefaults.PaymentRequestLifetimeSeconds,
            TestMode = settings.UseSandbox,
            RedirectionTip = await GetLocalizedRedirectionTipSafeAsync(settings, store.Id)
        };

        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Swish/PaymentInfo");

        // License check
        LicenseStatus licenseStatus;
        // Any exception from the license lookup is logged, and a failure while logging is
        // swallowed. The status is then treated as Registered, so the panel still renders.
        try
        {
            licenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
        }
        catch (Exception ex)
        {
            try { await _logger.ErrorAsync(ex.Message, ex); } catch {}
            licenseStatus = LicenseStatus.Registered; // fail open
        }
        // Only Expired and TrialExpired stop rendering here. Every other status, such as
        // Unregistered or BadProof, continues to the remaining checks.
        if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
        {
            model.Warnings.Add(await _testDataPlugin.GetMessageAboutLicenceAsync());
            return View(viewPath, model);
        }

        if (!_swishPaymentManager.IsConfigured(settings))
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.Swish.NotConfigured"));
            return View(viewPath, model);
        }

        // Without a SEK currency record the panel stops here, before any cart amount is converted.
        if (await _swishPaymentManager.GetSekCurrencyAsync() == null)
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.Swish.CurrencyMissing"));
            return View(viewPath, model);
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);

        // Prefill phone with the resolved payer alias.
        if (settings.ShowPhoneNumberField &&
            billingAddress != null &&
            !string.IsNullOrWhiteSpace(billingAddress.PhoneNumber))
        {
            // Runs only when the phone field is shown and the billing address has a non-blank
            // phone. An empty alias leaves PhoneNumber unset rather than prefilling the raw
            // number.
            var alias = await _swishPaymentManager.ResolvePayerAliasAsync(billingAddress.PhoneNumber, customer);
            if (!string.IsNullOrEmpty(alias))
                model.PhoneNumber = SwishPhoneHelper.Format(alias);
        }

        // No order creation required on page → done.
        if (settings.CreateOrderMode == CreateOrderMode.BeforePayment && !settings.ShowPhoneNumberField)
            return View(viewPath, model);

        var cart = await _shoppingCartService.GetShoppingCartAsync(customer,
            ShoppingCartType.ShoppingCart, store.Id);

        if (!cart.Any())
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.Swish.EmptyCart"));
            return View(viewPath, model);
        }

        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();
        // Only the first tuple element, the cart total, is used. A null total means it could not
        // be calculated and stops rendering.
        var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        if (!orderTotal.HasValue)
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.Swish.OrderTotalMissing"));
            return View(viewPath, model);
        }

        try
        {
            // A converted total below SwishDefaults.MinAmount adds a warning but does not return,
            // so the minimum-order checks still run. A SwishException from conversion becomes a
            // warning with its own message. Any other exception propagates.
            if (await _swishPaymentManager.ToSekAsync(orderTotal.Value) < SwishDefaults.MinAmount)
                model.Warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.Swish.AmountTooLow"));
        }
        catch (SwishException ex)
        {
            model.Warnings.Add(ex.Message);
        }

        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            // The configured minimum is converted from the primary store currency into the working
            // currency, and the formatted price fills the resource's format placeholder.
            var min = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, workingCurrency);
            model.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Swish.MinOrderSubtotal"),
                await _priceFormatter.FormatPriceAsync(min, true, false)));
        }

        if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
        {
            var min = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, workingCurrency);
            model.Warnings.Add(string.Format(await _localizationService.GetResourceAsync("ZENDATRA.Swish.MinOrderTotal"),
                await _priceFormatter.FormatPriceAsync(min, true, false)));
        }

        if (billingAddress == null)
            model.Warnings.Add(await _localizationService.GetResourceAsync("ZENDATRA.Swish.BillingAddressMissing"));

        // Every warning collected since the cart check is shown together in one view.
        if (model.Warnings.Any())
            return View(viewPath, model);

        if (settings.CreateOrderMode == CreateOrderMode.AfterPayment)
        {
            // Builds an absolute URL using the current request's protocol. In BeforePayment mode
            // StartPaymentUrl keeps the model's default.
            model.StartPaymentUrl = Url.RouteUrl(SwishDefaults.StartPaymentRoute, null, _webHelper.GetCurrentRequestProtocol());
        }

        // Rendered outside the standard checkout controller → external checkout plugin
        var controllerName = "";
        try
        {
            // A missing route value yields "". The catch also turns a failed cast into "", which
            // then counts as an external checkout.
            controllerName = (string)RouteData.Values["Controller"] ?? "";
        }
        catch
        {
            controllerName = "";
        }
        // The match is case-insensitive, so "checkout" counts as Checkout. Any other name,
        // including an empty one, sets ExternalCheckoutPlugin.
        if (!controllerName.Equals("Checkout", StringComparison.InvariantCultureIgnoreCase))
        {
            model.ExternalCheckoutPlugin = true;
        }

        // The check repeats the one in LogDebugAsync, but it also skips building the interpolated
        // string when debugging is off.
        if (_showDebugInfo)
            await LogDebugAsync($"controller={controllerName} createMode={settings.CreateOrderMode} startUrl={model.StartPaymentUrl} total={orderTotal} phoneField={settings.ShowPhoneNumberField}");

        return View(viewPath, model);
    }
}
