/*
 * Implements the Swish payment method on top of nopCommerce's IPaymentMethod, and hands settings
 * loading, configuration checks, SEK currency lookup, payer alias resolution and refunds to
 * ISwishPaymentManager. Most behaviour turns on the store's CreateOrderMode. In AfterPayment mode,
 * ProcessPaymentAsync accepts the order only when a session token matches the order GUID, and
 * nothing is redirected. In BeforePayment mode the order is placed as pending, and
 * PostProcessPaymentAsync then redirects the browser to the redirect handler route.
 * GetPaymentInfoAsync puts the resolved payer alias into session, and install and uninstall manage
 * settings, locale resources and the active payment method list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwishPayment.Components;
using MelveVo.Plugin.Payments.SwishPayment.Domain;
using MelveVo.Plugin.Payments.SwishPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.Routing;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.SwishPayment;

/// <summary>
/// Several methods load per-store settings through LoadSettingsAsync, while the fee, the phone
/// field, PaymentMethodType and SkipPaymentInfo read the injected _settings, so the two sources can
/// disagree in a multi-store setup.
/// </summary>
public class SwishPaymentProcessor : BasePlugin, IPaymentMethod
{
    #region Fields

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IActionContextAccessor _actionContextAccessor;
    private readonly IUrlHelperFactory _urlHelperFactory;
    private readonly ISwishPaymentManager _swishPaymentManager;
    private readonly ILocalizationService _localizationService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IWorkContext _workContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly SwishPaymentSettings _settings;
    /// <summary>
    /// Captured once from showDebugInfo at construction, so a changed setting only takes effect in
    /// an instance built after the change.
    /// </summary>
    private readonly bool _debug;
    private readonly ZENDATRALogger _debugLogger;

    #endregion

    #region Ctor

    public SwishPaymentProcessor(IHttpContextAccessor httpContextAccessor,
        IActionContextAccessor actionContextAccessor,
        IUrlHelperFactory urlHelperFactory,
        ISwishPaymentManager swishPaymentManager,
        ILocalizationService localizationService,
        IOrderTotalCalculationService orderTotalCalculationService,
        ISettingService settingService,
        IStoreContext storeContext,
        IWorkContext workContext,
        IWebHelper webHelper,
        ILogger logger,
        SwishPaymentSettings swishPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _httpContextAccessor = httpContextAccessor;
        _actionContextAccessor = actionContextAccessor;
        _urlHelperFactory = urlHelperFactory;
        _swishPaymentManager = swishPaymentManager;
        _localizationService = localizationService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _settingService = settingService;
        _storeContext = storeContext;
        _workContext = workContext;
        _webHelper = webHelper;
        _logger = logger;
        _settings = swishPaymentSettings;
        _debug = swishPaymentSettings.showDebugInfo;
        _debugLogger = zendatraLogger;
    }

    #endregion

    #region Debug helpers

    /// <summary>
    /// Does nothing unless debug output is enabled and a ZENDATRALogger was supplied.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (_debug && _debugLogger != null)
            await _debugLogger.LogMessageAsync(message);
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Starts from a Pending result and succeeds only when the session holds a Guid token equal to
    /// the request's OrderGuid. Any other outcome adds a localized error, and nopCommerce treats
    /// that as a failed payment. With no HttpContext or session, the token falls back to
    /// Guid.Empty, and the check below rejects it.
    /// </summary>
    private async Task<ProcessPaymentResult> IsPaymentPaidAsync(ProcessPaymentRequest processPaymentRequest)
    {
        var result = new ProcessPaymentResult
        {
            NewPaymentStatus = PaymentStatus.Pending
        };

        try
        {
            var session = _httpContextAccessor.HttpContext?.Session;
            var sessionToken = session != null
                ? await session.GetAsync<Guid>(SwishDefaults.SessionToken)
                : Guid.Empty;

            // The token is removed before the comparison, so it works once only: a second attempt
            // with the same OrderGuid finds no token and fails.
            if (session != null)
                await session.RemoveAsync(SwishDefaults.SessionToken);

            if (sessionToken != Guid.Empty && processPaymentRequest.OrderGuid == sessionToken)
                return result;

            // The status stays Pending, but the added error is what makes order placement fail.
            result.AddError(await _localizationService.GetResourceAsync("Plugins.Payments.Swish.PaymentNotConfirmed"));

            // The same text goes to the main logger and, when enabled, to the debug logger.
            var message = $"Swish: payment could not be confirmed. OrderGuid={processPaymentRequest.OrderGuid}, SessionToken={sessionToken}, OrderTotal={processPaymentRequest.OrderTotal}, CustomerId={processPaymentRequest.CustomerId}";
            await _logger.ErrorAsync(message);
            await LogDebugAsync(message);
        }
        catch (Exception ex)
        {
            // Any exception, including one from reading the session, gives the same
            // customer-facing error, and the exception is logged to the main logger only.
            result.AddError(await _localizationService.GetResourceAsync("Plugins.Payments.Swish.PaymentNotConfirmed"));
            await _logger.ErrorAsync($"Swish: payment confirmation failed for OrderGuid={processPaymentRequest.OrderGuid}", ex);
        }

        return result;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Settings are loaded for the request's store, so the mode is chosen per store rather than
    /// from the injected settings.
    /// </summary>
    public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        var paymentSettings = await _swishPaymentManager.LoadSettingsAsync(processPaymentRequest.StoreId);

        if (paymentSettings.CreateOrderMode == CreateOrderMode.AfterPayment)
            return await IsPaymentPaidAsync(processPaymentRequest);

        // BeforePayment mode: return immediately.
        // PostProcessPayment will redirect the browser to the redirect handler.
        return new ProcessPaymentResult
        {
            NewPaymentStatus = PaymentStatus.Pending
        };
    }

    /// <summary>
    /// Returns without action when the request or its order is null, or when the store uses
    /// AfterPayment mode, because payment was already confirmed before the order was created.
    /// </summary>
    public async Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        if (postProcessPaymentRequest?.Order is not Order order)
            return;

        var paymentSettings = await _swishPaymentManager.LoadSettingsAsync(order.StoreId);
        
        if (paymentSettings.CreateOrderMode == CreateOrderMode.AfterPayment)
            return;

        // The null-forgiving ActionContext requires this to run inside an MVC action, because the
        // URL helper is built from it.
        var urlHelper = _urlHelperFactory.GetUrlHelper(_actionContextAccessor.ActionContext!);

        // Builds an absolute URL with the current request protocol, so an order with Id 42 gets
        // the handler route with orderId=42 on the same scheme as the checkout.
        var redirectUrl = urlHelper.RouteUrl(
            SwishDefaults.RedirectHandlerRoute,
            new { orderId = order.Id },
            _webHelper.GetCurrentRequestProtocol());

        if (_debug) await LogDebugAsync($"BeforePayment: Redirecting to handler orderId={order.Id}, url={redirectUrl}");

        // Writes the redirect straight onto the current response, which is how the browser reaches
        // the handler after the order exists.
        _httpContextAccessor.HttpContext!.Response.Redirect(redirectUrl!);
    }

    /// <summary>
    /// Returns true (hidden) when the store is not configured, no SEK currency exists, the cart
    /// converts to less than SwishDefaults.MinAmount, or any step throws. The store comes from the
    /// first cart item, or from the current store when the cart is null or empty.
    /// </summary>
    public async Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        try
        {
            var storeId = cart?.FirstOrDefault()?.StoreId ?? (await _storeContext.GetCurrentStoreAsync()).Id;
            var settings = await _swishPaymentManager.LoadSettingsAsync(storeId);

            if (!_swishPaymentManager.IsConfigured(settings))
                return true;

            // SEK is only accepted by Swish
            if (await _swishPaymentManager.GetSekCurrencyAsync() is null)
                return true;

            // Swish has a minimum transaction amount.
            // Hide when the cart is below the limit.
            if (cart is not null && cart.Any())
            {
                var sekTotal = await _swishPaymentManager.CartTotalInSekAsync(cart);
                // A null total skips the minimum check, so the method stays visible when the
                // manager returns no SEK amount.
                if (sekTotal.HasValue && sekTotal.Value < SwishDefaults.MinAmount)
                    return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"{PluginLog.SystemName}: HidePaymentMethodAsync failed, hiding to be safe: " + ex.Message, ex);
            return true;
        }
    }

    /// <summary>
    /// Uses the injected settings for the fee amount and the percentage flag, not the per-store
    /// settings.
    /// </summary>
    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
        => await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(cart, _settings.AdditionalFee, _settings.AdditionalFeePercentage);

    /// <summary>
    /// Always fails, which matches SupportCapture returning false.
    /// </summary>
    public Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        var result = new CapturePaymentResult();
        result.AddError("Swish does not support direct capture");
        return Task.FromResult(result);
    }

    /// <summary>
    /// Refunds, partial ones included, are handled entirely by the manager's RefundAsync.
    /// </summary>
    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest) =>
        await _swishPaymentManager.RefundAsync(refundPaymentRequest);

    public Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        var result = new VoidPaymentResult();
        result.AddError("Void not supported by Swish");
        return Task.FromResult(result);
    }

    public Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        var result = new ProcessPaymentResult();
        result.AddError("Recurring payment not supported");
        return Task.FromResult(result);
    }

    public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
    {
        var result = new CancelRecurringPaymentResult();
        result.AddError("Recurring payment not supported");
        return Task.FromResult(result);
    }

    /// <summary>
    /// Re-posting is offered only in BeforePayment mode, since only that mode redirects after the
    /// order is placed.
    /// </summary>
    public async Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        if (order == null)
            throw new ArgumentNullException(nameof(order));

        var settings = await _swishPaymentManager.LoadSettingsAsync(order.StoreId);

        return settings.CreateOrderMode == CreateOrderMode.BeforePayment;
    }

    /// <summary>
    /// Produces no warning when the form is null, the phone field is disabled, the field is absent
    /// or the value is blank, so an empty phone number passes. It warns only when alias resolution
    /// returns null for a non-blank value.
    /// </summary>
    public async Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
    {
        var warnings = new List<string>();

        if (form == null || !_settings.ShowPhoneNumberField)
            return warnings;

        if (!form.ContainsKey(SwishDefaults.PhoneNumberFieldName))
            return warnings;

        var phone = form[SwishDefaults.PhoneNumberFieldName].ToString();

        if (string.IsNullOrWhiteSpace(phone))
            return warnings;

        var currentCustomer = await _workContext.GetCurrentCustomerAsync();
        var alias = await _swishPaymentManager.ResolvePayerAliasAsync(phone, currentCustomer);
        if (alias is null)
            warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.Swish.Fields.PhoneNumber.Warning"));

        return warnings;
    }

    /// <summary>
    /// Always returns an empty request, and passes the payer alias through session under
    /// PhoneNumberSessionKey instead.
    /// </summary>
    public async Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {
        var request = new ProcessPaymentRequest();

        var session = _httpContextAccessor.HttpContext?.Session;
        if (session is null)
            return request;

        var payerAlias = string.Empty;

        if (form != null && _settings.ShowPhoneNumberField && form.ContainsKey(SwishDefaults.PhoneNumberFieldName))
        {
            var phone = form[SwishDefaults.PhoneNumberFieldName].ToString();
            if (!string.IsNullOrWhiteSpace(phone))
            {
                var currentCustomer = await _workContext.GetCurrentCustomerAsync();
                var normalised = await _swishPaymentManager.ResolvePayerAliasAsync(phone, currentCustomer);
                // An unresolvable number is stored as an empty string rather than rejected here,
                // because ValidatePaymentFormAsync raises the warning for it.
                payerAlias = normalised ?? string.Empty;
            }
        }

        // The key is written on every call, so an alias from an earlier attempt is overwritten
        // with empty when the field is later left blank.
        await session.SetAsync(SwishDefaults.PhoneNumberSessionKey, payerAlias);

        if (_debug)
            await LogDebugAsync($"GetPaymentInfoAsync: payerAlias={(string.IsNullOrEmpty(payerAlias) ? "(empty)" : "(set)")}");

        return request;
    }

    public override string GetConfigurationPageUrl() =>
        _webHelper.GetStoreLocation() + "Admin/SwishPaymentSettings/Configure";

    public Type GetPublicViewComponent() => typeof(SwishPaymentViewComponent);

    public bool SupportCapture => false;
    public bool SupportPartiallyRefund => true;
    public bool SupportRefund => true;
    public bool SupportVoid => false;
    public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

    /// <summary>
    /// AfterPayment confirms payment before the order exists, so it is Standard; any other mode is
    /// Redirection, which lets PostProcessPaymentAsync send the browser on.
    /// </summary>
    public PaymentMethodType PaymentMethodType =>
        _settings.CreateOrderMode == CreateOrderMode.AfterPayment
            ? PaymentMethodType.Standard
            : PaymentMethodType.Redirection;

    /// <summary>
    /// The payment info step is skipped only when all three hold, because in AfterPayment mode or
    /// with the phone field shown the form is still needed.
    /// </summary>
    public bool SkipPaymentInfo =>
        _settings.CreateOrderMode == CreateOrderMode.BeforePayment
        && !_settings.ShowPhoneNumberField
        && _settings.SkipPaymentInfo;

    public async Task<string> GetPaymentMethodDescriptionAsync() =>
        await _localizationService.GetResourceAsync("Plugins.Payments.Swish.PaymentMethodDescription");

    /// <summary>
    /// Saves defaults with sandbox on and AfterPayment mode, then adds the plugin to the active
    /// payment methods only if it is not already there, so reinstalling does not add it twice.
    /// </summary>
    public override async Task InstallAsync()
    {
        await InstallLocaleResources.InstallAsync();

        await _settingService.SaveSettingAsync(new SwishPaymentSettings
        {
            UseSandbox = true,
            PayeeAlias = "",
            CertificatePath = "",
            CertificatePassword = "",
            CallbackBaseUrl = "",
            CreateOrderMode = CreateOrderMode.AfterPayment,
            SkipPaymentInfo = false,
            ShowPhoneNumberField = true,
            Message = "",
            RedirectionTip = "",
            AdditionalFee = decimal.Zero,
            AdditionalFeePercentage = false,
            showDebugInfo = false,
            SerialNumber = ""
        });

        // PaymentSettings is resolved from the engine container rather than injected.
        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(paymentSettings);
        }

        await base.InstallAsync();
    }

    /// <summary>
    /// Removes all locale resources and the plugin settings, and takes the plugin off the active
    /// payment method list when present.
    /// </summary>
    public override async Task UninstallAsync()
    {
        await InstallLocaleResources.UnInstallAsync("*");
        await _settingService.DeleteSettingAsync<SwishPaymentSettings>();

        var paymentSettings = EngineContext.Current.Resolve<PaymentSettings>();
        if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
        {
            paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(paymentSettings);
        }

        try
        {
            // Deletes ShoppingCartItem generic attributes keyed by
            // SwishDefaults.PendingPaymentAttribute, and a failure here is only logged as a
            // warning so uninstall continues.
            await EngineContext.Current.Resolve<IRepository<Nop.Core.Domain.Common.GenericAttribute>>()
                .DeleteAsync(ga => ga.KeyGroup == "ShoppingCartItem" && ga.Key == SwishDefaults.PendingPaymentAttribute);
        }
        catch (Exception ex)
        {
            await _logger.WarningAsync($"{PluginLog.SystemName}: ShoppingCartItem.PendingPayment cleanup failed: {ex.Message}", ex);
        }

        // The certificate folder is left in place on purpose, and this warning records that on
        // every uninstall.
        await _logger.WarningAsync($"{PluginLog.SystemName}: Certificate {SwishDefaults.CertificateFolder} was not removed by the uninstaller. Many shops require it to remain for historical Swish callback validation.");

        await base.UninstallAsync();
    }

    /// <summary>
    /// Updating only touches locale resources, so saved settings carry over unchanged between
    /// versions.
    /// </summary>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        await InstallLocaleResources.UpdateAsync();
    }

    #endregion
}
