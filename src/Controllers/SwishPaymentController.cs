/*
 * Handles the redirect step for an order placed with this payment method, which sends the shopper
 * on to start or finish a Swish payment. RedirectHandler checks that the method is enabled and
 * that the order belongs to the current customer, then reads and removes a phone number kept in
 * session. If the order is still pending, it asks the Swish manager to ensure a payment request
 * exists, then redirects to the return handler when that request is already paid or to the pay
 * page otherwise. Orders that are no longer pending go to their details page when paid or
 * refunded, and to an error view otherwise. Swish failures are logged, noted on the order and
 * shown on the payment info view, while other failures get a generic error view.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Web.Framework.Controllers;
using MelveVo.Plugin.Payments.SwishPayment.Services;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SwishPayment.Controllers
{
    [AutoValidateAntiforgeryToken]
    public partial class SwishPaymentController : BasePaymentController
    {
        #region Fields

        private readonly ISwishPaymentManager _swishPaymentManager;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly IOrderProcessingService _orderProcessingService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IGenericAttributeService _genericAttributeService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly IOrderService _orderService;
        private readonly ICustomerService _customerService;
        private readonly IStoreService _storeService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IPriceFormatter _priceFormatter;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly SwishPaymentSettings _settings;
        /// <summary>
        /// Copied once from the injected settings in the constructor, so it does not follow the
        /// per-store settings that RedirectHandler loads for the order's store.
        /// </summary>
        private readonly bool _showDebugInfo;
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        public SwishPaymentController(
            ISwishPaymentManager swishPaymentManager,
            IPaymentPluginManager paymentPluginManager,
            IOrderProcessingService orderProcessingService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IGenericAttributeService genericAttributeService,
            IShoppingCartService shoppingCartService,
            IOrderService orderService,
            ICustomerService customerService,
            IStoreService storeService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IPriceFormatter priceFormatter,
            IWorkContext workContext,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            SwishPaymentSettings swishPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _swishPaymentManager = swishPaymentManager;
            _paymentPluginManager = paymentPluginManager;
            _orderProcessingService = orderProcessingService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _genericAttributeService = genericAttributeService;
            _shoppingCartService = shoppingCartService;
            _orderService = orderService;
            _customerService = customerService;
            _storeService = storeService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _priceFormatter = priceFormatter;
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _settings = swishPaymentSettings;
            _showDebugInfo = swishPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Utils

        /// <summary>
        /// Produces a JSON body with only a redirectUrl property and no ok flag, unlike the error
        /// responses below.
        /// </summary>
        private IActionResult RedirectJson(
            string redirectUrl)
        {
            return Json(
                new
                {
                    redirectUrl = redirectUrl
                });
        }

        /// <summary>
        /// Wraps the single message in a one-element list so that both overloads produce the same
        /// JSON shape.
        /// </summary>
        private IActionResult ErrorJson(
            string error)
        {
            return ErrorJson(new List<string> { error });
        }

        private IActionResult ErrorJson(
            IList<string> errors)
        {
            // The list is serialized as given, always alongside ok = false.
            return Json(
                new
                {
                    ok = false,
                    errors = errors
                });
        }

        private string GetRequestProtocol()
        {
            return _webHelper.GetCurrentRequestProtocol();
        }

        /// <summary>
        /// Passing the request protocol makes RouteUrl return an absolute URL, and the route values
        /// identify the customer and order by GUID rather than by numeric id.
        /// </summary>
        private string BuildPayUrl(Guid customerGuid, Guid orderGuid)
        {
            return Url.RouteUrl(
                SwishDefaults.PayRoute,
                new { customerGuid, orderGuid },
                GetRequestProtocol());
        }

        private string BuildReturnUrl(Guid customerGuid, Guid orderGuid)
        {
            return Url.RouteUrl(
                SwishDefaults.ReturnHandlerRoute,
                new { customerGuid, orderGuid },
                GetRequestProtocol());
        }

        /// <summary>
        /// No protocol is passed here, so the result is a relative path within the site.
        /// </summary>
        private string BuildOrderDetailsUrl(int orderId)
        {
            return Url.RouteUrl(
                "OrderDetails",
                new { orderId });
        }

        private void SetNoCacheHeaders()
        {
            Response.Headers["Cache-Control"] = "no-store, no-cache, must-revalidate, max-age=0";
            Response.Headers["Pragma"] = "no-cache";
        }

        /// <summary>
        /// True only for statuses reached after money was captured: Paid, PartiallyRefunded or
        /// Refunded. Null and every other status give false.
        /// </summary>
        private static bool IsTerminalPaid(Order order)
        {
            return order is not null &&
                (order.PaymentStatus == Nop.Core.Domain.Payments.PaymentStatus.Paid ||
                 order.PaymentStatus == Nop.Core.Domain.Payments.PaymentStatus.PartiallyRefunded ||
                 order.PaymentStatus == Nop.Core.Domain.Payments.PaymentStatus.Refunded);
        }

        #endregion

        #region Methods

        public async Task<IActionResult> RedirectHandler(int orderId)
        {
            // A disabled method throws instead of returning a view.
            if (!await IsPaymentMethodEnabledAsync())
            {
                throw new NopException("");
            }

            var customer = await _workContext.GetCurrentCustomerAsync();
            var store = await _storeContext.GetCurrentStoreAsync();
            var order = await _orderService.GetOrderByIdAsync(orderId);

            // A missing order, a deleted order and another customer's order all get the same
            // Challenge, so the response does not tell these cases apart.
            if (order == null || order.Deleted || order.CustomerId != customer.Id)
            {
                return Challenge();
            }

            // The session phone is removed as soon as it is read, so a later visit cannot reuse
            // it, and any session error counts as having no phone.
            string sessionPhone = null;
            try
            {
                if (HttpContext?.Session != null)
                {
                    sessionPhone = await HttpContext.Session.GetAsync<string>(SwishDefaults.PhoneNumberSessionKey);
                    await HttpContext.Session.RemoveAsync(SwishDefaults.PhoneNumberSessionKey);
                }
            }
            catch
            {
                sessionPhone = null;
            }

            // The debug line records the order id, payment status and authorization transaction
            // id, plus a value built only from whether the phone is null or empty, never from the
            // number itself.
            if (_showDebugInfo)
            {
                await LogDebugAsync(
                    "" + order.Id +
                    "" + order.PaymentStatus +
                    "" + order.AuthorizationTransactionId +
                    "" + (sessionPhone == null ? "" : sessionPhone.Length == 0 ? "" : ""));
            }

            // Only Pending orders go on to create or reuse a payment request, and every other
            // status returns before the Swish manager is called.
            if (order.PaymentStatus != Nop.Core.Domain.Payments.PaymentStatus.Pending)
            {
                if (IsTerminalPaid(order))
                {
                    return RedirectToRoute("", new { orderId = order.Id });
                }

                // The localized resource is used as a format string, with the custom order number
                // as {0} and the payment status as {1}.
                var warning = string.Format(
                    await GetResourceAsync(""),
                    order.CustomOrderNumber,
                    order.PaymentStatus);

                return await BuildErrorViewAsync(
                    warning,
                    BuildOrderDetailsUrl(order.Id),
                    await GetResourceAsync(""));
            }

            var settings = await _swishPaymentManager.LoadSettingsAsync(order.StoreId);
            // The stored pending record is keyed by customer and store, so it may belong to a
            // different order. matches is true only when its OrderGuid equals this order's.
            var pending = await _swishPaymentManager.GetPendingAsync(customer, order.StoreId);
            var matches = pending != null && pending.OrderGuid == order.OrderGuid;

            // Precedence: the session phone, then the PayerAlias of a matching pending record,
            // else null. For example, with a session number but ShowPhoneNumberField off, null is
            // passed on.
            var phone = sessionPhone ?? (matches ? pending.PayerAlias : null);
            if (!settings.ShowPhoneNumberField)
            {
                phone = null;
            }

            try
            {
                // The returned record replaces pending, so the paid check below sees the state
                // after the request was ensured.
                pending = await _swishPaymentManager.EnsurePaymentRequestAsync(
                    customer,
                    store,
                    order.OrderGuid,
                    order,
                    phone,
                    false);

                // An already paid request skips the pay page and goes straight to the return
                // handler, with the same customer and order GUIDs.
                if (SwishStatus.IsPaid(pending?.LastStatus))
                {
                    return Redirect(BuildReturnUrl(customer.CustomerGuid, order.OrderGuid));
                }

                return Redirect(BuildPayUrl(customer.CustomerGuid, order.OrderGuid));
            }
            catch (SwishException exc)
            {
                await _logger.ErrorAsync("" + order.Id + "" + exc.Message, exc);
                await _swishPaymentManager.SaveOrderNoteAsync(order, "" + exc.Message, false, false);

                var model = await PrepareModelAsync(
                    customer,
                    order.OrderGuid,
                    order,
                    settings,
                    matches ? pending : null);

                // FirstErrorCode and the parsed message let the payment info view show the Swish
                // error next to the payment form.
                model.ErrorCode = exc.FirstErrorCode;
                model.ErrorMessage = await ParseErrorMessageAsync(exc);

                return await PaymentInfoViewAsync(model);
            }
            catch (Exception exc)
            {
                await _logger.ErrorAsync("" + order.Id + "" + exc.Message, exc);

                return await BuildErrorViewAsync(
                    await GetResourceAsync(""),
                    BuildOrderDetailsUrl(order.Id),
                    await GetResourceAsync(""));
            }
        }

        #endregion
    }
}
